/*
 * Carries a login session from one process to another. Escrever serializes it to a uniquely named
 * JSON file, and the receiving side finds that path on its command line, reads it once and deletes
 * it. A session that is incomplete or outside the time window is rejected. The result is cached in
 * static state, which SetInMemory can fill directly and Forget can clear, so later calls never
 * touch the file.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Quanera.Shared
{
    /// <summary>
    /// Sessão passada do launcher ao jogo (token, conta, servidor).
    /// Dois caminhos possíveis: arquivo temporário de uso único ou memória estática.
    /// </summary>
    public sealed class SessaoLancamentoJogo
    {
        public const string Argumento = "--asa-sessao";
        public const string PrefixoArquivo = "sessao-";
        public const string ExtensaoArquivo = ".json";

        /// <summary>Dez minutos: passado esse prazo, a sessão é recusada.</summary>
        public static readonly TimeSpan Validade = TimeSpan.FromMinutes(10);

        [JsonProperty("formato")] public int Formato { get; set; } = 1;
        [JsonProperty("token")] public string Token { get; set; } = "";
        [JsonProperty("account_id")] public string AccountId { get; set; } = "";
        [JsonProperty("server_id")] public string ServerId { get; set; } = "";
        [JsonProperty("host")] public string Host { get; set; } = "";
        [JsonProperty("port")] public int Port { get; set; }
        [JsonProperty("pbe")] public bool Pbe { get; set; }
        [JsonProperty("lang")] public string Lang { get; set; } = "";
        /// <summary>
        /// Unix seconds stamped by Escrever, against which LerEApagar measures the session's age.
        /// </summary>
        [JsonProperty("criado_em")] public long CriadoEmUnix { get; set; }

        /// <summary>
        /// Only token and account id are required; host, port and the other fields may stay empty.
        /// </summary>
        [JsonIgnore]
        public bool Valida => !string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(AccountId);

        public static string PastaPadrao() => Path.Combine(Path.GetTempPath(), "Quanera");

        public static string Escrever(SessaoLancamentoJogo sessao, string pasta, DateTimeOffset agora)
        {
            if (sessao == null) { throw new ArgumentNullException(nameof(sessao)); }
            Directory.CreateDirectory(pasta);
            sessao.CriadoEmUnix = agora.ToUnixTimeSeconds();
            // A fresh GUID name plus FileMode.CreateNew means an existing file is never
            // overwritten, and the name matches the prefix and extension LerEApagar checks.
            var caminho = Path.Combine(pasta, PrefixoArquivo + Guid.NewGuid().ToString("N") + ExtensaoArquivo);
            var json = JsonConvert.SerializeObject(sessao);
            // UTF-8 without a byte-order mark.
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(json);
            using (var flot = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                flot.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the path is returned.
                flot.Flush(true);
            }
            return caminho;
        }

        public static SessaoLancamentoJogo LerEApagar(string caminho, DateTimeOffset agora)
        {
            if (string.IsNullOrEmpty(caminho)) { return null; }
            var nome = Path.GetFileName(caminho);
            // Only files named like Escrever's output are read or deleted; any other path returns
            // null and is left untouched.
            if (nome == null || !nome.StartsWith(PrefixoArquivo, StringComparison.OrdinalIgnoreCase)
                || !nome.EndsWith(ExtensaoArquivo, StringComparison.OrdinalIgnoreCase)) { return null; }
            var texto = "";
            try
            {
                if (File.Exists(caminho))
                {
                    texto = File.ReadAllText(caminho, System.Text.Encoding.UTF8);
                }
                else
                {
                    return null;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            finally
            {
                // Uso único: o arquivo é apagado, com sucesso ou não.
                try
                {
                    if (File.Exists(caminho))
                    {
                        File.Delete(caminho);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            SessaoLancamentoJogo sessao;
            try
            {
                sessao = JsonConvert.DeserializeObject<SessaoLancamentoJogo>(texto, new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.None,
                });
            }
            catch (JsonException) { return null; }
            // A file that parsed but lacks a token or account id is rejected, and by this point it
            // has already been deleted.
            if (sessao == null || !sessao.Valida) { return null; }
            var criado = DateTimeOffset.FromUnixTimeSeconds(sessao.CriadoEmUnix);
            // Accepts a session up to ten minutes old, or stamped up to two minutes in the future;
            // for example, created at 1000 s and read at 1700 s gives 700 s, which exceeds 600 s
            // and is rejected.
            if (agora - criado > Validade || criado - agora > TimeSpan.FromMinutes(2))
            {
                return null;
            }
            return sessao;
        }

        /// <summary>
        /// Set on the first call, so the arguments are parsed and the file consumed at most once
        /// per process, even when nothing was found.
        /// </summary>
        static bool _lida;
        static SessaoLancamentoJogo _daLinhaDeComando;

        public static SessaoLancamentoJogo DaLinhaDeComando()
        {
            if (_lida) { return _daLinhaDeComando; }
            _lida = true;
            string[] args;
            try { args = Environment.GetCommandLineArgs(); }
            catch (Exception) { return null; /* pas de lecture possible : rien à faire */ }
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i] ?? "";
                string caminho = null;
                // Accepts both "--asa-sessao path" and "--asa-sessao=path"; only the first
                // occurrence is used.
                if (a == Argumento && i + 1 < args.Length)
                {
                    caminho = args[i + 1];
                }
                else if (a.StartsWith(Argumento + "="))
                {
                    caminho = a.Substring(Argumento.Length + 1);
                }
                if (caminho != null)
                {
                    // Surrounding quotes are stripped, and the current UTC time is the reference
                    // for the age check.
                    _daLinhaDeComando = LerEApagar(caminho.Trim('"'), DateTimeOffset.UtcNow);
                    break;
                }
            }
            return _daLinhaDeComando;
        }

        /// <summary>
        /// Marks the command line as already read, so a later DaLinhaDeComando returns this session
        /// instead of parsing arguments.
        /// </summary>
        public static void SetInMemory(SessaoLancamentoJogo session)
        {
            _lida = true;
            _daLinhaDeComando = session;
        }

        public static void Forget()
        {
            SetInMemory(null);
        }
    }
}
