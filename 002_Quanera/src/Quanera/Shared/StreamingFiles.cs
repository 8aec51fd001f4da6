using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Quanera.Shared
{
    /// <summary>
    /// Manifeste des fichiers de Streaming Assets à extraire sur l'appareil au démarrage.
    /// Sur un chemin jar:, les fichiers de Streaming Assets ne s'ouvrent pas en
    /// <c>FileStream</c>. Chemin retenu : lecture au démarrage via UnityWebRequest (qui lit
    /// dans l'APK), puis extraction des fichiers vers un dossier réel du stockage interne —
    /// ils redeviennent des chemins lisibles. Le manifeste est un texte simple : l'empreinte
    /// sur la première ligne, puis un nom de fichier par ligne.
    /// </summary>
    public static class StreamingFiles
    {
        public const string ManifestName = "streaming_files.txt";
        public const string StampName = ".stamp";
        /// <summary>
        /// Each single read gives up after 15 seconds and counts as unreadable.
        /// </summary>
        const int ReadTimeoutMs = 15000;

        public static string Root => Application.streamingAssetsPath;
        /// <summary>
        /// Backslashes are turned into forward slashes so the path has one form on every platform.
        /// </summary>
        public static string ExtractedRoot() => Path.Combine(Application.persistentDataPath, "streaming").Replace('\\', '/');

        /// <summary>Extrait Streaming Assets si l'empreinte de bundle a changé (ou dossier absent/incomplet). Vrai quand les fichiers sont en place.</summary>
        public static bool ExtractIfNeeded(string sourceUrl, string targetRoot)
        {
            var watch = Stopwatch.StartNew();
            var manifestBytes = ReadBytes(sourceUrl + "/" + ManifestName);
            if (manifestBytes == null)
            {
                Debug.LogError("[StreamingFiles] manifeste absent de l'APK (" + ManifestName + ") : l'APK n'a pas été construit par BuildAndroid, aucun fichier de données ne sera lisible.");
                return false;
            }
            // Blank lines are dropped, so "\r\n" endings and trailing newlines are harmless. The
            // first line is always the stamp.
            var lines = Encoding.UTF8.GetString(manifestBytes).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return false;
            }
            var stamp = lines[0].Trim();
            var stampFile = Path.Combine(targetRoot, StampName);
            try
            {
                // The stamp is written only after a complete extraction, so a matching stamp means
                // every file is in place.
                if (File.Exists(stampFile) && File.ReadAllText(stampFile) == stamp)
                {
                    return true;
                }
                if (Directory.Exists(targetRoot))
                {
                    // The whole folder is wiped before extracting, so files from an older bundle
                    // never remain.
                    Directory.Delete(targetRoot, true);
                }
                Directory.CreateDirectory(targetRoot);
                var extracted = 0;
                for (var i = 1; i < lines.Length; i++)
                {
                    var relative = lines[i].Trim();
                    // Entries with "..", and rooted paths, are skipped so nothing is written
                    // outside targetRoot.
                    if (relative.Length == 0 || relative.Contains("..") || Path.IsPathRooted(relative))
                    {
                        continue;
                    }
                    var bytes = ReadBytes(sourceUrl + "/" + relative);
                    if (bytes == null)
                    {
                        extracted++;
                        Debug.LogError("[StreamingFiles] illisible dans l'APK : " + relative);
                        continue;
                    }
                    var target = Path.Combine(targetRoot, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, bytes);
                }
                // Any unreadable entry leaves the stamp unwritten, so the next start tries the
                // extraction again.
                if (extracted > 0)
                {
                    return false;
                }
                File.WriteAllText(stampFile, stamp);
                Debug.Log("[StreamingFiles] " + (lines.Length - 1) + " fichiers extraits en " + watch.ElapsedMilliseconds + " ms → " + targetRoot);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("[StreamingFiles] extraction impossible (stockage plein ?) : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// This blocks the calling thread until the request finishes or times out, polling every
        /// millisecond.
        /// </summary>
        static byte[] ReadBytes(string url)
        {
            using (var request = UnityWebRequest.Get(url))
            {
                var operation = request.SendWebRequest();
                var watch = Stopwatch.StartNew();
                while (!operation.isDone)
                {
                    if (watch.ElapsedMilliseconds > ReadTimeoutMs)
                    {
                        request.Abort();
                        return null;
                    }
                    System.Threading.Thread.Sleep(1);
                }
                // Any failed request returns null, just like a timeout.
                return request.result == UnityWebRequest.Result.Success ? request.downloadHandler.data : null;
            }
        }
    }
}
