/*
 * Turns relative, slash-separated manifest paths into full paths inside an installation root, and
 * refuses any path that could leave that root. Valido checks the text alone: its length, its
 * characters, each segment and the reserved state folder. Resolver runs Valido first, then
 * combines the path with a root already normalized by RaizCompleta. It then checks that the full
 * result still starts with that root plus a separator, so callers should pass RaizCompleta's
 * output as the root.
 */
using System;
using System.IO;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>Caminhos do manifesto (relativos, separados por `/`) levados para dentro da pasta de instalação.</summary>
    public static class CaminhosInstalacao
    {
        /// <summary>Pasta da base e dos pedaços de download, dentro da raiz; nenhum arquivo do manifesto vai nela.</summary>
        public const string PastaEstado = ".quanera";

        /// <summary>
        /// Only '/' may separate segments, so backslash is refused along with the characters
        /// Windows forbids in names.
        /// </summary>
        private static readonly char[] Proibidos = { '\\', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Roots are compared ignoring case where the separator is backslash (Windows) and exactly
        /// elsewhere.
        /// </summary>
        private static readonly StringComparison Comparacao =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>Caminho completo da raiz, sem separador no fim.</summary>
        public static string RaizCompleta(string raiz)
        {
            string completa = Path.GetFullPath(raiz);
            string semFim = completa.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming "C:\" gives "C:", which is shorter than its path root "C:\", so the
            // untrimmed form is kept; "/" likewise stays "/".
            return semFim.Length < Path.GetPathRoot(completa).Length ? completa : semFim;
        }

        /// <summary>Caminho completo de um arquivo do manifesto; recusa o que sairia da raiz.</summary>
        public static string Resolver(string raizCompleta, string relativo)
        {
            if (!Valido(relativo, out string motivo))
                throw new InvalidDataException("caminho recusado: " + relativo + " (" + motivo + ")");
            // GetFullPath collapses the combined path, so the prefix test below sees the real
            // location.
            string completo = Path.GetFullPath(Path.Combine(raizCompleta, relativo.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as C:\Jogo2\a from passing for root
            // C:\Jogo.
            if (!completo.StartsWith(raizCompleta + Path.DirectorySeparatorChar, Comparacao))
                throw new InvalidDataException("caminho fora da raiz: " + relativo);
            return completo;
        }

        /// <summary>
        /// An empty motivo means valid. Inside the segment loop later failures overwrite earlier
        /// ones, so "a/./b." reports the trailing-dot reason.
        /// </summary>
        public static bool Valido(string caminho, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrEmpty(caminho))
                motivo = "vazio";
            else if (caminho.Length > 260)
                motivo = "longo demais";
            else if (caminho[0] == '/')
                motivo = "absoluto";
            else if (caminho.IndexOfAny(Proibidos) >= 0)
                motivo = "caractere proibido";
            else
            {
                foreach (char c in caminho)
                    if (char.IsControl(c))
                        motivo = "caractere de controle";
                string[] segmentos = caminho.Split('/');
                foreach (string s in segmentos)
                    if (s.Length == 0 || s == "." || s == "..")
                        motivo = "segmento vazio, . ou ..";
                    else if (s.EndsWith(".") || s.EndsWith(" "))
                        motivo = "segmento terminado em ponto ou espaço";
                // Tested only when nothing else failed, and ignoring case, so ".QUANERA/x" is
                // refused as well.
                if (motivo.Length == 0 && string.Equals(segmentos[0], PastaEstado, StringComparison.OrdinalIgnoreCase))
                    motivo = "pasta reservada do launcher";
            }
            return motivo.Length == 0;
        }
    }
}
