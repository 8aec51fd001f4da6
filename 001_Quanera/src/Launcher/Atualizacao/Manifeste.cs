using Newtonsoft.Json;
using System.Collections.Generic;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Manifeste de mise à jour, `format` 1 : les champs lus par le launcher ; un autre format est refusé.
    /// </summary>
    public sealed class ManifesteFormat1
    {
        public const int FormatoSuportado = 1;

        /// <summary>Tout format autre que <see cref="FormatoSuportado"/> est refusé.</summary>
        [JsonProperty("format")]
        public int Formato { get; set; }

        [JsonProperty("produit")]
        public string Produto { get; set; }

        [JsonProperty("canal")]
        public string Canal { get; set; }

        [JsonProperty("version")]
        public string Versao { get; set; }

        [JsonProperty("version_minimale")]
        public string VersaoMinima { get; set; }

        [JsonProperty("executable")]
        public string Executavel { get; set; }

        /// <summary>Préfixe des URL de téléchargement des fichiers.</summary>
        [JsonProperty("url_base")]
        public string UrlBase { get; set; }

        [JsonProperty("publie_le")]
        public string PublicadoEm { get; set; }

        [JsonProperty("taille_totale")]
        public long TamanhoTotal { get; set; }

        [JsonProperty("instalador")]
        public InstaladorManifeste Instalador { get; set; }

        [JsonProperty("notes")]
        public Dictionary<string, string> Notas { get; set; } = new Dictionary<string, string>();

        /// <summary>Note du canal dans la langue demandée, sinon le pt_BR canonique, sinon n'importe laquelle.</summary>
        public string NotasPara(string idioma)
        {
            // A null or empty map yields an empty string, never null.
            if (Notas == null || Notas.Count == 0)
                return "";
            // Empty notes count as missing, so fallback continues to pt_BR and then to the first
            // non-empty value.
            if (!string.IsNullOrEmpty(idioma) && Notas.TryGetValue(idioma, out string emIdioma) && !string.IsNullOrEmpty(emIdioma))
                return emIdioma;
            if (Notas.TryGetValue("pt_BR", out string canonico) && !string.IsNullOrEmpty(canonico))
                return canonico;
            foreach (string valor in Notas.Values)
                if (!string.IsNullOrEmpty(valor))
                    return valor;
            return "";
        }

        /// <summary>
        /// URL d'un fichier : `url_base` suivi de <see cref="ArquivoManifeste.Caminho"/>, chaque segment échappé.
        /// </summary>
        public string UrlDe(ArquivoManifeste arquivo)
        {
            // Escaping each segment separately keeps the slashes as separators while spaces or '#'
            // in a name are encoded.
            string[] segmentos = arquivo.Caminho.Split('/');
            for (int i = 0; i < segmentos.Length; i++)
                segmentos[i] = System.Uri.EscapeDataString(segmentos[i]);
            // A single slash is ensured between the base and the path, so "…/a" and "…/a/" give
            // the same URL.
            return (UrlBase.EndsWith("/") ? UrlBase : UrlBase + "/") + string.Join("/", segmentos);
        }

        [JsonProperty("fichiers")]
        public List<ArquivoManifeste> Arquivos { get; set; } = new List<ArquivoManifeste>();
    }

    /// <summary>Une entrée du catalogue : chemin, taille et SHA-256.</summary>
    public sealed class ArquivoManifeste
    {
        /// <summary>Relatif, séparé par `/`.</summary>
        [JsonProperty("chemin")]
        public string Caminho { get; set; }

        [JsonProperty("taille")]
        public long Tamanho { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }

    /// <summary>Installateur référencé par le manifeste.</summary>
    public sealed class InstaladorManifeste
    {
        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("taille")]
        public long Tamanho { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
