using System;
using Quanera.Launcher.Nucleo;

namespace Quanera.Launcher.Integrations
{
    public partial class FonteServidor
    {
        public void CarregarPedido(Modelo m, long id, Action<string> fim) { fim?.Invoke(""); }
        public void EnviarPedido(Modelo m, string categoria, long personagemId, long compraId, string mensagem, Action<string> fim) { fim?.Invoke(""); }
        public void ResponderPedido(Modelo m, long id, string mensagem, Action<string> fim) { fim?.Invoke(""); }
        public void EncerrarPedido(Modelo m, long id, Action<string> fim) { fim?.Invoke(""); }
        public void CarregarConta(Modelo m, Action pronto) { pronto?.Invoke(); }
        public void TrocarSenha(Modelo m, string atual, string nova, Action<string> fim) { fim?.Invoke(""); }
        public void ResgatarCodigo(Modelo m, string codigo, Action<string, string> fim) { fim?.Invoke("", ""); }
    }
}
