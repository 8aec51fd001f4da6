// Stand-in for the game client that the launcher starts: the manifest served by stubs/ServidorQuanera names
// this program as the game's executable. It reads the launcher's single-use ticket (--asa-sessao) with
// SessaoLancamentoJogo.DaLinhaDeComando, prints what the ticket holds (or that it got none), waits a few
// seconds as a running game would and exits.
using System;
using System.Threading;
using Quanera.Shared;

namespace Jogo
{
    public static class Program
    {
        public static int Main()
        {
            SessaoLancamentoJogo s = SessaoLancamentoJogo.DaLinhaDeComando();
            if (s == null)
                Console.WriteLine("[Jogo] sem sessão: nenhum ticket válido na linha de comando.");
            else
                Console.WriteLine($"[Jogo] conta {s.AccountId}, servidor {s.ServerId}, host {s.Host}, porta {s.Port}, idioma {s.Lang}");
            Thread.Sleep(TimeSpan.FromSeconds(5));
            Console.WriteLine("[Jogo] fim.");
            return s == null ? 1 : 0;
        }
    }
}
