using System;
using Quanera.Shared;

namespace Quanera.Launcher.Rede
{
    /// <summary>Um servidor do jogo: o id que a API e o ticket usam, e o endereço eNet.</summary>
    public sealed class ServidorJogo
    {
        public string Id { get; }
        public string Hote { get; }
        public int Porta { get; }
        public bool Pbe { get; }

        public ServidorJogo(string id, string hote, int porta, bool pbe)
        {
            Id = id; Hote = hote; Porta = porta; Pbe = pbe;
        }
    }

    public static class ServidoresJogo
    {
        /// <summary>"s1" is the live realm id the shop and marketing calls send; "pbe" the PBE one.</summary>
        public static readonly ServidorJogo Brasil = new ServidorJogo("s1", AdressesQuanera.HoteServeurBresil, AdressesQuanera.PortLive, false);
        public static readonly ServidorJogo Europe = new ServidorJogo("s2", AdressesQuanera.HoteServeurEurope, AdressesQuanera.PortLive, false);
        public static readonly ServidorJogo Pbe = new ServidorJogo("pbe", AdressesQuanera.HoteServeurPbe, AdressesQuanera.PortPbe, true);

        /// <summary>The server with that id, ignoring case; an unknown or empty id gives Brasil.</summary>
        public static ServidorJogo PorId(string id)
        {
            foreach (var s in new[] { Brasil, Europe, Pbe })
                if (string.Equals(s.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) return s;
            return Brasil;
        }
    }
}
