using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityStandIn;

namespace Quanera.Exemplo
{
    /// <summary>
    /// Plays Unity's part for LauncherApp on the stand-in: runs the bootstrap, creates the launcher's
    /// GameObject and runs frames until Application.Quit. Prints the screen as text and takes one command a
    /// line on standard input: tela, clicar N, escrever N TEXTO, esperar S, sair.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Player.Iniciar(typeof(Quanera.Launcher.Nucleo.LauncherApp).Assembly);
            new GameObject("Launcher").AddComponent<Quanera.Launcher.Nucleo.LauncherApp>();
            Player.Rodar(0.3);
            Mostrar();

            // A capture or a scripted run ends itself with Application.Quit; otherwise the end of input ends the host.
            bool esperarSaida = Array.IndexOf(args, "--captura") >= 0 || Array.IndexOf(args, "--roteiro") >= 0;
            var comandos = new BlockingCollection<string>();
            new Thread(() =>
            {
                string linha;
                while ((linha = Console.ReadLine()) != null) comandos.Add(linha);
                comandos.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!Player.Saiu)
            {
                if (comandos.TryTake(out var comando))
                {
                    if (!Executar(comando.Trim())) break;
                }
                else if (comandos.IsCompleted && !esperarSaida) break;
                else Player.Rodar(1.0 / 60);
            }
            return 0;
        }

        /// <summary>Runs one command, lets 0.3 s of frames run and prints the screen; false on "sair".</summary>
        static bool Executar(string comando)
        {
            var partes = comando.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0) return true;
            int n = 0;
            bool numero = partes.Length > 1 && int.TryParse(partes[1], out n);
            switch (partes[0])
            {
                case "sair":
                    return false;
                case "tela":
                    break;
                case "clicar" when numero:
                    if (!Tela.Clicar(n)) Console.WriteLine("(não há elemento " + n + ")");
                    break;
                case "escrever" when numero:
                    if (!Tela.Escrever(n, partes.Length > 2 ? partes[2] : "")) Console.WriteLine("(o elemento " + n + " não recebe esse texto)");
                    break;
                case "esperar" when partes.Length > 1 && double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s):
                    Player.Rodar(s);
                    break;
                default:
                    Console.WriteLine("(comandos: tela | clicar N | escrever N TEXTO | esperar S | sair)");
                    return true;
            }
            Player.Rodar(0.3);
            Mostrar();
            return true;
        }

        static void Mostrar()
        {
            Console.WriteLine("======== tela ========");
            Console.Write(Tela.Texto());
            Console.WriteLine("======================");
        }
    }
}
