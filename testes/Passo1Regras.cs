/*
 * Tests ApiQuanera's request rules: the retry policy per status, and how transport, timeout,
 * cancellation and body failures map to result codes. It also covers lenient boolean reading,
 * token payload checks, the real HTTP transport sending to its own base address, and preferences
 * storage. Most tests answer through TransporteTeste. One test opens a local HttpListener so
 * TransporteHttp sends a real request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Xunit;

namespace Quanera.Testes
{
    public class Passo1Regras
    {
        /// <summary>
        /// The waiting function completes at once, so retries run without delay.
        /// </summary>
        static ApiQuanera Api(TransporteTeste t) => new ApiQuanera(t, (d, ct) => Task.CompletedTask);

        // Status 0 stands for a dropped connection.
        [Theory]
        [InlineData(Reessai.Completo, "0,500,200", 3, true)]
        [InlineData(Reessai.Completo, "502,502,502", 3, false)]
        [InlineData(Reessai.Completo, "404", 1, false)]
        [InlineData(Reessai.Somente503, "500", 1, false)]
        [InlineData(Reessai.Somente503, "503,200", 2, true)]
        [InlineData(Reessai.Nenhum, "503", 1, false)]
        public async Task PoliticaDeReenvio(Reessai politica, string sequencia, int envios, bool ok)
        {
            // One status per attempt. Completo retries dropped connections and 5xx answers up to
            // three tries and stops at once on 404, Somente503 retries only 503, and Nenhum never
            // retries.
            var status = new Queue<int>(sequencia.Split(',').Select(int.Parse));
            var t = new TransporteTeste(p =>
            {
                var s = status.Dequeue();
                if (s == 0) throw new HttpRequestException("caiu");
                return TransporteTeste.Json(s, new { ok = s == 200 });
            });

            var r = await Api(t).Post<RespostaSimples>("https://api.gamehub.example/x.php", null, politica, default);

            Assert.Equal((envios, ok), (t.Pedidos.Count, r.Ok));
        }

        [Fact]
        public async Task FalhasDoClienteEDoServidor()
        {
            // Tempo of 100 ms bounds the request, so a handler that never answers ends as
            // TempoEsgotado.
            async Task<Resultado<RespostaSimples>> Com(Func<PedidoHttp, CancellationToken, Task<RespostaHttp>> f, CancellationToken ct = default)
                => await new ApiQuanera(new TransporteTeste(f), (d, c) => Task.CompletedTask) { Tempo = TimeSpan.FromMilliseconds(100) }
                    .Get<RespostaSimples>("https://api.gamehub.example/x.php", null, Reessai.Completo, ct);
            // Waits forever unless the token is cancelled, so only the timeout or the caller's
            // token can end it.
            Func<PedidoHttp, CancellationToken, Task<RespostaHttp>> pendura = async (p, ct) => { await Task.Delay(-1, ct); return null; };
            Func<PedidoHttp, CancellationToken, Task<RespostaHttp>> Responde(string corpo)
                => (p, ct) => Task.FromResult(new RespostaHttp { Status = 200, Corpo = corpo });

            var semConexao = await Com((p, ct) => throw new HttpRequestException());
            Assert.Equal((CodigosApi.SemConexao, 0), (semConexao.Codigo, semConexao.StatusHttp));
            Assert.Equal(CodigosApi.TempoEsgotado, (await Com(pendura)).Codigo);
            // The caller's token fires at 50 ms, before the 100 ms limit, so the result is
            // Cancelado rather than TempoEsgotado.
            Assert.Equal(CodigosApi.Cancelado, (await Com(pendura, new CancellationTokenSource(50).Token)).Codigo);
            // A 200 whose body is not JSON yields RespostaInvalida.
            Assert.Equal(CodigosApi.RespostaInvalida, (await Com(Responde("<html>"))).Codigo);
            // ok given as 0 reads as false, and the server's code and message are passed through.
            var recusa = await Com(Responde("{\"ok\":0,\"code\":\"price_changed\",\"message\":\"Preço mudou\"}"));
            Assert.Equal((false, "price_changed", "Preço mudou"), (recusa.Ok, recusa.Codigo, recusa.Mensagem));
        }

        [Theory]
        [InlineData("1", true)] [InlineData("0", false)] [InlineData("\"yes\"", true)] [InlineData("\"no\"", false)]
        [InlineData("0.5", true)] [InlineData("null", false)] [InlineData("\" TRUE \"", true)]
        public void BoolFlexivelLeOQueOServidorManda(string valor, bool esperado)
            => Assert.Equal(esperado, ApiQuanera.Desserializar<CategoriaForum>("{\"staff_only\":" + valor + "}").SoEquipe);

        [Fact]
        public void JetonQuaneraLeSoUmaCargaValida()
        {
            var exp = Apoio.T0.AddMinutes(10);
            var jeton = Apoio.Jeton("pbe", exp);
            var carga = JetonQuanera.Ler(jeton);
            Assert.Equal(("7", "pbe", exp), (carga.AccountId, carga.Env, carga.Expira));
            // With exp ten minutes ahead, a 9-minute span passes and a span of exactly 10 fails,
            // so the token must outlast the span strictly.
            Assert.True(JetonQuanera.Valido(jeton, Apoio.T0, TimeSpan.FromMinutes(9)));
            Assert.False(JetonQuanera.Valido(jeton, Apoio.T0, TimeSpan.FromMinutes(10)));
            // Refused: no dot, only two parts, an empty payload, text that is not base64url, and
            // the two payloads named at the end of the line.
            foreach (var ruim in new[] { "semponto", "e30.x", "h..x", "h.%%%.x", "h.WzFd.x", "h.e30.x" }) // "[1]", "{}"
                Assert.False(JetonQuanera.Valido(ruim, Apoio.T0, TimeSpan.Zero));
        }

        [Fact]
        public async Task TransporteHttpLevaOPedidoAoServidorDado()
        {
            // Port 0 lets the system pick a free port, which is read and then released so
            // HttpListener can take it.
            var porta = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            var numero = ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            using var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add($"http://127.0.0.1:{numero}/");
            ouvinte.Start();
            var servidor = Task.Run(async () =>
            {
                var ctx = await ouvinte.GetContextAsync();
                var corpo = System.Text.Encoding.UTF8.GetBytes("{\"ok\":true,\"currency\":\"EUR\"}");
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
                return ctx.Request.Url.PathAndQuery;
            });
            // The request below names another host, yet the local server receives its path and
            // query, so TransporteHttp sends to the base address it was built with.
            var api = new ApiQuanera(new TransporteHttp(new Uri($"http://127.0.0.1:{numero}")));

            var r = await api.Get<RespostaPacotes>("https://api.gamehub.example/shop/packs.php",
                new Dictionary<string, string> { ["currency"] = "E R" }, Reessai.Nenhum, default);

            Assert.Equal("EUR", r.Dados.Moeda);
            // The space in the query value arrives encoded as %20.
            Assert.Equal("/shop/packs.php?currency=E%20R", await servidor);
        }

        [Fact]
        public void PreferenciasCriadasNaPrimeiraVezECorrigidasDepois()
        {
            var pasta = Path.Combine(Path.GetTempPath(), "p1pref-" + Guid.NewGuid().ToString("N"));
            try
            {
                var a = new ArmazenamentoPreferencias(pasta);
                // On the first run the file is created, and the language comes from the culture
                // given, fr-CA reducing to fr.
                Assert.Equal("fr", a.Carregar(new System.Globalization.CultureInfo("fr-CA")).Idioma);
                Assert.True(a.PrimeiroLancamento);
                var arquivo = Path.Combine(pasta, ArmazenamentoPreferencias.NomeArquivo);
                Assert.True(File.Exists(arquivo));

                // Values are normalised on load: es-MX becomes es, channel beta becomes live, PBE
                // is lowercased, a negative byte limit becomes 0, and the action name is parsed.
                File.WriteAllText(arquivo, "{\"versao\":0,\"idioma\":\"es-MX\",\"canal\":\"beta\",\"servidor\":\"PBE\",\"limite_bytes_por_segundo\":-5,\"acao_ao_jogar\":\"Fechar\"}");
                var p = a.Carregar();
                Assert.False(a.PrimeiroLancamento);
                Assert.Equal(("es", "live", "pbe", 0L, AcaoAoJogar.Fechar), (p.Idioma, p.Canal, p.Servidor, p.LimiteBytesPorSegundo, p.AcaoAoJogar));

                // A broken file does not throw. Loading falls back to the default server s1 and
                // still does not count as a first launch.
                File.WriteAllText(arquivo, "{ quebrado");
                Assert.Equal("s1", a.Carregar().Servidor);
                Assert.False(a.PrimeiroLancamento);
            }
            finally { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
        }
    }
}
