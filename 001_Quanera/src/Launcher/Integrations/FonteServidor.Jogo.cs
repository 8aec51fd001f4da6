using System;
using Quanera.Launcher.Nucleo;

namespace Quanera.Launcher.Integrations
{
    public partial class FonteServidor
    {
        public void AtualizarJogo(Modelo m, bool verificarTudo) { }
        public void PausarJogo(Modelo m, bool pausar) { }
        public void Jogar(Modelo m, Action<string> fim) { fim?.Invoke(""); }
        public void EscolherPastaJogo(Modelo m, Action<string> fim) { fim?.Invoke(""); }
        public void DesinstalarJogo(Modelo m, Action<string> fim) { fim?.Invoke(""); }
    }
}
