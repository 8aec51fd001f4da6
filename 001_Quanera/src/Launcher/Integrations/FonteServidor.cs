/*
 * Connects the launcher's pages to the real back end. It loads preferences and saved accounts from
 * one data folder, builds the services that make requests, and copies their results into a Modelo.
 * The sign-in paths (Entrar, VerificarDispositivo, EntrarComSessao) end in AbrirConta: it rebuilds
 * m.Contas, clears the per-account data when the active account changes, and calls the partial
 * Entrou. Other operations first await Sessao. It reuses the in-memory session when the channel
 * and e-mail match and the session is still valid past Margem; otherwise it resumes the session
 * through GerenciadorContas. Results reach the callbacks as "" on success or as an error code.
 * Sair and AbrirConta cancel _espera, which ends a pending card-payment wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Shared;
using ContaSalva = Quanera.Launcher.Nucleo.ContaSalva;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// A fonte real: cada operação passa pelos serviços do launcher (ServicosLauncher, GerenciadorContas,
    /// ArmazenamentoPreferencias) e preenche o Modelo como FonteDemonstracao. Erros chegam a <c>fim</c>
    /// como o código da resposta (CodigosApi ou a mensagem do servidor); sucesso é "". As operações de
    /// cada página ficam em FonteServidor.&lt;Pagina&gt;.cs.
    /// </summary>
    public partial class FonteServidor : IFonteDados
    {
        /// <summary>A versão deste launcher, comparada com a do manifesto do launcher.</summary>
        public const string VersaoLauncher = "1.0.0";
        /// <summary>Um jeton que expira antes disto é renovado antes de ser usado.</summary>
        public static readonly TimeSpan Margem = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The data folder: preferences, accounts, instalacao.id and a downloaded launcher
        /// installer all live here.
        /// </summary>
        private readonly string _pasta;
        private readonly ArmazenamentoPreferencias _prefs;
        private readonly GerenciadorContas _contas;
        private readonly ServicosLauncher _servicos;
        /// <summary>
        /// Starts null and is filled on first use by IdInstalacao, which then returns the cached
        /// value.
        /// </summary>
        private string _idInstalacao;

        public ServicosLauncher Servicos => _servicos;
        public GerenciadorContas Contas => _contas;

        /// <summary>Preferências e contas ficam em <paramref name="pasta"/>; todo pedido passa pelo transporte.</summary>
        public FonteServidor(ITransporteHttp transporte, string pasta)
        {
            _pasta = pasta;
            // Created before the stores below and instalacao.id use it, so a first run with no
            // folder still works.
            Directory.CreateDirectory(pasta);
            _prefs = new ArmazenamentoPreferencias(pasta);
            _prefs.Carregar();
            // A língua salva vale desde a partida, salvo --idioma na linha de comando.
            if (!LauncherApp.TemArgumento("--idioma")) L.Definir(_prefs.Atual.Idioma);
            _contas = new GerenciadorContas(pasta);
            _contas.Carregar();
            // The active session and the language go in as delegates, not values, so whatever the
            // services read through them matches the moment of the read rather than construction
            // time; IdInstalacao is passed the same way.
            _servicos = new ServicosLauncher(new ApiQuanera(transporte), () => _contas.SessaoAtiva, () => L.Atual,
                Application.OpenURL, idInstalacao: IdInstalacao);
        }

        /// <summary>O id deste computador (instalacao.id), que o servidor usa para o código do dispositivo.</summary>
        private string IdInstalacao()
        {
            if (_idInstalacao != null) return _idInstalacao;
            var caminho = Path.Combine(_pasta, "instalacao.id");
            // The content is trimmed, so a missing file and a blank file both give an empty id.
            _idInstalacao = (EscritaSegura.LerTextoOuNulo(caminho) ?? "").Trim();
            if (_idInstalacao.Length == 0)
            {
                // A new id is 32 hex digits with no dashes, from the "N" GUID format.
                _idInstalacao = Guid.NewGuid().ToString("N");
                // If the write fails, the id still holds for this run, but the next start will not
                // find the file and will generate a different id.
                try { EscritaSegura.EscreverTexto(caminho, _idInstalacao); } catch (IOException) { }
            }
            return _idInstalacao;
        }

        // ---- contas: o que GerenciadorContas guarda, no modelo

        /// <summary>Refaz m.Contas a partir das contas lembradas (as entradas Live), mantendo os objetos já mostrados.</summary>
        private void Sincronizar(Modelo m)
        {
            // Built separately and swapped in at the end, because Achar searches m.Contas for
            // objects to reuse; clearing first would lose them.
            var lista = new List<ContaSalva>();
            foreach (var c in _contas.Contas)
            {
                if (c.Pbe) continue;
                // Reusing the existing object keeps references held elsewhere, such as
                // m.ContaAtiva, tied to the entry in the list.
                var n = Achar(m, c.Email) ?? new ContaSalva();
                n.Email = c.Email;
                // A ContaId that is not numeric gives 0.
                n.Id = long.TryParse(c.ContaId, out var id) ? id : 0;
                n.Papel = string.IsNullOrEmpty(c.Papel) ? "player" : c.Papel;
                n.AcessoPbe = c.AcessoPbe;
                var estado = _contas.Estado(c, _ => JogoDaConta(n));
                // Any state other than PedeSenha counts as having a session.
                n.TemSessao = estado != EstadoConta.PedeSenha;
                n.JogoAberto = estado == EstadoConta.JogoAberto;
                n.Conectada = Aberta(c.Email);
                var u = c.UltimoPersonagem;
                // Principal is replaced only when the saved name differs, so a Principal already
                // filled from the character list is not overwritten by the thinner saved copy,
                // which has no Id.
                if (u != null && !string.IsNullOrEmpty(u.Nome) && (n.Principal == null || n.Principal.Nome != u.Nome))
                    n.Principal = new Personagem { Nome = u.Nome, ClasseId = u.Classe, Nivel = u.Nivel };
                lista.Add(n);
            }
            m.Contas.Clear();
            m.Contas.AddRange(lista);
        }

        private static ContaSalva Achar(Modelo m, string email)
        {
            // Compares against the trimmed e-mail, ignoring case; a null candidate never matches.
            // The fallback to ContaAtiva finds an active account that is not in the list.
            bool Igual(ContaSalva x) => x != null && string.Equals(x.Email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            return m.Contas.Find(Igual) ?? (Igual(m.ContaAtiva) ? m.ContaAtiva : null);
        }

        /// <summary>Há uma sessão em memória (Live ou PBE) para o e-mail.</summary>
        private bool Aberta(string email)
        {
            foreach (var s in _contas.SessoesAbertas)
                if (string.Equals(s.Email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A sessão aberta vira a conta ativa do modelo; o resto da conta chega pelas páginas.</summary>
        private void AbrirConta(Modelo m, SessaoAberta s)
        {
            // Runs first so that Achar below can reuse the object already in m.Contas.
            Sincronizar(m);
            var conta = Achar(m, s.Email) ?? new ContaSalva { Email = s.Email };
            // Keeps the previous Id when the session's ContaId is not numeric.
            conta.Id = long.TryParse(s.ContaId, out var id) ? id : conta.Id;
            conta.Papel = string.IsNullOrEmpty(s.Papel) ? "player" : s.Papel;
            conta.AcessoPbe = s.AcessoPbe;
            conta.Pbe = s.Pbe;
            conta.Conectada = true;
            // Only when the account changes: the pending payment wait is cancelled and the
            // previous account's characters, wallet, points, history and requests are cleared, so
            // they are not shown under the new account.
            if (m.ContaAtiva != conta)
            {
                _espera?.Cancel();
                m.Personagens = new List<Personagem>();
                // Seeds the recipient from the saved main character, or 0 when there is none.
                m.PersonagemId = conta.Principal != null ? conta.Principal.Id : 0;
                m.CarteiraCents = 0;
                m.PontosQuanera = 0;
                m.Historico = new List<Transacao>();
                m.Pedidos = new List<Pedido>();
            }
            m.ContaAtiva = conta;
            // As a partial method, Entrou does nothing unless another part of the class gives it a
            // body.
            Entrou(m);
        }

        /// <summary>Depois de cada entrada: as outras partes trazem o que a conta tem (personagens, carteira…).</summary>
        partial void Entrou(Modelo m);

        /// <summary>
        /// A sessão da conta ativa no canal dela (Live ou PBE), renovada pelo refresh quando o jeton curto
        /// morreu; a falha traz o código (sem_sessao, refresh_invalid…).
        /// </summary>
        private async Task<Resultado<SessaoAberta>> Sessao(Modelo m)
        {
            var conta = m.ContaAtiva;
            // With no active account, the result is SemSessao with status 401, and no request is
            // made.
            if (conta == null) return Resultado<SessaoAberta>.Falha(CodigosApi.SemSessao, 401);
            var s = _contas.SessaoAtiva;
            // Reuse needs all three checks: the same channel, the same e-mail, and validity
            // lasting beyond Margem. A token expiring within two minutes therefore goes to
            // Retomar.
            if (s != null && s.Pbe == conta.Pbe && string.Equals(s.Email, conta.Email.Trim(), StringComparison.OrdinalIgnoreCase)
                && s.Valida(DateTimeOffset.UtcNow, Margem))
                return Resultado<SessaoAberta>.Sucesso(s);
            var r = await _contas.Retomar(conta.Email, conta.Pbe, _servicos.Auth, default, Margem);
            // On failure, Conectada is updated from whether any in-memory session remains for the
            // e-mail.
            if (!r.Ok) conta.Conectada = Aberta(conta.Email);
            return r;
        }

        private static void Ignorar(Task t)
        {
            // The continuation runs only on faults; reading Exception marks it as observed, so the
            // ignored task does not raise an unobserved-task exception.
            t.ContinueWith(x => { var e = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        // ---- launcher e entrada

        public async void VerificarLauncher(Modelo m, Action<bool> fim)
        {
            m.Preferencias = _prefs.Atual;
            m.Idioma = L.Atual;
            Sincronizar(m);
            var r = await _servicos.Api.Get<ManifesteFormat1>(AdressesQuanera.ManifesteLauncher(_prefs.Atual.Canal), null,
                Reessai.Completo, default);
            // These start as the response's code and message; when r.Ok is false, Validar is
            // skipped by short-circuit and they are logged as they are. Otherwise Validar's out
            // values replace them.
            string codigo = r.Codigo, detalhe = r.Mensagem;
            if (!r.Ok || !ValidadorManifeste.Validar(r.Dados, "launcher", AdressesQuanera.Telechargements, out codigo, out detalhe))
            {
                Debug.LogWarning("[Launcher] verificação do launcher: " + codigo + " " + detalhe);
                fim?.Invoke(false);
                return;
            }
            var v = r.Dados;
            // True when the manifest's version is higher than VersaoLauncher, for example 1.1.0
            // against 1.0.0.
            bool nova = ComparadorVersao.Comparar(v.Versao, VersaoLauncher) > 0;
            // A successful update quits the application and never calls fim; a failed one falls
            // through to the minimum-version check.
            if (nova && await AtualizarLauncher(m, v)) return;
            // Example: running 1.0.0 with VersaoMinima 1.1.0 compares below 0 and stops here. The
            // splash keeps the message and fim is never called, so startup does not continue.
            if (!string.IsNullOrEmpty(v.VersaoMinima) && ComparadorVersao.Comparar(VersaoLauncher, v.VersaoMinima) < 0)
            {
                // Abaixo da mínima o launcher não segue: o splash fica com o aviso.
                m.SplashTexto = L.F("Esta versão do launcher não é mais aceita. Instale a versão {0}.", v.Versao);
                m.SplashProgresso = 100;
                m.Notificar();
                return;
            }
            // Newer but not mandatory, or the update failed: a toast announces it and startup goes
            // on.
            if (nova) Aviso(m, L.F("A versão {0} do launcher está disponível.", v.Versao));
            fim?.Invoke(true);
        }

        /// <summary>O instalador da versão nova, na pasta de dados e conferido (tamanho e SHA-256), abre e o launcher fecha; senão false.</summary>
        private async Task<bool> AtualizarLauncher(Modelo m, ManifesteFormat1 v)
        {
            var i = v.Instalador;
            // Without a URL or a file name there is nothing to download, so the caller goes on
            // with the current version.
            if (i == null || string.IsNullOrEmpty(i.Url) || string.IsNullOrEmpty(i.Nome)) return false;
            m.SplashTexto = L.F("Baixando launcher {0}…", v.Versao);
            m.SplashProgresso = 50;
            m.Notificar();
            // GetFileName drops any directory part of the manifest's name, so the file always
            // lands directly in the data folder.
            string caminho = Path.Combine(_pasta, Path.GetFileName(i.Nome));
            try
            {
                // The whole installer is held in memory, so it can be checked before anything is
                // written.
                var b = new MemoryStream();
                using (var d = await Arquivos.Abrir(i.Url, 0, default)) await d.Conteudo.CopyToAsync(b);
                // BitConverter gives "AB-CD-…"; removing the dashes gives the plain hex that is
                // compared, ignoring case, with the manifest's SHA-256. A size or hash mismatch is
                // thrown as IOException, so the catch below turns it into false.
                using (var sha = SHA256.Create())
                    if (b.Length != i.Tamanho || !string.Equals(BitConverter.ToString(sha.ComputeHash(b.ToArray())).Replace("-", ""), i.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("instalador diferente do manifesto");
                // The file is written only after both checks pass.
                File.WriteAllBytes(caminho, b.ToArray());
                m.SplashTexto = "Reiniciando o launcher…";
                m.SplashProgresso = 100;
                m.Notificar();
                AtualizadorCliente.MarcarExecutavel(caminho);
                // The returned Process handle is disposed at once, and the null check covers
                // Process.Start returning no process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = false })?.Dispose();
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException
                || e is UnauthorizedAccessException || e is System.ComponentModel.Win32Exception)
            {
                Debug.LogWarning("[Launcher] atualização do launcher: " + e.Message);
                return false;
            }
            // Reached only after the installer has started.
            Application.Quit();
            return true;
        }

        private static void Aviso(Modelo m, string texto)
        {
            m.Toast = texto;
            // Unscaled time, so the six seconds count even if the game's time scale is changed.
            m.ToastAte = Time.unscaledTime + 6;
        }

        public async void Entrar(Modelo m, string email, string senha, bool lembrar, Action<string> fim, Action<int> pedirCodigo = null)
        {
            // The e-mail is rejected when blank or whitespace only; the password only when empty.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(senha)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            var r = await _servicos.Auth.Entrar(email, senha);
            // Etapa 1 num computador desconhecido: o código foi por e-mail e ninguém entrou ainda.
            if (r.Ok && r.Dados != null && r.Dados.CodigoEnviado == true && string.IsNullOrEmpty(r.Dados.Token))
            {
                // Without a code prompt, the caller gets DispositivoNaoVerificado instead.
                if (pedirCodigo == null) fim?.Invoke(CodigosApi.DispositivoNaoVerificado);
                else pedirCodigo(r.Dados.ReenvioEm);
                return;
            }
            // Every other answer, including failures, goes to Abrir, which reports the code.
            Abrir(m, email, r, lembrar, fim);
        }

        private void Abrir(Modelo m, string email, Resultado<RespostaLogin> r, bool lembrar, Action<string> fim)
        {
            if (!r.Ok) { fim?.Invoke(r.Codigo); return; }
            // A success without a token cannot open a session, so it is reported as
            // RespostaInvalida.
            if (r.Dados == null || string.IsNullOrEmpty(r.Dados.Token)) { fim?.Invoke(CodigosApi.RespostaInvalida); return; }
            // false selects the Live channel; the remember choice and the LembrarEmail preference
            // decide what the store keeps.
            var s = _contas.AbrirSessao(email, r.Dados, false, lembrar, _prefs.Atual.LembrarEmail);
            AbrirConta(m, s);
            fim?.Invoke("");
        }

        public async void ReenviarCodigoDispositivo(Modelo m, string email, string senha, bool lembrar, Action<string, int> fim)
        {
            var r = await _servicos.Auth.ReenviarCodigo(email, senha);
            // When the answer carries no data, the second value is 0.
            fim?.Invoke(r.Ok ? "" : r.Codigo, r.Dados != null ? r.Dados.ReenvioEm : 0);
        }

        public async void VerificarDispositivo(Modelo m, string email, string senha, string codigo, bool lembrar, Action<string> fim)
        {
            var r = await _servicos.Auth.VerificarDispositivo(email, senha, codigo, lembrar);
            Abrir(m, email, r, lembrar, fim);
        }

        /// <summary>"Continuar como…": a sessão em memória ou o refresh guardado, sem senha.</summary>
        public async void EntrarComSessao(Modelo m, ContaSalva conta, Action<string> fim)
        {
            if (conta == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            // Tries the channel the saved entry belongs to, with no password.
            var r = await _contas.Retomar(conta.Email, conta.Pbe, _servicos.Auth, default, Margem);
            if (!r.Ok)
            {
                // On failure the list is rebuilt, so the entry shows the session state that
                // remains.
                Sincronizar(m);
                // An empty failure code is reported as SemSessao.
                fim?.Invoke(string.IsNullOrEmpty(r.Codigo) ? CodigosApi.SemSessao : r.Codigo);
                return;
            }
            AbrirConta(m, r.Dados);
            fim?.Invoke("");
        }

        /// <summary>O PBE abre com a sessão PBE da conta: a guardada, ou uma nova trocada pelo jeton Live.</summary>
        public async void EntrarPbe(Modelo m, Action<string> fim)
        {
            var conta = m.ContaAtiva;
            if (conta == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            // A stored PBE session is tried first.
            var pbe = await _contas.Retomar(conta.Email, true, _servicos.Auth, default, Margem);
            if (!pbe.Ok)
            {
                // Otherwise a Live session is required, and its token is exchanged for a PBE one.
                var live = await _contas.Retomar(conta.Email, false, _servicos.Auth, default, Margem);
                if (!live.Ok) { fim?.Invoke(live.Codigo); return; }
                var r = await _servicos.Auth.EntrarPbe(live.Dados.Token);
                if (!r.Ok) { fim?.Invoke(r.Codigo); return; }
                if (r.Dados == null || string.IsNullOrEmpty(r.Dados.Token)) { fim?.Invoke(CodigosApi.RespostaInvalida); return; }
                // The PBE session is opened with both remember flags false.
                _contas.AbrirSessao(conta.Email, r.Dados, true, false, false);
            }
            // Setting Pbe makes later Sessao calls look for the PBE session, since Sessao compares
            // s.Pbe with conta.Pbe. The model's account data is not reset here.
            conta.Pbe = true;
            conta.Conectada = true;
            fim?.Invoke("");
        }

        public async void CriarConta(Modelo m, string email, string senha, Action<string> fim)
        {
            var r = await _servicos.Auth.CriarConta(email, senha);
            fim?.Invoke(r.Ok ? "" : r.Codigo);
        }

        public async void EsqueciEnviar(Modelo m, string email, Action<string> fim)
        {
            var r = await _servicos.Auth.EsqueciEnviar(email);
            fim?.Invoke(r.Ok ? "" : r.Codigo);
        }

        public async void EsqueciVerificar(Modelo m, string email, string codigo, Action<string> fim)
        {
            var r = await _servicos.Auth.EsqueciVerificar(email, codigo);
            fim?.Invoke(r.Ok ? "" : r.Codigo);
        }

        /// <summary>A senha nova encerra no servidor as sessões da conta; aqui elas se fecham também.</summary>
        public async void EsqueciTrocar(Modelo m, string email, string codigo, string senha, Action<string> fim)
        {
            var r = await _servicos.Auth.EsqueciTrocar(email, codigo, senha);
            if (!r.Ok) { fim?.Invoke(r.Codigo); return; }
            // Both channels are closed locally; unlike Sair, no auth service is passed.
            _contas.Sair(email, false);
            _contas.Sair(email, true);
            var conta = Achar(m, email);
            // Only the active account loses its place; another saved account with this e-mail
            // stays selected if it was.
            if (conta != null && conta == m.ContaAtiva) m.ContaAtiva = null;
            Sincronizar(m);
            fim?.Invoke("");
        }

        /// <summary>Sai da conta nos dois canais e revoga os refresh conhecidos.</summary>
        public void Sair(Modelo m, ContaSalva conta)
        {
            if (conta == null) return;
            // Cancelling makes the store's AguardarCompra end as Cancelado, and Aguardar then
            // returns without calling fim.
            _espera?.Cancel();
            // Revocation runs in the background; the local state below changes without waiting for
            // it.
            Ignorar(_contas.Sair(conta.Email, true, _servicos.Auth));
            Ignorar(_contas.Sair(conta.Email, false, _servicos.Auth));
            conta.TemSessao = conta.Conectada = conta.JogoAberto = false;
            conta.Pbe = false;
            if (m.ContaAtiva == conta) m.ContaAtiva = null;
            Sincronizar(m);
        }

        /// <summary>Esquece a conta neste computador; os refresh dela são revogados.</summary>
        public void RemoverConta(Modelo m, ContaSalva conta)
        {
            if (conta == null) return;
            Ignorar(_contas.Remover(conta.Email, true, _servicos.Auth));
            Ignorar(_contas.Remover(conta.Email, false, _servicos.Auth));
            conta.TemSessao = conta.Conectada = conta.JogoAberto = false;
            if (m.ContaAtiva == conta) m.ContaAtiva = null;
            Sincronizar(m);
            // The object is removed from the list explicitly in case Sincronizar still found it
            // among the stored accounts.
            m.Contas.Remove(conta);
        }

        // ---- página inicial

        /// <summary>Novidades (vitrine e cartões), notas de versão e servidores, pedidos juntos.</summary>
        public async void CarregarInicio(Modelo m, Action pronto)
        {
            // All three requests start before the first await, so they run concurrently.
            var tn = _servicos.Site.Novidades();
            var tv = _servicos.Site.Notas(_prefs.Atual.Canal);
            var ts = _servicos.Site.Servidores();
            var n = await tn;
            var v = await tv;
            var s = await ts;
            // A failed request leaves that part of the model as it was.
            if (n.Ok) Novidades(m, n.Dados.Novidades);
            if (v.Ok) m.Notas = v.Dados.Versoes.ConvertAll(Nota);
            if (s.Ok)
            {
                // Defaults: the name falls back to the id, and an empty state counts as "fechado".
                // PBE is recognised by id, ignoring case.
                m.ListaServidores = s.Dados.Servidores.ConvertAll(x => new Servidor
                {
                    Id = x.Id ?? "", Nome = x.Nome ?? x.Id ?? "", Estado = string.IsNullOrEmpty(x.Estado) ? "fechado" : x.Estado,
                    VoltaEm = x.VoltaEm ?? "", Mensagem = x.Mensagem ?? "", SoStaff = x.SoEquipe,
                    Pbe = string.Equals(x.Id, ServidoresJogo.Pbe.Id, StringComparison.OrdinalIgnoreCase),
                });
                if (s.Dados.JogoAberto.HasValue) m.JogoAberto = s.Dados.JogoAberto.Value;
                if (s.Dados.ComprasAbertas.HasValue) m.ComprasAbertas = s.Dados.ComprasAbertas.Value;
            }
            // Only the first failure, in the order news, notes, servers, becomes the error
            // message.
            var falha = !n.Ok ? n.Codigo : !v.Ok ? v.Codigo : !s.Ok ? s.Codigo : "";
            if (falha != "") m.Erro = Controlador.Mensagem(falha);
            // The saved server is used only when none has been chosen yet.
            if (string.IsNullOrEmpty(m.ServidorId)) m.ServidorId = m.Preferencias.Servidor;
            // A closed game forces Fechado; reopening moves Fechado to Instalar; any other state
            // is kept.
            if (!m.JogoAberto) m.EstadoJogo = EstadoJogo.Fechado;
            else if (m.EstadoJogo == EstadoJogo.Fechado) m.EstadoJogo = EstadoJogo.Instalar;
            EstadoDoJogo(m);
            pronto?.Invoke();
        }

        /// <summary>As três primeiras novidades vão para a vitrine, as seguintes para os cartões; cada uma no idioma da tela.</summary>
        private static void Novidades(Modelo m, List<Novidade> lista)
        {
            m.Destaques = new List<Destaque>();
            m.Cartoes = new List<Cartao>();
            foreach (var n in lista)
            {
                string titulo = n.Titulo ?? "", resumo = n.Resumo ?? "";
                // The current language code is tried first, then its API form; a translation with
                // an empty title or summary keeps the original text.
                if (n.Traducoes != null && (n.Traducoes.TryGetValue(L.Atual, out var t) || n.Traducoes.TryGetValue(Idiomas.ParaApi(L.Atual), out t)) && t != null)
                {
                    if (!string.IsNullOrEmpty(t.Titulo)) titulo = t.Titulo;
                    if (!string.IsNullOrEmpty(t.Resumo)) resumo = t.Resumo;
                }
                // Example: five news items give three highlights and two cards, in the server's
                // order.
                if (m.Destaques.Count < 3)
                    m.Destaques.Add(new Destaque
                    {
                        Etiqueta = "Novidade", Titulo = titulo, Texto = resumo, Acao = n.Topico > 0 ? "Ler mais" : "",
                        Arte = n.Id ?? "", Topico = n.Topico,
                    });
                else m.Cartoes.Add(new Cartao { Etiqueta = "Novidade", Titulo = titulo, Texto = resumo, Arte = n.Id ?? "", Topico = n.Topico });
            }
            // Resets the carousel when the list shrank; for example, index 2 with one highlight
            // becomes 0.
            if (m.DestaqueAtual >= m.Destaques.Count) m.DestaqueAtual = 0;
        }

        /// <summary>Uma linha "tipo: texto" (novo, ajuste, correcao) vira esse par; as outras ficam sem tipo.</summary>
        private static NotaVersao Nota(NotasDeVersao v)
        {
            var nota = new NotaVersao { Versao = v.Versao ?? "", Data = v.Data ?? "" };
            string texto = null;
            // The text comes from the current language, else the default one. When the current
            // language is present but empty, the next line takes the first non-empty text.
            if (v.Notas != null && !v.Notas.TryGetValue(L.Atual, out texto)) v.Notas.TryGetValue(L.Padrao, out texto);
            if (string.IsNullOrEmpty(texto) && v.Notas != null) foreach (var x in v.Notas.Values) if (!string.IsNullOrEmpty(x)) { texto = x; break; }
            foreach (var bruta in (texto ?? "").Split('\n'))
            {
                var linha = bruta.Trim();
                if (linha.Length == 0) continue;
                int dois = linha.IndexOf(':');
                // Only a colon after the first character marks a type; a line starting with ":"
                // has none.
                var tipo = dois > 0 ? linha.Substring(0, dois).Trim().ToLowerInvariant() : "";
                // Example: "Correcao: crash" gives ("correcao", "crash"); "Aviso: x" keeps the
                // whole line with no type.
                if (tipo == "novo" || tipo == "ajuste" || tipo == "correcao") nota.Linhas.Add((tipo, linha.Substring(dois + 1).Trim()));
                else nota.Linhas.Add(("", linha));
            }
            return nota;
        }

        // ---- preferências, telemetria e links

        public void SalvarPreferencias(Modelo m)
        {
            // Copies the edited values into _prefs.Atual through a JSON round trip, so the stored
            // object stays the same instance; the model then points at it.
            if (m.Preferencias != _prefs.Atual && m.Preferencias != null)
                Newtonsoft.Json.JsonConvert.PopulateObject(Newtonsoft.Json.JsonConvert.SerializeObject(m.Preferencias, ApiQuanera.Configuracao),
                    _prefs.Atual, ApiQuanera.Configuracao);
            m.Preferencias = _prefs.Atual;
            // A failed save is only logged; the values still apply for this run.
            if (!_prefs.Salvar()) Debug.LogWarning("[Launcher] preferências não salvas.");
            PreferenciasDoJogo(_prefs.Atual);
            // A troca de servidor que muda o canal confere a pasta com o canal novo.
            if (_canal != null && _canal != Canal(m)) EstadoDoJogo(m);
        }

        public void Marcar(string evento, string ecran = null, string rede = null) { _servicos.Marcar(evento, ecran, rede); }

        public void AbrirLink(string url) { _servicos.AbrirNavegador(url); }
    }
}
