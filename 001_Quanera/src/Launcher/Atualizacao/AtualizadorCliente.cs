/*
 * Brings an install folder in line with a JSON manifest fetched through IFonteArquivos, on a
 * worker task. Rodar reads and validates the manifest, and Verificar picks the entries that are
 * absent, resized or hash-mismatched. Baixar resumes each needed content into a hash-named piece
 * under the state folder, and Aplicar copies the pieces into place, deletes files the old install
 * state named but the manifest no longer does, and writes the new EstadoInstalacao. All steps
 * mutate one private ProgressoAtualizacao, and Publicar hands out fresh copies of it. Network
 * reads go through Rede and ComTentativas, so transient faults are retried, while cancellation,
 * bad data and disk errors end the run with a coded ResultadoAtualizacao.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanera.Shared;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Estado da verificação, para a tela mostrar o que está acontecendo e o launcher decidir.
    /// O objeto é trocado inteiro entre checagens (ver <see cref="ProgressoAtualizacao.Copiar"/>): quem
    /// lê — a janela, na thread da interface — nunca enxerga um estado pela metade nem disputa um campo
    /// com a thread de trabalho.
    /// </summary>
    public sealed class ProgressoAtualizacao
    {
        public FaseAtualizacao Fase;
        public string VersaoAlvo = "";
        public string ArquivoAtual = "";
        /// <summary>
        /// ArquivosTotal is the manifest entry count; ArquivosVerificados also counts entries
        /// judged by size or by the install state without hashing.
        /// </summary>
        public int ArquivosTotal;
        public int ArquivosVerificados;
        public int ArquivosParaBaixar;
        public int ArquivosBaixados;
        /// <summary>
        /// BytesParaBaixar counts each distinct content once; BytesBaixados includes partial bytes
        /// already on disk when a download resumes.
        /// </summary>
        public long BytesParaBaixar;
        public long BytesBaixados;
        /// <summary>
        /// Filled by Falhar on failure; Mensagem also carries the success text at the end of Rodar.
        /// </summary>
        public string Codigo = "";
        public string Mensagem = "";
        /// <summary>Volume a verificar nesta rodada; base da fração durante a verificação.</summary>
        public long BytesParaVerificar;
        public long BytesVerificados;
        /// <summary>Velocidade do download agora (bytes/s).</summary>
        public double BytesPorSegundo;
        /// <summary>Tempo estimado até acabar, em segundos. Nulo sem velocidade confiável.</summary>
        public double? SegundosRestantes;
        /// <summary>Pausado pelo usuário: publicado, para a janela não parecer travada.</summary>
        public bool Pausado;
        /// <summary>Quantas vezes esta rodada tentou baixar antes desta — zero na primeira.</summary>
        public int TentativaRede;

        /// <summary>
        /// Bar value from 0 to 1 for the current phase; for example, 300 of 1200 planned bytes
        /// while verifying gives 0.25, Aplicando and Concluido report 1, and other phases report 0.
        /// </summary>
        public double Fracao
        {
            get
            {
                if (Fase == FaseAtualizacao.Verificando)
                {
                    // A barra anda pelo volume verificado; sem volume planejado, pela contagem de arquivos.
                    if (BytesParaVerificar <= 0L) return ArquivosTotal <= 0 ? 0.0 : (double)ArquivosVerificados / ArquivosTotal;
                    return Math.Min(1.0, (double)BytesVerificados / BytesParaVerificar);
                }
                if (Fase == FaseAtualizacao.Baixando) return BytesParaBaixar <= 0 ? 0.0 :
                    Math.Min(1.0, (double)BytesBaixados / BytesParaBaixar);
                return Fase == FaseAtualizacao.Concluido || Fase == FaseAtualizacao.Aplicando ? 1.0 : 0.0;
            }
        }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public ProgressoAtualizacao Copiar() => (ProgressoAtualizacao)MemberwiseClone();
    }

    /// <summary>
    /// Outcome of Executar: on success Ok with counts and lists; on failure Codigo and Mensagem
    /// from Falhar, with whatever counts were reached before the failure.
    /// </summary>
    public sealed class ResultadoAtualizacao
    {
        public bool Ok;
        public string Codigo = "";
        public string Mensagem = "";
        public string Versao = "";
        public int ArquivosVerificados;
        public int ArquivosBaixados;
        public long BytesBaixados;
        public int ArquivosRemovidos;
        /// <summary>
        /// Every manifest entry that needed downloading, including those that shared content with
        /// an entry already fetched; Obsoletos holds the relative paths Aplicar deleted.
        /// </summary>
        public List<ArquivoManifeste> Baixados = new List<ArquivoManifeste>();
        public List<string> Obsoletos = new List<string>();
    }

    /// <summary>
    /// Atualiza a pasta do jogo pelo manifesto: lê e valida, verifica o que está no disco, baixa o que falta ou mudou
    /// (continuando um download parado), põe os arquivos no lugar, tira os que o manifesto não nomeia mais e grava o
    /// <see cref="EstadoInstalacao"/>. Cada mudança sai como uma cópia nova de <see cref="ProgressoAtualizacao"/>.
    /// </summary>
    public sealed class AtualizadorCliente
    {
        /// <summary>
        /// Values for ResultadoAtualizacao.Codigo; manifest problems use the codes from
        /// ValidadorManifeste instead.
        /// </summary>
        public const string CodigoRede = "rede";
        public const string CodigoDisco = "disco";
        public const string CodigoArquivoInvalido = "arquivo_invalido";
        public const string CodigoCancelado = "cancelado";

        /// <summary>
        /// Limitador is charged after each written block; Portao can hold both hashing and
        /// downloading.
        /// </summary>
        public readonly LimitadorDebito Limitador;
        public readonly PortaoPausa Portao;
        /// <summary>Tentativas por leitura de rede antes de a atualização falhar.</summary>
        public int MaxTentativas = 4;
        /// <summary>Espera antes da tentativa n: n vezes este valor.</summary>
        public TimeSpan EsperaTentativa = TimeSpan.FromSeconds(2);

        private readonly IFonteArquivos _fonte;
        private readonly string _urlManifeste;
        private readonly string _raiz;
        /// <summary>
        /// Times both the 100 ms publication throttle and the speed window; it is restarted at each
        /// run.
        /// </summary>
        private readonly Stopwatch _relogio = new Stopwatch();
        /// <summary>
        /// The only mutable progress, written by the worker task alone; everyone else receives
        /// copies.
        /// </summary>
        private ProgressoAtualizacao _p = new ProgressoAtualizacao();
        /// <summary>
        /// Volatile so a reader on another thread sees the latest complete copy.
        /// </summary>
        private volatile ProgressoAtualizacao _publicado = new ProgressoAtualizacao();
        private Action<ProgressoAtualizacao> _aoMudar;
        /// <summary>
        /// _janelaInicio and _janelaBytes form the current speed sampling window used by Contar.
        /// </summary>
        private double _ultimaPublicacao, _janelaInicio;
        private long _janelaBytes;

        public AtualizadorCliente(IFonteArquivos fonte, string raiz, string urlManifeste,
            LimitadorDebito limitador = null, PortaoPausa portao = null)
        {
            _fonte = fonte ?? throw new ArgumentNullException(nameof(fonte));
            _raiz = CaminhosInstalacao.RaizCompleta(raiz);
            _urlManifeste = urlManifeste;
            Limitador = limitador ?? new LimitadorDebito();
            Portao = portao ?? new PortaoPausa();
        }

        /// <summary>A última cópia publicada, para quem prefere ler a ser chamado.</summary>
        public ProgressoAtualizacao Progresso => _publicado;

        /// <param name="verificarTudo">Calcula o SHA-256 de todos os arquivos, mesmo os que a base garante.</param>
        /// <param name="aoMudar">Recebe cada cópia, na thread de trabalho.</param>
        /// <remarks>Roda fora da thread de quem chama: o SHA-256 de gigabytes não trava a interface.</remarks>
        public Task<ResultadoAtualizacao> Executar(bool verificarTudo, Action<ProgressoAtualizacao> aoMudar, CancellationToken ct) =>
            Task.Run(() => Rodar(verificarTudo, aoMudar, ct), CancellationToken.None);

        /// <summary>
        /// Resets all shared state at the start, so an instance supports only one run at a time.
        /// </summary>
        private async Task<ResultadoAtualizacao> Rodar(bool verificarTudo, Action<ProgressoAtualizacao> aoMudar, CancellationToken ct)
        {
            _aoMudar = aoMudar;
            _p = new ProgressoAtualizacao();
            _relogio.Restart();
            _ultimaPublicacao = 0;
            ResultadoAtualizacao r = new ResultadoAtualizacao();
            try
            {
                Mudar(FaseAtualizacao.LendoManifeste);
                // The manifest read is retried like any other network read.
                string texto = await ComTentativas(() => Rede(() => _fonte.LerTexto(_urlManifeste, ct), ct), ct).ConfigureAwait(false);
                ManifesteFormat1 m;
                try
                {
                    m = JsonConvert.DeserializeObject<ManifesteFormat1>(texto);
                }
                catch (JsonException e)
                {
                    return Falhar(r, ValidadorManifeste.CodigoInvalido, "manifeste illisible : " + e.Message);
                }
                // On a validation failure the validator's own code and detail become the result.
                if (!ValidadorManifeste.Validar(m, "", AdressesQuanera.Telechargements, out string codigo, out string detalhe))
                    return Falhar(r, codigo, detalhe);
                _p.VersaoAlvo = r.Versao = m.Versao;

                // The previous state serves twice: to skip hashing in Verificar and to find
                // obsolete files in Aplicar.
                EstadoInstalacao anterior = EstadoInstalacao.Ler(_raiz);
                List<ArquivoManifeste> faltam = Verificar(m, anterior, verificarTudo, ct);
                r.ArquivosVerificados = _p.ArquivosVerificados;

                Mudar(FaseAtualizacao.Baixando);
                _p.ArquivosParaBaixar = faltam.Count;
                // Entries with the same SHA-256 share one piece; two 5 MB entries with equal
                // hashes add 5 MB, not 10 MB.
                _p.BytesParaBaixar = faltam.GroupBy(f => Parte(f)).Sum(g => g.First().Tamanho);
                Publicar(true);
                long baixadosRede = 0;
                HashSet<string> prontos = new HashSet<string>();
                foreach (ArquivoManifeste f in faltam)
                {
                    _p.ArquivoAtual = f.Caminho;
                    Publicar(true);
                    // A second entry with already fetched content downloads nothing but is still
                    // counted, listed and later copied to its own path.
                    if (prontos.Add(Parte(f)))
                        baixadosRede += await Baixar(m, f, ct).ConfigureAwait(false);
                    _p.ArquivosBaixados++;
                    r.Baixados.Add(f);
                    Publicar(true);
                }
                r.ArquivosBaixados = _p.ArquivosBaixados;
                r.BytesBaixados = baixadosRede;

                // Last cancellation check before the root changes; Aplicar runs without further
                // checks.
                ct.ThrowIfCancellationRequested();
                Mudar(FaseAtualizacao.Aplicando);
                Aplicar(m, anterior, faltam, r);

                _p.ArquivoAtual = "";
                // Same version with nothing fetched or removed means up to date; same version with
                // changes means repaired; a different version means installed.
                bool mesma = ComparadorVersao.Comparar(m.Versao, anterior.Versao) == 0;
                r.Ok = true;
                r.Mensagem = _p.Mensagem = mesma && faltam.Count == 0 && r.ArquivosRemovidos == 0
                    ? "Quanera está atualizado."
                    : string.Format(mesma ? "Quanera {0} reparado." : "Quanera {0} instalado.", m.Versao);
                Mudar(FaseAtualizacao.Concluido);
                return r;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Falhar(r, CodigoCancelado, "Atualização cancelada.", FaseAtualizacao.Cancelado);
            }
            catch (FalhaRede e)
            {
                return Falhar(r, CodigoRede, string.Format("Falha de rede: {0}", e.InnerException?.Message));
            }
            catch (InvalidDataException e)
            {
                return Falhar(r, CodigoArquivoInvalido, e.Message);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Falhar(r, CodigoDisco, string.Format("Erro no disco: {0}", e.Message));
            }
        }

        /// <summary>Devolve o que precisa ser baixado: ausente, de outro tamanho ou com SHA-256 diferente.</summary>
        private List<ArquivoManifeste> Verificar(ManifesteFormat1 m, EstadoInstalacao anterior, bool verificarTudo, CancellationToken ct)
        {
            Mudar(FaseAtualizacao.Verificando);
            _p.ArquivosTotal = m.Arquivos.Count;
            List<ArquivoManifeste> faltam = new List<ArquivoManifeste>();
            List<ArquivoManifeste> calcular = new List<ArquivoManifeste>();
            foreach (ArquivoManifeste f in m.Arquivos)
            {
                FileInfo info = new FileInfo(CaminhosInstalacao.Resolver(_raiz, f.Caminho));
                // Missing or wrongly sized files go straight to download without hashing, yet
                // still count as verified.
                if (!info.Exists || info.Length != f.Tamanho)
                    faltam.Add(f);
                else if (verificarTudo || !anterior.Garante(f, info))
                {
                    calcular.Add(f);
                    continue;
                }
                _p.ArquivosVerificados++;
            }
            // Only hashed files form the byte total, so Fracao follows the costly part of the
            // phase.
            _p.BytesParaVerificar = calcular.Sum(f => f.Tamanho);
            Publicar(true);
            foreach (ArquivoManifeste f in calcular)
            {
                // A pausa também segura a verificação, entre um arquivo e outro.
                if (Portao.Pausado)
                {
                    _p.Pausado = true;
                    Publicar(true);
                    // Verificar is synchronous, so the wait blocks the worker thread until the
                    // gate opens or ct is canceled.
                    Portao.Aguardar(ct).GetAwaiter().GetResult();
                    _p.Pausado = false;
                }
                _p.ArquivoAtual = f.Caminho;
                Publicar(true);
                if (!MesmoSha(CaminhosInstalacao.Resolver(_raiz, f.Caminho), f.Sha256, true, ct))
                    faltam.Add(f);
                _p.ArquivosVerificados++;
                Publicar(true);
            }
            return faltam;
        }

        /// <summary>Baixa para `.quanera/baixando`, continuando o pedaço que houver; devolve os bytes vindos da rede.</summary>
        private async Task<long> Baixar(ManifesteFormat1 m, ArquivoManifeste f, CancellationToken ct)
        {
            string parte = Parte(f);
            Directory.CreateDirectory(Path.GetDirectoryName(parte));
            long daRede = 0;
            while (true)
            {
                // A piece longer than the manifest size cannot be a prefix of the content, so it
                // is discarded.
                long tinha = File.Exists(parte) ? new FileInfo(parte).Length : 0;
                if (tinha > f.Tamanho)
                {
                    File.Delete(parte);
                    tinha = 0;
                }
                // Bytes already on disk are credited up front; resuming 300 of 1000 bytes shows
                // 300 before any network read.
                _p.BytesBaixados += tinha;
                if (tinha < f.Tamanho)
                    daRede += await ComTentativas(() => BaixarUmaVez(m.UrlDe(f), parte, f.Tamanho, ct), ct).ConfigureAwait(false);
                if (MesmoSha(parte, f.Sha256, false, ct))
                    return daRede;
                File.Delete(parte);
                // Um pedaço antigo pode estar estragado: recomeça do zero uma vez; vindo inteiro agora, é o servidor.
                if (tinha == 0)
                    throw new InvalidDataException("SHA-256 diferente do manifesto: " + f.Caminho);
                // Continuing the example, after 300 resumed and 700 fetched bytes fail the hash,
                // 1000 is subtracted and the loop refetches from zero, once.
                _p.BytesBaixados -= f.Tamanho;
            }
        }

        private async Task<long> BaixarUmaVez(string url, string parte, long tamanho, CancellationToken ct)
        {
            // The offset is read from the file each attempt, so a retry after a drop continues
            // where the last attempt stopped.
            long inicio = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            long lidos = 0;
            using (RespostaDownload resposta = await Rede(() => _fonte.Abrir(url, inicio, ct), ct).ConfigureAwait(false))
            {
                // Accepts a response from the requested offset or a full restart from zero; any
                // other start is treated as a retryable network fault.
                if (resposta.Inicio != inicio && resposta.Inicio != 0)
                    throw new FalhaRede(new IOException("a fonte continuou do byte " + resposta.Inicio + " e não do " + inicio));
                // A fonte que não sabe continuar manda tudo de novo.
                _p.BytesBaixados -= inicio - resposta.Inicio;
                long escrito = resposta.Inicio;
                // Create truncates the piece when the source restarts from zero; otherwise bytes
                // are appended.
                using (FileStream destino = new FileStream(parte, resposta.Inicio == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
                {
                    byte[] buffer = new byte[64 * 1024];
                    // Each attempt starts a new speed window, so time spent retrying does not
                    // lower the measured rate.
                    _janelaBytes = 0;
                    _janelaInicio = _relogio.Elapsed.TotalSeconds;
                    while (true)
                    {
                        if (Portao.Pausado)
                        {
                            _p.Pausado = true;
                            _p.BytesPorSegundo = 0;
                            _p.SegundosRestantes = null;
                            Publicar(true);
                            // The download loop waits asynchronously, unlike the blocking wait in
                            // Verificar, and the window restarts after resuming.
                            await Portao.Aguardar(ct).ConfigureAwait(false);
                            _p.Pausado = false;
                            _janelaBytes = 0;
                            _janelaInicio = _relogio.Elapsed.TotalSeconds;
                            Publicar(true);
                        }
                        // A read failure becomes FalhaRede, making the whole attempt retryable
                        // from the new piece length.
                        int n = await Rede(() => resposta.Conteudo.ReadAsync(buffer, 0, buffer.Length, ct), ct).ConfigureAwait(false);
                        if (n == 0)
                            break;
                        escrito += n;
                        // Checked before writing, so the piece never grows past the manifest size;
                        // this error is not retried.
                        if (escrito > tamanho)
                            throw new InvalidDataException("arquivo maior que o manifesto: " + url);
                        await destino.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        lidos += n;
                        Contar(n);
                        await Limitador.Consumir(n, ct).ConfigureAwait(false);
                    }
                }
                // A stream that ends early counts as a network fault, so ComTentativas reopens and
                // resumes it.
                if (escrito < tamanho)
                    throw new FalhaRede(new IOException("download interrompido em " + escrito + " de " + tamanho + " bytes"));
            }
            // Only bytes from this response are returned; the resumed offset was already credited
            // by Baixar.
            return lidos;
        }

        private void Aplicar(ManifesteFormat1 m, EstadoInstalacao anterior, List<ArquivoManifeste> baixados, ResultadoAtualizacao r)
        {
            // Antes de mexer na raiz, a base passa a nomear também o que vai chegar: interrompida aqui, a desinstalação
            // ainda encontra tudo.
            EstadoInstalacao durante = new EstadoInstalacao { Versao = anterior.Versao, Registros = anterior.Registros.ToList() };
            // Paths already in the old state are not added twice to the interim state.
            HashSet<string> registrados = new HashSet<string>(anterior.Arquivos);
            foreach (ArquivoManifeste f in baixados)
                if (registrados.Add(f.Caminho))
                    durante.Registros.Add(new ArquivoInstalado { Caminho = f.Caminho, Tamanho = f.Tamanho, Sha256 = f.Sha256 });
            durante.Gravar(_raiz);
            // Copying overwrites the destination; one piece may feed several paths that share
            // content.
            foreach (ArquivoManifeste f in baixados)
            {
                string destino = CaminhosInstalacao.Resolver(_raiz, f.Caminho);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Copy(Parte(f), destino, true);
            }

            // Manifest paths are compared ignoring case when deciding which old files are
            // obsolete.
            HashSet<string> nomeados = new HashSet<string>(m.Arquivos.Select(f => f.Caminho), StringComparer.OrdinalIgnoreCase);
            foreach (string relativo in anterior.Arquivos.Where(a => !nomeados.Contains(a)))
            {
                string caminho;
                try
                {
                    caminho = CaminhosInstalacao.Resolver(_raiz, relativo);
                }
                catch (InvalidDataException)
                {
                    // An old path that no longer resolves inside the root is left alone.
                    continue;
                }
                if (File.Exists(caminho))
                {
                    File.Delete(caminho);
                    r.Obsoletos.Add(relativo);
                }
                // Walks upward deleting folders emptied by the removal, stopping at the root or at
                // the first folder that still has entries.
                for (string pasta = Path.GetDirectoryName(caminho); pasta != null && pasta.Length > _raiz.Length
                    && Directory.Exists(pasta) && !Directory.EnumerateFileSystemEntries(pasta).Any(); pasta = Path.GetDirectoryName(pasta))
                    Directory.Delete(pasta);
            }
            r.ArquivosRemovidos = r.Obsoletos.Count;

            // The new state records the size, lowercase hash and write time of each placed file.
            EstadoInstalacao novo = new EstadoInstalacao { Versao = m.Versao };
            foreach (ArquivoManifeste f in m.Arquivos)
                novo.Registros.Add(new ArquivoInstalado
                {
                    Caminho = f.Caminho,
                    Tamanho = f.Tamanho,
                    Sha256 = f.Sha256.ToLowerInvariant(),
                    Modificado = File.GetLastWriteTimeUtc(CaminhosInstalacao.Resolver(_raiz, f.Caminho)).Ticks,
                });
            novo.Gravar(_raiz);
            // Pieces are removed only after the new state is written, so an interruption before
            // this leaves them for resuming.
            string pedacos = Path.Combine(_raiz, CaminhosInstalacao.PastaEstado, "baixando");
            if (Directory.Exists(pedacos))
                Directory.Delete(pedacos, true);
            // The entry executable is marked last, once every file is in place.
            MarcarExecutavel(CaminhosInstalacao.Resolver(_raiz, m.Executavel));
        }

        /// <summary>Marca o arquivo como executável onde os arquivos têm essa marca; no Windows nada muda.</summary>
        public static void MarcarExecutavel(string caminho)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;
            // ArgumentList passes the path as a single argument without shell quoting.
            ProcessStartInfo chmod = new ProcessStartInfo("chmod") { UseShellExecute = false };
            chmod.ArgumentList.Add("+x");
            chmod.ArgumentList.Add(caminho);
            // Process.Start can return null, hence the null check before waiting.
            using (Process p = Process.Start(chmod))
                p?.WaitForExit();
        }

        /// <summary>O pedaço leva o SHA-256 no nome: um pedaço só continua o download do mesmo conteúdo.</summary>
        private string Parte(ArquivoManifeste f) =>
            Path.Combine(_raiz, CaminhosInstalacao.PastaEstado, "baixando", f.Sha256.ToLowerInvariant());

        /// <summary>
        /// contar is true only during verification, so download checks never move BytesVerificados.
        /// </summary>
        private bool MesmoSha(string caminho, string esperado, bool contar, CancellationToken ct)
        {
            using (IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[64 * 1024];
                int n;
                while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked once per 64 KiB block, so hashing a large file can
                    // be stopped midway.
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, n);
                    if (contar)
                    {
                        _p.BytesVerificados += n;
                        Publicar(false);
                    }
                }
                // BitConverter gives uppercase hex, and the comparison ignores case so manifests
                // in either case match.
                string hex = BitConverter.ToString(sha.GetHashAndReset()).Replace("-", "");
                return string.Equals(hex, esperado, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Repete uma falha de rede até <see cref="MaxTentativas"/>, publicando a tentativa.</summary>
        private async Task<T> ComTentativas<T>(Func<Task<T>> acao, CancellationToken ct)
        {
            // With MaxTentativas 4 and a 2 s step, waits are 2, 4 and 6 s, and the fourth failure
            // escapes; a value of 1 or less means no retry.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    return await acao().ConfigureAwait(false);
                }
                catch (FalhaRede) when (tentativa + 1 < MaxTentativas)
                {
                    _p.TentativaRede = tentativa + 1;
                    Publicar(true);
                    // The delay observes ct, so canceling during a wait ends the run as canceled.
                    await Task.Delay(TimeSpan.FromTicks(EsperaTentativa.Ticks * (tentativa + 1)), ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Separa a falha de rede (repetível) do cancelamento pedido e do erro de disco.</summary>
        private static async Task<T> Rede<T>(Func<Task<T>> acao, CancellationToken ct)
        {
            try
            {
                return await acao().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException
                || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                throw new FalhaRede(e);
            }
        }

        /// <summary>
        /// Averages speed over windows of at least 0.5 s; 3 MB in 0.6 s gives 5 MB/s, and a
        /// previous 4 MB/s becomes 0.7×4 + 0.3×5 = 4.3 MB/s.
        /// </summary>
        private void Contar(int n)
        {
            _p.BytesBaixados += n;
            _janelaBytes += n;
            double agora = _relogio.Elapsed.TotalSeconds, dt = agora - _janelaInicio;
            if (dt >= 0.5)
            {
                double v = _janelaBytes / dt;
                _p.BytesPorSegundo = _p.BytesPorSegundo <= 0 ? v : 0.7 * _p.BytesPorSegundo + 0.3 * v;
                // The remaining time uses bytes still missing; for example, 43 MB left at 4.3 MB/s
                // gives 10 s.
                _p.SegundosRestantes = Math.Max(0, _p.BytesParaBaixar - _p.BytesBaixados) / _p.BytesPorSegundo;
                _janelaBytes = 0;
                _janelaInicio = agora;
            }
            Publicar(false);
        }

        private void Mudar(FaseAtualizacao fase)
        {
            _p.Fase = fase;
            Publicar(true);
        }

        /// <summary>Mudança de fase ou arquivo sai sempre; contagem de bytes no máximo a cada 100 ms.</summary>
        private void Publicar(bool sempre)
        {
            double agora = _relogio.Elapsed.TotalSeconds;
            if (!sempre && agora - _ultimaPublicacao < 0.1)
                return;
            _ultimaPublicacao = agora;
            // Copy first, then swap the reference, so callback and property always receive a whole
            // snapshot.
            ProgressoAtualizacao copia = _p.Copiar();
            _publicado = copia;
            _aoMudar?.Invoke(copia);
        }

        /// <summary>
        /// Clears Pausado and publishes the final phase, Erro by default or Cancelado, so the
        /// window leaves the paused look.
        /// </summary>
        private ResultadoAtualizacao Falhar(ResultadoAtualizacao r, string codigo, string mensagem,
            FaseAtualizacao fase = FaseAtualizacao.Erro)
        {
            r.Ok = false;
            r.Codigo = _p.Codigo = codigo;
            r.Mensagem = _p.Mensagem = mensagem;
            r.ArquivosVerificados = _p.ArquivosVerificados;
            _p.Pausado = false;
            Mudar(fase);
            return r;
        }

        /// <summary>
        /// The only exception ComTentativas retries; it keeps the cause's message and the cause as
        /// InnerException.
        /// </summary>
        private sealed class FalhaRede : Exception
        {
            public FalhaRede(Exception causa) : base(causa.Message, causa)
            {
            }
        }
    }
}
