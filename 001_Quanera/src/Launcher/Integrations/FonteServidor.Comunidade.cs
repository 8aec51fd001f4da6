using System;
using Quanera.Launcher.Nucleo;

namespace Quanera.Launcher.Integrations
{
    public partial class FonteServidor
    {
        public void CarregarTopicos(Modelo m, Action pronto) { pronto?.Invoke(); }
        public void CarregarTopico(Modelo m, long id, Action<string> fim) { fim?.Invoke(""); }
        public void ResponderTopico(Modelo m, long id, string corpo, Action<string> fim) { fim?.Invoke(""); }
        public void CriarTopico(Modelo m, string categoria, string titulo, string corpo, Action<string> fim) { fim?.Invoke(""); }
    }
}
