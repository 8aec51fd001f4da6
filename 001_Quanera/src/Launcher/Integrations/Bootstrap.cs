using System;
using System.IO;
using UnityEngine;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// Liga a fonte real ao launcher antes da cena rodar, como o player do Unity faria. Com
    /// <c>--fonte-real</c> a fábrica monta FonteServidor; sem ela devolve null e o launcher fica na
    /// demonstração. <c>--servidor URL</c> manda todo pedido ao esquema, host e porta dessa URL.
    /// </summary>
    public static class Bootstrap
    {
        /// <summary>A pasta dos dados do launcher (contas.json, preferencias.json) sob Application.persistentDataPath.</summary>
        public const string PastaDados = "Launcher";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Instalar()
        {
            LauncherApp.FabricaFonteServidor = () => Criar(Environment.GetCommandLineArgs());
        }

        public static FonteServidor Criar(string[] args)
        {
            if (Array.IndexOf(args, "--fonte-real") < 0) return null;
            return Criar(Servidor(args), Path.Combine(Application.persistentDataPath, PastaDados));
        }

        public static FonteServidor Criar(Uri servidor, string pasta)
        {
            return new FonteServidor(new TransporteHttp(servidor), pasta) { Arquivos = new FonteArquivosHttp(null, servidor) };
        }

        /// <summary>O valor de --servidor, se for uma URL http(s) absoluta; senão null (as URLs seguem como escritas).</summary>
        public static Uri Servidor(string[] args)
        {
            int i = Array.IndexOf(args, "--servidor");
            if (i < 0 || i + 1 >= args.Length) return null;
            if (Uri.TryCreate(args[i + 1], UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                return u;
            Debug.LogWarning("[Launcher] --servidor ignorado: " + args[i + 1]);
            return null;
        }
    }
}
