using System;
using System.IO;
using Quanera.Shared;
using Xunit;

namespace Quanera.Testes
{
    public class Passo1Streaming
    {
        [Fact]
        public void ExtraiDaPastaUmaVezPorEmpresa()
        {
            // A fresh GUID per run keeps repeated or concurrent runs from sharing a folder, and
            // the finally block removes the whole tree.
            var raiz = Path.Combine(Path.GetTempPath(), "p1stream-" + Guid.NewGuid().ToString("N"));
            string origem = Path.Combine(raiz, "apk"), destino = Path.Combine(raiz, "dados");
            try
            {
                Directory.CreateDirectory(Path.Combine(origem, "sub"));
                File.WriteAllText(Path.Combine(origem, "sub", "b.txt"), "B");
                File.WriteAllText(Path.Combine(origem, StreamingFiles.ManifestName), "v1\r\nsub/b.txt\n../fora.txt\n");

                Assert.True(StreamingFiles.ExtractIfNeeded("file://" + origem, destino));
                Assert.Equal("B", File.ReadAllText(Path.Combine(destino, "sub", "b.txt")));
                Assert.False(File.Exists(Path.Combine(raiz, "fora.txt")));

                // Same stamp: nothing is read again.
                File.WriteAllText(Path.Combine(origem, "sub", "b.txt"), "B2");
                Assert.True(StreamingFiles.ExtractIfNeeded("file://" + origem, destino));
                Assert.Equal("B", File.ReadAllText(Path.Combine(destino, "sub", "b.txt")));

                // New stamp with an unreadable entry: no stamp, so the next start tries again.
                File.WriteAllText(Path.Combine(origem, StreamingFiles.ManifestName), "v2\nsub/b.txt\nfalta.txt\n");
                Assert.False(StreamingFiles.ExtractIfNeeded("file://" + origem, destino));
                Assert.False(File.Exists(Path.Combine(destino, StreamingFiles.StampName)));
                // The readable entry was still refreshed to "B2" even though the call as a whole
                // failed.
                Assert.Equal("B2", File.ReadAllText(Path.Combine(destino, "sub", "b.txt")));
            }
            finally { if (Directory.Exists(raiz)) Directory.Delete(raiz, true); }
        }
    }
}
