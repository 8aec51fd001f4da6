using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Quanera.Shared;
using ContaSalva = Quanera.Launcher.Nucleo.ContaSalva;
using Debug = UnityEngine.Debug;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// O jogo: instala, atualiza e verifica pelo AtualizadorCliente (o manifesto do canal da conta, na pasta e sob o
    /// limite das preferências), pausa pelo PortaoPausa, joga pelo LancadorJogo, troca a pasta e desinstala pela
    /// GestaoInstalacao. O andamento chega ao Modelo na thread da tela.
    /// </summary>
    public partial class FonteServidor
    {
        /// <summary>De onde vêm o manifesto e os arquivos do jogo; o Bootstrap a aponta para --servidor.</summary>
        public IFonteArquivos Arquivos = new FonteArquivosHttp();
        public readonly LancadorJogo Lancador = new LancadorJogo();
        private readonly LimitadorDebito _limitador = new LimitadorDebito();
        private PortaoPausa _portao;
        private CancellationTokenSource _cancelar;
        /// <summary>A atualização em curso (também pausada); null quando nenhuma.</summary>
        private Task _atualizacao;
        private EstadoJogo _antesDaPausa = EstadoJogo.Baixando;
        /// <summary>O canal que a pasta conferiu por último e a versão do manifesto dele (null enquanto não lida).</summary>
        private string _canal, _versaoCanal;
        /// <summary>O valor de IniciarComWindows que a entrada do Windows já segue; null enquanto não se sabe.</summary>
        private bool? _comWindows;

        private static string Canal(Modelo m) =>
            m.ContaAtiva != null && m.ContaAtiva.Pbe ? AdressesQuanera.CanalPbe : AdressesQuanera.CanalLive;

        private static string Versao(Modelo m) =>
            EstadoInstalacao.Ler(CaminhosInstalacao.RaizCompleta(m.Preferencias.PastaInstalacao)).Versao;

        private static bool Instalado(Modelo m) => Versao(m).Length > 0;

        private bool JogoDaConta(ContaSalva c) =>
            c != null && (Lancador.JogoAberto(GerenciadorContas.Chave(c.Email, false)) || Lancador.JogoAberto(GerenciadorContas.Chave(c.Email, true)));

        /// <summary>Cada conta lembrada (e a ativa) diz se tem um jogo aberto.</summary>
        private void MarcarJogos(Modelo m)
        {
            foreach (var c in m.Contas) c.JogoAberto = JogoDaConta(c);
            if (m.ContaAtiva != null) m.ContaAtiva.JogoAberto = JogoDaConta(m.ContaAtiva);
        }

        /// <summary>Sem atualização nem jogo em curso, o botão mostra o que a pasta tem: Pronto, ou Instalar (nada ou outra versão).</summary>
        private void EstadoDaPasta(Modelo m)
        {
            if (_atualizacao != null || m.EstadoJogo == EstadoJogo.Fechado || m.EstadoJogo == EstadoJogo.Jogando) return;
            string v = Versao(m);
            m.EstadoJogo = v.Length > 0 && (_versaoCanal ?? v) == v ? EstadoJogo.Pronto : EstadoJogo.Instalar;
            m.Progresso = 0;
            m.DetalheProgresso = "";
        }

        /// <summary>
        /// No fim de CarregarInicio e ao trocar de canal: o jogo aberto da conta, ou o que a pasta tem; num canal novo, com
        /// a preferência ligada, o jogo instalado se atualiza sozinho, senão a pasta se confere com o manifesto.
        /// </summary>
        private void EstadoDoJogo(Modelo m)
        {
            MarcarJogos(m);
            if (_comWindows == null) _comWindows = m.Preferencias.IniciarComWindows;
            if (m.EstadoJogo == EstadoJogo.Fechado || _atualizacao != null) return;
            bool novo = _canal != Canal(m);
            if (novo) _versaoCanal = null;
            _canal = Canal(m);
            if (m.ContaAtiva != null && m.ContaAtiva.JogoAberto) m.EstadoJogo = EstadoJogo.Jogando;
            else if (m.EstadoJogo == EstadoJogo.Jogando) m.EstadoJogo = EstadoJogo.Pronto;
            if (m.EstadoJogo == EstadoJogo.Jogando || m.EstadoJogo == EstadoJogo.Erro) return;
            if (novo && m.Preferencias.AtualizarAutomaticamente && Instalado(m)) AtualizarJogo(m, false);
            else
            {
                EstadoDaPasta(m);
                if (novo && Instalado(m)) VersaoDoCanal(m);
            }
        }

        /// <summary>A versão que o manifesto do canal pede; com outra na pasta o botão oferece a atualização.</summary>
        private async void VersaoDoCanal(Modelo m)
        {
            string canal = _canal, texto;
            try { texto = await Arquivos.LerTexto(AdressesQuanera.ManifesteJeu(canal), default); }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException) { return; }
            if (canal != _canal) return;
            try { _versaoCanal = JsonConvert.DeserializeObject<ManifesteFormat1>(texto)?.Versao; }
            catch (JsonException) { return; }
            EstadoDaPasta(m);
            m.Notificar();
        }

        /// <summary>Depois de salvar: o limite vale já para o download em curso; a entrada do Windows segue a escolha.</summary>
        private void PreferenciasDoJogo(PreferenciasLauncher p)
        {
            if (_limitador.BytesPorSegundo != p.LimiteBytesPorSegundo) _limitador.BytesPorSegundo = p.LimiteBytesPorSegundo;
            if (_comWindows == p.IniciarComWindows) return;
            _comWindows = p.IniciarComWindows;
            string executavel = null;
            try { executavel = Process.GetCurrentProcess().MainModule?.FileName; } catch (Exception) { }
            if (!GestaoInstalacao.IniciarComWindows(p.IniciarComWindows, executavel))
                Debug.LogWarning("[Launcher] iniciar com o Windows não está disponível neste sistema.");
        }

        // ---- instalar, atualizar, verificar e pausar

        public void AtualizarJogo(Modelo m, bool verificarTudo)
        {
            if (_atualizacao != null || m.EstadoJogo == EstadoJogo.Fechado || m.EstadoJogo == EstadoJogo.Jogando) return;
            var t = Atualizar(m, verificarTudo);
            if (!t.IsCompleted) _atualizacao = t;
        }

        private async Task Atualizar(Modelo m, bool verificarTudo)
        {
            var tela = SynchronizationContext.Current;
            _portao = new PortaoPausa();
            _cancelar = new CancellationTokenSource();
            _limitador.BytesPorSegundo = m.Preferencias.LimiteBytesPorSegundo;
            m.EstadoJogo = verificarTudo ? EstadoJogo.Verificando : EstadoJogo.Baixando;
            m.Progresso = 0;
            m.DetalheProgresso = "";
            ResultadoAtualizacao r;
            try
            {
                var a = new AtualizadorCliente(Arquivos, m.Preferencias.PastaInstalacao, AdressesQuanera.ManifesteJeu(Canal(m)), _limitador, _portao);
                r = await a.Executar(verificarTudo, p =>
                {
                    if (tela == null) Mostrar(m, p);
                    else tela.Post(_ => Mostrar(m, p), null);
                }, _cancelar.Token);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is NotSupportedException)
            {
                r = new ResultadoAtualizacao { Codigo = AtualizadorCliente.CodigoDisco, Mensagem = L.F("Erro no disco: {0}", e.Message) };
            }
            finally
            {
                _atualizacao = null;
            }
            if (r.Ok)
            {
                m.EstadoJogo = EstadoJogo.Pronto;
                m.Progresso = 100;
                m.DetalheProgresso = "";
                Aviso(m, r.Mensagem);
            }
            else if (r.Codigo == AtualizadorCliente.CodigoCancelado) EstadoDaPasta(m);
            else
            {
                m.EstadoJogo = EstadoJogo.Erro;
                m.DetalheProgresso = r.Mensagem;
            }
            m.Notificar();
        }

        /// <summary>Uma cópia do andamento no Modelo; o fim chega com o resultado.</summary>
        private void Mostrar(Modelo m, ProgressoAtualizacao p)
        {
            switch (p.Fase)
            {
                case FaseAtualizacao.LendoManifeste:
                case FaseAtualizacao.Verificando:
                    _antesDaPausa = EstadoJogo.Verificando;
                    m.DetalheProgresso = L.F("{0} de {1} arquivos verificados", Formato.N(p.ArquivosVerificados), Formato.N(p.ArquivosTotal));
                    break;
                case FaseAtualizacao.Baixando:
                case FaseAtualizacao.Aplicando:
                    _antesDaPausa = EstadoJogo.Baixando;
                    m.DetalheProgresso = L.F("Baixando Quanera {0} ({1} de {2} KB)", p.VersaoAlvo,
                        Formato.N(p.BytesBaixados / 1024), Formato.N(p.BytesParaBaixar / 1024));
                    if (p.BytesPorSegundo > 0) m.DetalheProgresso += " · " + L.F("{0} KB/s", Formato.N((long)p.BytesPorSegundo / 1024));
                    if (p.SegundosRestantes.HasValue)
                        m.DetalheProgresso += " · " + L.F("faltam {0}", TimeSpan.FromSeconds(Math.Ceiling(p.SegundosRestantes.Value)).ToString(@"h\:mm\:ss"));
                    if (p.TentativaRede > 0) m.DetalheProgresso += " · " + L.F("tentativa {0}", p.TentativaRede + 1);
                    break;
                default:
                    return;
            }
            m.EstadoJogo = _portao.Pausado ? EstadoJogo.Pausado : _antesDaPausa;
            m.Progresso = (float)(p.Fracao * 100);
            m.Notificar();
        }

        public void PausarJogo(Modelo m, bool pausar)
        {
            if (_atualizacao == null) return;
            if (pausar && (m.EstadoJogo == EstadoJogo.Baixando || m.EstadoJogo == EstadoJogo.Verificando))
            {
                _antesDaPausa = m.EstadoJogo;
                _portao.Pausar();
                m.EstadoJogo = EstadoJogo.Pausado;
            }
            else if (!pausar && m.EstadoJogo == EstadoJogo.Pausado)
            {
                _portao.Retomar();
                m.EstadoJogo = _antesDaPausa;
            }
        }

        // ---- jogar

        /// <summary>
        /// O ticket e o processo do jogo pelo LancadorJogo, no servidor escolhido e com a sessão do canal da conta;
        /// enquanto o processo roda, Jogando e a conta com JogoAberto.
        /// </summary>
        public async void Jogar(Modelo m, Action<string> fim)
        {
            var conta = m.ContaAtiva;
            if (conta == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            var escolhido = m.ListaServidores.Find(x => x.Id == m.ServidorId);
            if (escolhido != null && escolhido.Fora) { fim?.Invoke(CodigosApi.ServicoIndisponivel); return; }
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            ManifesteFormat1 manifeste = null;
            try
            {
                manifeste = JsonConvert.DeserializeObject<ManifesteFormat1>(await Arquivos.LerTexto(AdressesQuanera.ManifesteJeu(Canal(m)), default));
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException) { fim?.Invoke(CodigosApi.SemConexao); return; }
            catch (JsonException) { }
            if (!ValidadorManifeste.Validar(manifeste, "", AdressesQuanera.Telechargements, out var codigo, out _)) { fim?.Invoke(codigo); return; }
            if (manifeste.Versao != Versao(m))
            {
                // Outra versão na pasta (a de outro canal) não abre: o botão oferece a atualização.
                _versaoCanal = manifeste.Versao;
                EstadoDaPasta(m);
                fim?.Invoke("Atualize o jogo para jogar neste servidor.");
                return;
            }
            string executavel = CaminhosInstalacao.Resolver(CaminhosInstalacao.RaizCompleta(m.Preferencias.PastaInstalacao), manifeste.Executavel);
            var r = Lancador.Lancar(s.Dados, ServidoresJogo.PorId(m.ServidorId), m.Idioma, executavel);
            // A explicação do LancadorJogo, quando há, vai como frase (termina em ponto).
            if (!r.Ok) { fim?.Invoke(string.IsNullOrEmpty(r.Mensagem) ? r.Codigo : r.Mensagem.TrimEnd('.') + "."); return; }
            m.EstadoJogo = EstadoJogo.Jogando;
            m.DetalheProgresso = "";
            MarcarJogos(m);
            fim?.Invoke("");
            while (Lancador.JogoAberto(r.Dados.ChaveConta)) await Task.Delay(500);
            MarcarJogos(m);
            if (m.EstadoJogo == EstadoJogo.Jogando && !(m.ContaAtiva != null && m.ContaAtiva.JogoAberto)) m.EstadoJogo = EstadoJogo.Pronto;
            m.Notificar();
        }

        // ---- pasta e desinstalação

        /// <summary>fim(null): nada escolhido (fora do Windows não há diálogo); "": a pasta mudou; senão a mensagem.</summary>
        public async void EscolherPastaJogo(Modelo m, Action<string> fim)
        {
            if (_atualizacao != null || Lancador.JanelasAbertas > 0 || GestaoInstalacao.JogoEmExecucao()) { fim?.Invoke("Feche o jogo e espere a atualização antes de trocar a pasta."); return; }
            string pasta = await GestaoInstalacao.EscolherPasta(m.Preferencias.PastaInstalacao);
            if (pasta == null) { fim?.Invoke(null); return; }
            string erro = GestaoInstalacao.ValidarPasta(pasta);
            if (erro == null)
            {
                m.Preferencias.PastaInstalacao = pasta;
                EstadoDaPasta(m);
            }
            fim?.Invoke(erro ?? "");
        }

        /// <summary>Só o que o manifesto instalou sai da pasta; uma atualização em curso para antes.</summary>
        public async void DesinstalarJogo(Modelo m, Action<string> fim)
        {
            if (Lancador.JanelasAbertas > 0 || GestaoInstalacao.JogoEmExecucao()) { fim?.Invoke(CodigosApi.JogoJaAberto); return; }
            var t = _atualizacao;
            if (t != null)
            {
                _cancelar.Cancel();
                await t;
            }
            string pasta = m.Preferencias.PastaInstalacao;
            int falhas = 0;
            await Task.Run(() => GestaoInstalacao.Desinstalar(pasta, out falhas));
            EstadoDaPasta(m);
            fim?.Invoke(falhas > 0 ? AtualizadorCliente.CodigoDisco : "");
        }
    }
}
