/*
 * Tests the rules used by the updater: manifest validation, version comparison, install path
 * checks, the byte-rate limiter and the pause gate. Valido builds one manifest that passes, and
 * each refusal case changes a single field of a fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Atualizacao;
using Xunit;

namespace Quanera.Testes
{
    public class Passo7Regras
    {
        /// <summary>
        /// The total equals the only file's size, the executable is that file, and the hash has 64
        /// hex characters.
        /// </summary>
        static ManifesteFormat1 Valido() => new ManifesteFormat1
        {
            Formato = 1, Produto = "quanera", Versao = "1.0", UrlBase = "https://dl.portal.example/jogo/", Executavel = "Q.exe", TamanhoTotal = 3,
            Arquivos = new List<ArquivoManifeste> { new ArquivoManifeste { Caminho = "Q.exe", Tamanho = 3, Sha256 = new string('a', 64) } },
        };

        [Fact]
        public void ValidadorManifeste_recusa_cada_campo_errado()
        {
            const string prefixo = "https://dl.portal.example/";
            Assert.True(ValidadorManifeste.Validar(Valido(), "quanera", prefixo, out _, out _));
            // The faults are a wrong product, a version containing '..', a base URL on another
            // host, a non-hex hash, a negative size and an executable missing from the list. The
            // rest are a wrong total, a path climbing out of the root and a second file differing
            // from the exe only in case, whose size of 0 keeps the total right. Every one must
            // give CodigoInvalido.
            var erros = new List<Action<ManifesteFormat1>>
            {
                m => m.Produto = "outro",
                m => m.Versao = "1.0/../x",
                m => m.UrlBase = "https://dl.portal.example.evil/",
                m => m.Arquivos[0].Sha256 = "zz",
                m => m.Arquivos[0].Tamanho = -1,
                m => m.Arquivos.Add(new ArquivoManifeste { Caminho = "q.EXE", Tamanho = 0, Sha256 = new string('b', 64) }),
                m => m.Executavel = "outro.exe",
                m => m.TamanhoTotal = 4,
                m => m.Arquivos[0].Caminho = "a/../../Q.exe",
            };
            foreach (var erro in erros)
            {
                var m = Valido();
                erro(m);
                Assert.False(ValidadorManifeste.Validar(m, "quanera", prefixo, out string codigo, out _));
                Assert.Equal(ValidadorManifeste.CodigoInvalido, codigo);
            }
        }

        [Fact]
        public void ComparadorVersao_compara_por_numero()
        {
            // Segments compare as numbers, so 10 beats 9, and a missing segment counts as zero, so
            // 1.2 equals 1.2.0.
            Assert.Equal(1, ComparadorVersao.Comparar("1.10.0", "1.9.9"));
            Assert.Equal(0, ComparadorVersao.Comparar("1.2", "1.2.0"));
            Assert.Equal(-1, ComparadorVersao.Comparar("0.6.19", "0.7"));
        }

        [Fact]
        public void CaminhosInstalacao_recusa_o_que_sai_da_raiz()
        {
            // The refused paths are empty, parent steps, absolute, backslash, drive-relative,
            // doubled slash, './' and the launcher's own state folder. The assertion also requires
            // a non-empty reason for each.
            foreach (string ruim in new[] { "", "../x", "a/../../x", "/etc/x", "a\\b", "C:x", "a//b", "./a", ".quanera/estado.json" })
                Assert.False(CaminhosInstalacao.Valido(ruim, out string motivo) || motivo == "", ruim);
            string raiz = CaminhosInstalacao.RaizCompleta(Path.Combine(Path.GetTempPath(), "q7") + Path.DirectorySeparatorChar);
            // A valid path maps under the root with its space kept. '../q7x' starts with the
            // root's name but leaves the root, so Resolver throws.
            Assert.Equal(Path.Combine(raiz, "dados", "a b.bin"), CaminhosInstalacao.Resolver(raiz, "dados/a b.bin"));
            Assert.Throws<InvalidDataException>(() => CaminhosInstalacao.Resolver(raiz, "../q7x/a.bin"));
        }

        [Fact]
        public async Task LimitadorDebito_espera_a_divida_e_sem_limite_nao_espera()
        {
            var l = new LimitadorDebito();
            // With no limit, even a million bytes complete at once. At 10,000 bytes per second,
            // 5,000 bytes wait about half a second, checked within 0.45 to 5 seconds.
            Assert.True(l.Consumir(1_000_000, default).IsCompleted);
            var relogio = Stopwatch.StartNew();
            l.BytesPorSegundo = 10_000;
            await l.Consumir(5_000, default);
            Assert.InRange(relogio.Elapsed.TotalSeconds, 0.45, 5);
        }

        [Fact]
        public async Task PortaoPausa_segura_ate_retomar_ou_cancelar()
        {
            var p = new PortaoPausa();
            // Aguardar stays pending while paused and completes after Retomar. Paused again, a
            // token that cancels after 50 ms ends the wait with OperationCanceledException.
            p.Pausar();
            var espera = p.Aguardar(default);
            await Task.Delay(50);
            Assert.False(espera.IsCompleted);
            p.Retomar();
            await espera;
            p.Pausar();
            using var cts = new CancellationTokenSource(50);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => p.Aguardar(cts.Token));
        }
    }
}
