using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Tradução do Launcher. Os textos escritos em código ficam no português; o idioma
    /// escolhido nos ajustes recupera a versão correspondente de uma tabela.
    ///
    /// A chave é a frase portuguesa inteira — não um código de índice — pois o texto
    /// original está à vista nos scripts e os retoques são óbvios no seu diff. Formatos
    /// usam o próprio string.Format: "Estágio {0} de {1}". Aspas nas chaves escrevem-se
    /// como \".
    /// </summary>
    public static class L
    {
        public const string Padrao = "pt_BR";
        public static readonly string[] Suportados = { "pt_BR", "en", "fr", "es", "it", "de" };
        public static string Atual { get; private set; } = Padrao;

        private static readonly Dictionary<string, string> Exatas = new Dictionary<string, string>();
        /// <summary>
        /// Each entry is built from a key with at least one {N} and some fixed text. Precisao is
        /// the key's length with the markers removed, and the list is sorted on it so the most
        /// specific pattern is tried first.
        /// </summary>
        private static readonly List<(Regex Padrao, string Modelo, int Precisao)> Motivos =
            new List<(Regex, string, int)>();
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        private static readonly Regex Marcador = new Regex(@"\{(\d)\}");

        public static string Normalizar(string codigo)
        {
            // Null becomes "". Matching is by prefix, so "en_US" and "EN" both map to "en".
            string c = (codigo ?? "").Trim().ToLowerInvariant();
            if (c.StartsWith("fr")) return "fr";
            if (c.StartsWith("es")) return "es";
            if (c.StartsWith("en")) return "en";
            if (c.StartsWith("it")) return "it";
            if (c.StartsWith("de")) return "de";
            return Padrao; // pt, pt_BR ou qualquer coisa desconhecida
        }

        public static void Definir(string idioma)
        {
            idioma = Normalizar(idioma);
            // The old tables are emptied before the new file is loaded. Switching to pt_BR, or to
            // a language with no table, therefore leaves everything untranslated.
            Exatas.Clear();
            Motivos.Clear();
            Cache.Clear();
            Atual = idioma;
            if (idioma == Padrao) return;
            var tabela = RecursosLauncher.Carregar<TextAsset>("Idiomas/" + idioma);
            if (tabela == null)
            {
                Debug.LogWarning("[Launcher] table de langue absente : " + idioma +
                                 " (textes laissés en portugais)");
                return;
            }
            Carregar(tabela.text);
        }

        public static void Carregar(string conteudo)
        {
            foreach (string bruta in conteudo.Split('\n'))
            {
                string l = bruta.TrimEnd('\r');
                if (l.Length == 0 || l[0] == '#') continue;
                int tab = l.IndexOf('\t');
                // A line with no tab, or with a tab at the start, is skipped. Only the first tab
                // separates the columns, so later tabs stay in the translation.
                if (tab <= 0) continue;
                string origem = Desescapar(l.Substring(0, tab));
                string traduzido = Desescapar(l.Substring(tab + 1));
                // An empty translation is skipped, so the phrase stays in Portuguese.
                if (traduzido.Length == 0) continue;
                // {N} vira um capturador em qualquer lugar — chave parcial, fim de linha, comeco
                if (Marcador.IsMatch(origem) && Marcador.Replace(origem, "").Trim().Length > 0)
                {
                    var padrao = new StringBuilder("^");
                    int at = 0;
                    foreach (Match m in Marcador.Matches(origem))
                    {
                        padrao.Append(Regex.Escape(origem.Substring(at, m.Index - at)));
                        // Each marker becomes a lazy named group "gN", so the template can place
                        // the values in any order. Only one digit is matched, so only {0} to {9}
                        // are recognised. A repeated digit defines the same group name twice.
                        padrao.Append("(?<g").Append(m.Groups[1].Value).Append(">.+?)");
                        at = m.Index + m.Length;
                    }
                    // Anchoring with ^ and $ makes a pattern match only a whole phrase. "A
                    // carregar: {0}" becomes ^A\ carregar:\ (?<g0>.+?)$.
                    padrao.Append(Regex.Escape(origem.Substring(at))).Append('$');
                    Motivos.Add((new Regex(padrao.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                                 traduzido, Marcador.Replace(origem, "").Length));
                }
                // Keys with markers are stored here as well, so F can fetch them as string.Format
                // formats. A repeated key overwrites the earlier entry.
                Exatas[origem] = traduzido;
            }
            // chaves mais precisas primeiro: "A carregar: {0}" vence "{0}"
            Motivos.Sort((a, b) => b.Precisao.CompareTo(a.Precisao));
        }

        private static string Desescapar(string s) =>
            s.IndexOf('\\') < 0 ? s : s.Replace("\\n", "\n").Replace("\\\"", "\"");

        /// <summary>Traduz uma frase em português (ou devolve-a, se não houver tradução).</summary>
        public static string T(string pt)
        {
            if (Atual == Padrao || string.IsNullOrEmpty(pt)) return pt;
            if (Exatas.TryGetValue(pt, out string hit)) return hit;
            if (Cache.TryGetValue(pt, out hit)) return hit;
            string r = pt;
            foreach (var (padrao, modelo, _) in Motivos)
            {
                Match m = padrao.Match(pt);
                if (!m.Success) continue;
                // A marker in the translation with no matching group in the key is replaced by an
                // empty string.
                r = Marcador.Replace(modelo, mm => m.Groups["g" + mm.Groups[1].Value].Value);
                break;
            }
            // evita crescimento sem fim se o idioma trocar de texto dinâmico (log, por exemplo)
            if (Cache.Count > 4000) Cache.Clear();
            Cache[pt] = r;
            return r;
        }

        public static string F(string ptFormato, params object[] args)
        {
            // F only uses exact entries and never tries the patterns. string.Format throws if the
            // translation uses an index beyond the arguments passed.
            string fmt = Atual == Padrao
                ? ptFormato
                : (Exatas.TryGetValue(ptFormato, out string hit) ? hit : ptFormato);
            return string.Format(fmt, args);
        }

        public static string NomeNativo(string idioma)
        {
            switch (Normalizar(idioma))
            {
                case "en": return "English";
                case "fr": return "Français";
                case "es": return "Español";
                case "it": return "Italiano";
                case "de": return "Deutsch";
                default: return "Português";
            }
        }

        /// <summary>
        /// An unknown code gives index 0, which is pt_BR.
        /// </summary>
        public static int Indice(string idioma) => Math.Max(0, Array.IndexOf(Suportados, Normalizar(idioma)));

        // ------------------------------------------------------------ escolha
        // Os idiomas que o Launcher propõe: os que têm tabela nos recursos, mais o português.
        private static string[] _disponiveis;
        public static string[] Disponiveis()
        {
            // The list is computed once and kept for the rest of the session. A table added to the
            // resources later is not picked up.
            if (_disponiveis != null) return _disponiveis;
            var lista = new List<string>();
            foreach (string s in Suportados)
            {
                if (s == Padrao) { lista.Add(s); continue; }
                if (RecursosLauncher.Carregar<TextAsset>("Idiomas/" + s) != null) lista.Add(s);
            }
            _disponiveis = lista.ToArray();
            return _disponiveis;
        }

        /// <summary>Os nomes, na ordem de Disponiveis().</summary>
        public static string[] NomesDisponiveis()
        {
            string[] d = Disponiveis();
            var n = new string[d.Length];
            for (int i = 0; i < d.Length; i++) n[i] = NomeNativo(d[i]);
            return n;
        }

        public static int IndiceDisponivel(string idioma)
        {
            string n = Normalizar(idioma);
            return Math.Max(0, Array.IndexOf(Disponiveis(), n));
        }
    }
}
