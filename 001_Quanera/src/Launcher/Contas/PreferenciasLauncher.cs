/*
 * Holds the launcher's machine-local preferences and the code that loads, repairs and writes them
 * to preferencias.json. ArmazenamentoPreferencias reads the file and falls back to defaults, with
 * the language taken from the Windows UI culture, when the file is missing or malformed. It passes
 * every value through Corrigir and rewrites the file on a first launch or when the stored version
 * differs. Idiomas maps any culture or language code onto the six supported codes, and ParaApi
 * shortens Portuguese for the server.
 */
using System;
using System.Globalization;
using System.IO;
using Quanera.Launcher.Rede;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Quanera.Launcher.Contas
{
    /// <summary>preferencias.json: machine-local, JSON indented, em português.</summary>
    public sealed class PreferenciasLauncher
    {
        public const int VersaoAtual = 1;

        /// <summary>
        /// Set to VersaoAtual before every save; a different stored value makes Carregar rewrite
        /// the file.
        /// </summary>
        [JsonProperty("versao")] public int Versao { get; set; } = 1;
        [JsonProperty("idioma")] public string Idioma { get; set; } = Idiomas.Padrao;
        [JsonProperty("canal")] public string Canal { get; set; } = "live";
        [JsonProperty("servidor")] public string Servidor { get; set; } = ServidoresJogo.Brasil.Id;
        [JsonProperty("pasta_instalacao")] public string PastaInstalacao { get; set; } = "";
        [JsonProperty("lembrar_email")] public bool LembrarEmail { get; set; } = true;
        [JsonProperty("atualizar_automaticamente")] public bool AtualizarAutomaticamente { get; set; } = true;

        /// <summary>
        /// Stored by enum name; an undefined numeric value is replaced by Minimizar in Corrigir.
        /// </summary>
        [JsonProperty("acao_ao_jogar")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AcaoAoJogar AcaoAoJogar { get; set; }

        /// <summary>Download em bytes/s; 0 = sem limite.</summary>
        [JsonProperty("limite_bytes_por_segundo")] public long LimiteBytesPorSegundo { get; set; }
        [JsonProperty("iniciar_com_windows")] public bool IniciarComWindows { get; set; }

        /// <summary>
        /// The offered choices: unlimited, then 10, 5 and 1 MiB per second.
        /// </summary>
        public static readonly long[] LimitesPropostos = { 0, 10L * 1024 * 1024, 5L * 1024 * 1024, 1L * 1024 * 1024 };
        public const long MiB = 1024L * 1024;

        /// <summary>
        /// Falls back to the temp folder when LocalApplicationData yields an empty path.
        /// </summary>
        public static string PastaInstalacaoPadrao()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
            return Path.Combine(local, "Quanera", "Jogo");
        }
    }

    public static class Idiomas
    {
        public const string Padrao = "pt_BR";
        public static readonly string[] Suportados = { "pt_BR", "en", "fr", "es", "it", "de" };

        /// <summary>
        /// Matches by prefix after lower-casing, so PT-pt and pt_BR give pt_BR, en-US gives en, and
        /// an empty or unknown code falls back to pt_BR.
        /// </summary>
        public static string Normalizar(string codigo)
        {
            var c = (codigo ?? "").Trim().ToLowerInvariant();
            if (c.StartsWith("pt")) return Padrao;
            if (c.StartsWith("fr")) return "fr";
            if (c.StartsWith("es")) return "es";
            if (c.StartsWith("en")) return "en";
            if (c.StartsWith("it")) return "it";
            if (c.StartsWith("de")) return "de";
            return Padrao;
        }

        public static string DaCultura(CultureInfo cultura) => Normalizar(cultura?.Name);

        /// <summary>Idioma para a API/jogo: sem regional quando for português.</summary>
        public static string ParaApi(string idioma)
        {
            var n = Normalizar(idioma);
            // For example, pt_BR or pt-PT gives pt, while fr-CA gives fr.
            return n == Padrao ? "pt" : n;
        }
    }

    public sealed class ArmazenamentoPreferencias
    {
        public const string NomeArquivo = "preferencias.json";
        private readonly string _caminho;

        public PreferenciasLauncher Atual { get; private set; }
        /// <summary>Verdadeiro quando o arquivo ainda não existia ao carregar.</summary>
        public bool PrimeiroLancamento { get; private set; }

        public ArmazenamentoPreferencias(string pasta) { _caminho = Path.Combine(pasta, NomeArquivo); }

        public PreferenciasLauncher Carregar(CultureInfo culturaWindows = null)
        {
            var texto = EscritaSegura.LerTextoOuNulo(_caminho);
            PreferenciasLauncher p = null;
            if (texto != null)
            {
                // A malformed file gets default values, but PrimeiroLancamento stays false because
                // some text was read.
                try { p = ApiQuanera.Desserializar<PreferenciasLauncher>(texto); }
                catch (JsonException) { p = null; }
            }
            PrimeiroLancamento = texto == null;
            if (p == null)
            {
                p = new PreferenciasLauncher();
                p.Idioma = Idiomas.DaCultura(culturaWindows ?? CultureInfo.CurrentUICulture);
            }
            // Checked before Corrigir overwrites Versao, so both older and newer files get
            // rewritten.
            bool outraVersao = p.Versao != PreferenciasLauncher.VersaoAtual;
            Corrigir(p);
            Atual = p;
            // A malformed file was replaced by a fresh object at the current version, so it is not
            // rewritten here; the defaults reach disk on the next Salvar.
            if (texto == null || outraVersao)
                Salvar();
            return p;
        }

        public bool Salvar()
        {
            if (Atual == null) return false;
            // Normalises again so that edits made through Atual are corrected before writing.
            Corrigir(Atual);
            try
            {
                EscritaSegura.EscreverTexto(_caminho,
                    JsonConvert.SerializeObject(Atual, Formatting.Indented, ApiQuanera.Configuracao));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Brings every field into range: a negative limit becomes 0 (no limit), an unknown channel
        /// becomes live, the server id goes through ServidoresJogo.PorId, and a blank folder
        /// becomes the default path.
        /// </summary>
        private static void Corrigir(PreferenciasLauncher p)
        {
            p.Versao = PreferenciasLauncher.VersaoAtual;
            p.Idioma = Idiomas.Normalizar(p.Idioma);
            if (p.LimiteBytesPorSegundo < 0) p.LimiteBytesPorSegundo = 0;
            if (p.Canal != "live" && p.Canal != "pbe") p.Canal = "live";
            p.Servidor = ServidoresJogo.PorId(p.Servidor).Id;
            if (string.IsNullOrWhiteSpace(p.PastaInstalacao))
                p.PastaInstalacao = PreferenciasLauncher.PastaInstalacaoPadrao();
            if (!Enum.IsDefined(typeof(AcaoAoJogar), p.AcaoAoJogar))
                p.AcaoAoJogar = AcaoAoJogar.Minimizar;
        }
    }
}
