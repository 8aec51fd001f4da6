using System;
using System.IO;
using System.Text;

namespace Quanera.Launcher.Contas
{
    /// <summary>Leitura e escrita dos arquivos do launcher sem deixar um arquivo pela metade.</summary>
    public static class EscritaSegura
    {
        /// <summary>The file's text, or null when it is missing or cannot be read.</summary>
        public static string LerTextoOuNulo(string caminho)
        {
            try { return File.Exists(caminho) ? File.ReadAllText(caminho, Encoding.UTF8) : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Writes a temporary file beside the target, flushes it to disk and then swaps it in, so a
        /// crash leaves either the old file or the new one. Throws IOException or
        /// UnauthorizedAccessException.
        /// </summary>
        public static void EscreverTexto(string caminho, string texto)
        {
            var completo = Path.GetFullPath(caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(completo));
            var temp = completo + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = new UTF8Encoding(false).GetBytes(texto ?? "");
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                if (File.Exists(completo)) File.Replace(temp, completo, null);
                else File.Move(temp, completo);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
