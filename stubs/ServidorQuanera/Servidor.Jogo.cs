// Stand-in for the game's download server (AdressesQuanera.Telechargements "jeu/"): the manifest of each
// channel (format 1: /jeu/live.json, /jeu/pbe.json) and the files it names, with ranged reads. The game it
// serves is a small stand-in it makes: the files of the built stubs/Jogo (`--jogo PASTA`, else
// stubs/Jogo/bin/Debug/net10.0 found from the current folder up), its executable named Quanera as the game's is,
// and a data file generated per channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Quanera.Launcher.Atualizacao;
using Quanera.Shared;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        public const string ArquivoDados = "dados/mundo.dat";
        public static readonly string[] CanaisJogo = { AdressesQuanera.CanalLive, AdressesQuanera.CanalPbe };
        /// <summary>The manifest each channel serves; empty until a game folder is given.</summary>
        public readonly Dictionary<string, ManifesteFormat1> Manifestes = new Dictionary<string, ManifesteFormat1>();

        partial void RotasJogo()
        {
            string pasta = PastaJogo(Environment.GetCommandLineArgs());
            if (pasta != null) UsarJogo(pasta);
            else Console.WriteLine("[ServidorQuanera] sem jogo: rode `dotnet build stubs/Jogo` ou passe --jogo PASTA.");
            foreach (string canal in CanaisJogo)
            {
                string k = canal;
                Rota("/jeu/" + k + ".json", c => Manifestes.TryGetValue(k, out var m) ? (object)m : Recusar(c, 404, "not_found"));
            }
        }

        /// <summary>`--jogo PASTA`, or the stubs/Jogo build output found from the current folder up; null when none.</summary>
        private static string PastaJogo(string[] args)
        {
            int i = Array.IndexOf(args, "--jogo");
            if (i >= 0 && i + 1 < args.Length) return Path.GetFullPath(args[i + 1]);
            for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "Jogo", "bin", "Debug", "net10.0");
                if (File.Exists(Path.Combine(p, "Jogo.dll"))) return p;
            }
            return null;
        }

        /// <summary>
        /// Makes each channel's game from every file of <paramref name="pasta"/> plus the channel's own data file;
        /// the executable (Jogo.exe when the folder has it, else Jogo) goes as Quanera(.exe). Routes the manifests' files.
        /// </summary>
        public void UsarJogo(string pasta)
        {
            var arquivos = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string f in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories))
                arquivos[Path.GetRelativePath(pasta, f).Replace('\\', '/')] = File.ReadAllBytes(f);
            string jogo = arquivos.ContainsKey("Jogo.exe") ? "Jogo.exe" : "Jogo", executavel = jogo.Replace("Jogo", "Quanera");
            if (arquivos.Remove(jogo, out byte[] exe)) arquivos[executavel] = exe;
            for (int i = 0; i < CanaisJogo.Length; i++)
            {
                string canal = CanaisJogo[i];
                var dados = new byte[4 << 20];
                new Random(i + 1).NextBytes(dados);
                var todos = new SortedDictionary<string, byte[]>(arquivos, StringComparer.Ordinal) { [ArquivoDados] = dados };
                string versao = canal == AdressesQuanera.CanalPbe ? "0.6.20" : VersionJeu.Courante;
                var m = new ManifesteFormat1
                {
                    Formato = ManifesteFormat1.FormatoSuportado, Produto = "jeu", Canal = canal, Versao = versao, Executavel = executavel,
                    UrlBase = AdressesQuanera.Telechargements + "jeu/" + canal + "/" + versao + "/",
                    PublicadoEm = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                };
                foreach (var kv in todos)
                {
                    var f = new ArquivoManifeste { Caminho = kv.Key, Tamanho = kv.Value.Length, Sha256 = Convert.ToHexString(SHA256.HashData(kv.Value)) };
                    m.Arquivos.Add(f);
                    m.TamanhoTotal += f.Tamanho;
                    byte[] conteudo = kv.Value;
                    Rota(new Uri(m.UrlDe(f)).AbsolutePath, c => { c.Bytes = conteudo; return null; });
                }
                Manifestes[canal] = m;
            }
        }

        /// <summary>
        /// A "Range: bytes=N-" (or N-M) on a byte answer: 206 with that part and its Content-Range, 416 past the end.
        /// Responder calls it before it writes the answer.
        /// </summary>
        private static void Faixa(HttpListenerRequest pedido, HttpListenerResponse resposta, Chamada c)
        {
            string faixa = pedido.Headers["Range"];
            if (c.Bytes == null || c.Status != 200 || faixa == null || !faixa.StartsWith("bytes=")) return;
            string[] partes = faixa.Substring(6).Split('-');
            if (partes.Length != 2 || !long.TryParse(partes[0], out long de)) return;
            long total = c.Bytes.Length;
            long ate = long.TryParse(partes[1], out long fim) ? Math.Min(fim, total - 1) : total - 1;
            if (de >= total || de > ate)
            {
                c.Status = 416;
                resposta.Headers["Content-Range"] = "bytes */" + total;
                c.Bytes = Array.Empty<byte>();
                return;
            }
            c.Status = 206;
            resposta.Headers["Content-Range"] = $"bytes {de}-{ate}/{total}";
            c.Bytes = c.Bytes[(int)de..(int)(ate + 1)];
        }
    }
}
