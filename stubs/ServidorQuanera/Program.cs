// Stand-in for the game's web API and download server: `dotnet run --project stubs/ServidorQuanera -- PORT`.
using System;
using System.Threading;

namespace ServidorQuanera
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var s = new Servidor(porta);
            Opcoes(s, args);
            s.Iniciar();
            Console.WriteLine($"ServidorQuanera em http://127.0.0.1:{porta}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>`--fechado`: the shop and the game closed.</summary>
        public static void Opcoes(Servidor s, string[] args) => s.ComprasAbertas = s.JogoAberto = Array.IndexOf(args, "--fechado") < 0;
    }
}
