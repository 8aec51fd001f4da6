using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// O que a última atualização instalou, em `&lt;raiz&gt;/.quanera/estado.json`: a versão e cada arquivo com tamanho,
    /// SHA-256 e a data de escrita que ele tinha no disco. Um arquivo que ainda bate com o registro dispensa o SHA-256.
    /// </summary>
    public sealed class EstadoInstalacao
    {
        public const string NomeArquivo = "estado.json";

        [JsonProperty("versao")]
        public string Versao = "";

        [JsonProperty("arquivos")]
        public List<ArquivoInstalado> Registros = new List<ArquivoInstalado>();

        /// <summary>Caminhos relativos de tudo que a atualização pôs na raiz.</summary>
        [JsonIgnore]
        public IEnumerable<string> Arquivos => Registros.Select(r => r.Caminho);

        /// <summary>Sem base (ou base ilegível), um estado vazio: nada instalado que se saiba.</summary>
        public static EstadoInstalacao Ler(string raizCompleta)
        {
            try
            {
                string caminho = Path.Combine(raizCompleta, CaminhosInstalacao.PastaEstado, NomeArquivo);
                if (!File.Exists(caminho))
                    return new EstadoInstalacao();
                EstadoInstalacao e = JsonConvert.DeserializeObject<EstadoInstalacao>(File.ReadAllText(caminho));
                if (e == null)
                    return new EstadoInstalacao();
                e.Versao = e.Versao ?? "";
                e.Registros = (e.Registros ?? new List<ArquivoInstalado>()).Where(r => r != null && r.Caminho != null).ToList();
                return e;
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is JsonException)
            {
                return new EstadoInstalacao();
            }
        }

        /// <summary>Grava num temporário e troca, para nunca deixar uma base pela metade.</summary>
        public void Gravar(string raizCompleta)
        {
            string pasta = Path.Combine(raizCompleta, CaminhosInstalacao.PastaEstado);
            Directory.CreateDirectory(pasta);
            string caminho = Path.Combine(pasta, NomeArquivo);
            string temporario = caminho + ".tmp";
            File.WriteAllText(temporario, JsonConvert.SerializeObject(this, Formatting.Indented));
            if (File.Exists(caminho))
                File.Replace(temporario, caminho, null);
            else
                File.Move(temporario, caminho);
        }

        /// <summary>Verdadeiro quando o registro e o arquivo no disco ainda batem com a entrada do manifesto.</summary>
        public bool Garante(ArquivoManifeste f, FileInfo noDisco)
        {
            ArquivoInstalado r = Registros.FirstOrDefault(x => string.Equals(x.Caminho, f.Caminho, StringComparison.Ordinal));
            return r != null && r.Modificado != 0 && r.Tamanho == f.Tamanho && noDisco.Length == f.Tamanho
                && string.Equals(r.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)
                && noDisco.LastWriteTimeUtc.Ticks == r.Modificado;
        }
    }

    public sealed class ArquivoInstalado
    {
        [JsonProperty("caminho")]
        public string Caminho;

        [JsonProperty("tamanho")]
        public long Tamanho;

        [JsonProperty("sha256")]
        public string Sha256;

        /// <summary>LastWriteTimeUtc.Ticks do arquivo quando foi verificado; 0 = nunca verificado.</summary>
        [JsonProperty("modificado")]
        public long Modificado;
    }
}
