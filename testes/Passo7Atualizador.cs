/*
 * Tests AtualizadorCliente, which reads a JSON manifest, compares the install folder with it and
 * downloads what differs. The download resumes after a cut, checks hashes, limits the rate and can
 * pause, and the run then applies the files and records the install state. FonteArquivosTeste
 * serves the manifest and files from memory and logs each download request with its start offset,
 * so tests can check exactly which bytes were fetched. Publicar must run before Executar, because
 * it sets the manifest that every read returns. Each test gets its own temp folder, which Dispose
 * deletes. The last test drives FonteArquivosHttp against a local HttpListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanera.Launcher.Atualizacao;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>Fonte em memória; corta os próximos `Cortes` downloads depois de `CortarApos` bytes.</summary>
    sealed class FonteArquivosTeste : IFonteArquivos
    {
        public const string Base = "https://dl.portal.example/jogo/";
        public readonly Dictionary<string, byte[]> Arquivos = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds every Abrir call, in order, as a URL and a start offset.
        /// </summary>
        public readonly List<(string url, long inicio)> Pedidos = new List<(string, long)>();
        public string Manifeste;
        /// <summary>
        /// Cortes is how many of the next downloads get cut, and each cut stream throws after
        /// CortarApos bytes.
        /// </summary>
        public int Cortes, CortarApos;

        /// <summary>
        /// Builds a format-1 manifest whose executable is the first file. Each file's bytes are
        /// stored under base + version + path, and its size and upper-case hex SHA-256 go into the
        /// manifest. The resulting JSON becomes the current manifest.
        /// </summary>
        public string Publicar(string versao, params (string caminho, string conteudo)[] arquivos)
        {
            var m = new ManifesteFormat1 { Formato = 1, Produto = "quanera", Versao = versao, UrlBase = Base + versao + "/", Executavel = arquivos[0].caminho };
            foreach (var (caminho, conteudo) in arquivos)
            {
                byte[] b = Encoding.UTF8.GetBytes(conteudo);
                m.Arquivos.Add(new ArquivoManifeste { Caminho = caminho, Tamanho = b.Length, Sha256 = Convert.ToHexString(SHA256.HashData(b)) });
                Arquivos[Base + versao + "/" + caminho] = b;
            }
            return Manifeste = JsonConvert.SerializeObject(m);
        }

        /// <summary>
        /// The URL is ignored, so the last published manifest is returned for any address.
        /// </summary>
        public Task<string> LerTexto(string url, CancellationToken ct) => Task.FromResult(Manifeste);

        public Task<RespostaDownload> Abrir(string url, long inicio, CancellationToken ct)
        {
            Pedidos.Add((url, inicio));
            // An unpublished URL throws KeyNotFoundException here.
            byte[] b = Arquivos[url];
            // The stream starts at the requested offset. Cortes-- > 0 both tests for a cut and
            // spends one, so with Cortes = 1 only the next download is cut and later ones get
            // int.MaxValue.
            return Task.FromResult(new RespostaDownload(new Cortado(b[(int)inicio..], Cortes-- > 0 ? CortarApos : int.MaxValue), inicio));
        }

        sealed class Cortado : MemoryStream
        {
            int _resta;
            public Cortado(byte[] b, int resta) : base(b) { _resta = resta; }
            /// <summary>
            /// Only the async read is limited. Each read returns at most the remaining allowance,
            /// and once that is spent the next read throws IOException like a dropped connection.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buf, int o, int c, CancellationToken ct)
            {
                if (_resta <= 0) throw new IOException("conexão cortada");
                int n = Read(buf, o, Math.Min(c, _resta));
                _resta -= n;
                return Task.FromResult(n);
            }
        }
    }

    public sealed class Passo7Atualizador : IDisposable
    {
        /// <summary>
        /// Each test gets a unique parent folder with the install root in its 'jogo' subfolder.
        /// Dispose can then remove everything, and a test can check that nothing was created at
        /// all.
        /// </summary>
        readonly string _raiz = Path.Combine(Path.GetTempPath(), "quanera-p7-" + Guid.NewGuid().ToString("N"), "jogo");
        readonly FonteArquivosTeste _f = new FonteArquivosTeste();

        /// <summary>
        /// An IOException during cleanup is swallowed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path.GetDirectoryName(_raiz), true); } catch (IOException) { } }

        /// <summary>
        /// A zero wait between attempts keeps the retry tests fast.
        /// </summary>
        AtualizadorCliente Novo() => new AtualizadorCliente(_f, _raiz, FonteArquivosTeste.Base + "live.json") { EsperaTentativa = TimeSpan.Zero };
        string Ler(string rel) => File.ReadAllText(Path.Combine(_raiz, rel));

        [Fact]
        public async Task Instala_em_pasta_vazia_e_Desinstalar_tira_so_o_que_o_manifesto_nomeia()
        {
            _f.Publicar("1.0", ("Quanera.exe", "exe"), ("dados/a.bin", "aaaa"));
            var r = await Novo().Executar(false, null, default);
            Assert.True(r.Ok, r.Mensagem);
            Assert.Equal(2, r.ArquivosBaixados);
            Assert.Equal("aaaa", Ler("dados/a.bin"));
            // The recorded state lists the files in manifest order with forward slashes.
            Assert.Equal(new[] { "Quanera.exe", "dados/a.bin" }, EstadoInstalacao.Ler(_raiz).Arquivos);
            File.WriteAllText(Path.Combine(_raiz, "dados", "meu.sav"), "save");

            // Desinstalar removes and counts the two files named in the recorded state, and the
            // user's save file stays in place.
            Assert.Equal(2, GestaoInstalacao.Desinstalar(_raiz, out int falhas));
            Assert.Equal(0, falhas);
            Assert.Equal(new[] { Path.Combine(_raiz, "dados", "meu.sav") }, Directory.GetFiles(_raiz, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task Atualiza_so_o_que_mudou_e_remove_o_obsoleto()
        {
            _f.Publicar("1.0", ("Quanera.exe", "exe"), ("dados/a.bin", "aaaa"), ("velho/v.bin", "v"));
            Assert.True((await Novo().Executar(false, null, default)).Ok);
            // Requests are cleared so only the update's downloads are checked. The unchanged exe
            // is not fetched, and velho/v.bin, which 1.1 does not list, is reported obsolete and
            // its emptied folder removed.
            _f.Pedidos.Clear();
            _f.Publicar("1.1", ("Quanera.exe", "exe"), ("dados/a.bin", "AAAA-2"));
            var r = await Novo().Executar(false, null, default);
            Assert.True(r.Ok, r.Mensagem);
            Assert.Equal(new[] { FonteArquivosTeste.Base + "1.1/dados/a.bin" }, _f.Pedidos.Select(p => p.url));
            Assert.Equal("AAAA-2", Ler("dados/a.bin"));
            Assert.Equal(new[] { "velho/v.bin" }, r.Obsoletos);
            Assert.False(Directory.Exists(Path.Combine(_raiz, "velho")));
        }

        [Fact]
        public async Task Retoma_download_cortado_do_byte_onde_parou()
        {
            // A 1000-byte file cut after 300 bytes, with a single attempt allowed, ends with the
            // network error code.
            string grande = new string('x', 1000);
            _f.Publicar("1.0", ("Quanera.exe", grande));
            _f.Cortes = 1;
            _f.CortarApos = 300;
            var a = Novo();
            a.MaxTentativas = 1;
            var r = await a.Executar(false, null, default);
            Assert.Equal(AtualizadorCliente.CodigoRede, r.Codigo);

            // The second run is cut once more. It resumes at 300, is cut at 600 and retries from
            // 600, so the starts across both runs are 0, 300 and 600, and the callback sees
            // TentativaRede 1.
            _f.Cortes = 1;
            var tentativas = new List<int>();
            r = await Novo().Executar(false, p => tentativas.Add(p.TentativaRede), default);
            Assert.True(r.Ok, r.Mensagem);
            Assert.Equal(new long[] { 0, 300, 600 }, _f.Pedidos.Select(p => p.inicio));
            Assert.Contains(1, tentativas);
            Assert.Equal(grande, Ler("Quanera.exe"));
        }

        [Fact]
        public async Task Verificacao_completa_repara_o_que_a_base_garantia()
        {
            _f.Publicar("1.0", ("Quanera.exe", "exe"), ("dados/a.bin", "aaaa"));
            await Novo().Executar(false, null, default);
            string a = Path.Combine(_raiz, "dados", "a.bin");
            // The bad content has the same 4-byte size and the old write time is restored, so a
            // normal run downloads nothing. Only the full verification, with the first argument
            // true, downloads the file again.
            DateTime data = File.GetLastWriteTimeUtc(a);
            File.WriteAllText(a, "ruim");
            File.SetLastWriteTimeUtc(a, data);

            Assert.Empty((await Novo().Executar(false, null, default)).Baixados);
            var r = await Novo().Executar(true, null, default);
            Assert.Equal(new[] { "dados/a.bin" }, r.Baixados.Select(b => b.Caminho));
            Assert.Equal("aaaa", Ler("dados/a.bin"));
        }

        [Fact]
        public async Task Arquivo_com_SHA256_diferente_nao_entra()
        {
            _f.Publicar("1.0", ("Quanera.exe", "exe"));
            // The served bytes no longer match the published hash. The run fails with the
            // invalid-file code and leaves no executable in the root.
            _f.Arquivos[FonteArquivosTeste.Base + "1.0/Quanera.exe"] = Encoding.UTF8.GetBytes("EXE");
            var r = await Novo().Executar(false, null, default);
            Assert.Equal(AtualizadorCliente.CodigoArquivoInvalido, r.Codigo);
            Assert.False(File.Exists(Path.Combine(_raiz, "Quanera.exe")));
        }

        [Fact]
        public async Task Manifesto_recusado_nao_toca_o_disco()
        {
            // A '..' path fails validation, and changing the format to 2 gives the unknown-format
            // code. Neither run creates the folder or makes a request.
            _f.Publicar("1.0", ("Quanera.exe", "exe"), ("../fora.bin", "x"));
            var r = await Novo().Executar(false, null, default);
            Assert.Equal(ValidadorManifeste.CodigoInvalido, r.Codigo);
            // The replace only works if Formato serialises as "format":1 with no space.
            _f.Manifeste = _f.Manifeste.Replace("\"format\":1", "\"format\":2");
            Assert.Equal(ValidadorManifeste.CodigoFormatoDesconhecido, (await Novo().Executar(false, null, default)).Codigo);
            Assert.False(Directory.Exists(Path.GetDirectoryName(_raiz)));
            Assert.Empty(_f.Pedidos);
        }

        [Fact]
        public async Task Publica_copias_com_debito_pausa_e_cancelamento()
        {
            _f.Publicar("1.0", ("Quanera.exe", new string('q', 500_000)));
            var a = Novo();
            // 500,000 bytes at 250,000 bytes per second take about two seconds, which leaves time
            // for progress copies that carry a speed and a time left. The gate starts paused, and
            // the loop waits until Progresso reports the pause before resuming.
            a.Limitador.BytesPorSegundo = 250_000;
            a.Portao.Pausar();
            var copias = new List<ProgressoAtualizacao>();
            var tarefa = a.Executar(false, p => { lock (copias) copias.Add(p); }, default);
            while (!a.Progresso.Pausado && !tarefa.IsCompleted) await Task.Delay(10);
            a.Portao.Retomar();
            var r = await tarefa;
            Assert.True(r.Ok, r.Mensagem);
            // No progress object may be recorded twice or equal another. The distinct phases must
            // appear in run order.
            Assert.Equal(copias.Count, copias.Distinct().Count());
            var fases = copias.Select(p => p.Fase).Distinct();
            Assert.Equal(new[] { FaseAtualizacao.LendoManifeste, FaseAtualizacao.Verificando, FaseAtualizacao.Baixando, FaseAtualizacao.Aplicando, FaseAtualizacao.Concluido }, fases);
            Assert.Contains(copias, p => p.BytesPorSegundo > 0 && p.SegundosRestantes != null);

            // The second run is held paused and then cancelled. It must report the cancel code and
            // the Cancelado phase and keep the 1.0 file contents.
            _f.Publicar("1.1", ("Quanera.exe", new string('z', 200_000)));
            a.Portao.Pausar();
            using var cts = new CancellationTokenSource();
            tarefa = a.Executar(false, null, cts.Token);
            while (!a.Progresso.Pausado && !tarefa.IsCompleted) await Task.Delay(10);
            cts.Cancel();
            r = await tarefa;
            Assert.Equal(AtualizadorCliente.CodigoCancelado, r.Codigo);
            Assert.Equal(FaseAtualizacao.Cancelado, a.Progresso.Fase);
            Assert.Equal(new string('q', 500_000), Ler("Quanera.exe"));
        }

        [Fact]
        public async Task Fonte_HTTP_le_texto_e_continua_com_Range_pelo_servidor_local()
        {
            // Listening on port 0 gets a free port number, and the listener is stopped so
            // HttpListener can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{porta}/");
            http.Start();
            byte[] corpo = Encoding.ASCII.GetBytes("0123456789");
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var c = await http.GetContextAsync();
                    string faixa = c.Request.Headers["Range"];
                    // The server honours Range only under /jogo/. For 'bytes=4-', dropping the
                    // first six characters and the final '-' leaves 4, and the reply is a 206 with
                    // Content-Range. Other paths get the whole body.
                    int de = faixa != null && c.Request.Url.AbsolutePath.StartsWith("/jogo/") ? int.Parse(faixa[6..^1]) : 0;
                    if (de > 0)
                    {
                        c.Response.StatusCode = 206;
                        c.Response.Headers["Content-Range"] = $"bytes {de}-9/10";
                    }
                    c.Response.OutputStream.Write(corpo, de, 10 - de);
                    c.Response.Close();
                }
            });
            // The source sends the portal URLs to the local server, and the path check above shows
            // that their paths are kept.
            var fonte = new FonteArquivosHttp(servidor: new Uri($"http://127.0.0.1:{porta}/"));
            Assert.Equal("0123456789", await fonte.LerTexto("https://dl.portal.example/jogo/live.json", default));
            using (var r = await fonte.Abrir("https://dl.portal.example/jogo/a.bin", 4, default))
            {
                // A 206 keeps Inicio at 4 with the rest of the body. When Range is ignored and the
                // whole file comes back, Inicio is 0 so the caller starts over.
                Assert.Equal(4L, r.Inicio);
                Assert.Equal("456789", new StreamReader(r.Conteudo).ReadToEnd());
            }
            using (var r = await fonte.Abrir("https://dl.portal.example/sem-range/a.bin", 4, default))
            {
                Assert.Equal(0L, r.Inicio);
                Assert.Equal("0123456789", new StreamReader(r.Conteudo).ReadToEnd());
            }
            http.Stop();
        }
    }
}
