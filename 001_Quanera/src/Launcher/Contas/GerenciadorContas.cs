/*
 * Keeps the launcher's remembered accounts in contas.json and its open sessions in memory, both
 * keyed by Chave, which is the channel prefix plus the trimmed, lower-cased email. AbrirSessao
 * records a fresh login and, when asked, stores one protected credential on the matching
 * ContaSalva. The synchronous Retomar reopens an entry from memory and then from the stored access
 * token. The async Retomar falls back to a refresh through ServicoAuth, and concurrent callers for
 * the same key share one pending task. A per-key version counter, bumped by AbrirSessao, Sair and
 * Remover, lets an in-flight refresh notice that the entry changed and discard its result, while
 * most mutations re-sort the list by last use, write the file and raise Mudou.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Newtonsoft.Json;

namespace Quanera.Launcher.Contas
{
    /// <summary>
    /// Contas lembradas e sessões em memória. Sem senha no disco; o jeton protegido pelo Windows
    /// e os dois PBE ficam numa chave própria.
    /// </summary>
    public sealed class GerenciadorContas
    {
        public const string NomeArquivo = "contas.json";
        /// <summary>
        /// Upper bound on stored accounts; when adding one makes the count 21, NovaConta drops the
        /// least recently used entry.
        /// </summary>
        public const int MaxContas = 20;

        private readonly string _caminho;
        /// <summary>
        /// Wraps secrets before they reach the file; when it reports Disponivel false, AbrirSessao
        /// never marks a session Lembrar.
        /// </summary>
        private readonly IProtecaoSegredo _protecao;
        /// <summary>
        /// Injectable clock; expiry checks and UltimoUsoUnix stamps read it, so tests can pin time.
        /// </summary>
        private readonly Func<DateTimeOffset> _agora;
        /// <summary>
        /// Kept most-recent-first through Ordenar; Carregar and NovaConta keep at most one entry
        /// per Chave.
        /// </summary>
        private readonly List<ContaSalva> _contas = new List<ContaSalva>();
        /// <summary>
        /// Live sessions by Chave; nothing in this dictionary is written to disk.
        /// </summary>
        private readonly Dictionary<string, SessaoAberta> _sessoes = new Dictionary<string, SessaoAberta>();
        /// <summary>
        /// Pending refresh tasks by Chave, so concurrent async Retomar calls share one request;
        /// Renovar removes its own entry when it finishes.
        /// </summary>
        private readonly Dictionary<string, Task<Resultado<SessaoAberta>>> _renovacoes = new Dictionary<string, Task<Resultado<SessaoAberta>>>();
        /// <summary>
        /// Per-key generation counter; Renovar compares it before and after awaiting to detect a
        /// logout, removal or new login made in between.
        /// </summary>
        private readonly Dictionary<string, int> _versoes = new Dictionary<string, int>();
        /// <summary>
        /// Key of the session returned by SessaoAtiva; it is null after that session is closed.
        /// </summary>
        private string _chaveAtiva;

        /// <summary>
        /// Raised with no arguments after a state change; subscribers re-read Contas,
        /// SessoesAbertas or Estado.
        /// </summary>
        public event Action Mudou;

        /// <summary>
        /// The file sits directly in pasta; without the optional arguments it uses ProtecaoDpapi
        /// and the UTC clock.
        /// </summary>
        public GerenciadorContas(string pasta, IProtecaoSegredo protecao = null, Func<DateTimeOffset> agora = null)
        {
            _caminho = Path.Combine(pasta, NomeArquivo);
            _protecao = protecao ?? new ProtecaoDpapi();
            _agora = agora ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>Chave da sessão/entrada: email + canal.</summary>
        public static string Chave(string email, bool pbe) =>
            (pbe ? "pbe:" : "live:") + (email ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// Same check AbrirSessao applies before setting Lembrar, so the UI can hide the option
        /// when secrets cannot be stored.
        /// </summary>
        public bool PodeLembrar => _protecao.Disponivel;

        /// <summary>Contas na ordem de uso, a mais recente primeiro.</summary>
        public IReadOnlyList<ContaSalva> Contas => _contas;
        /// <summary>
        /// A live view of the dictionary values, so it reflects sessions opened or closed later.
        /// </summary>
        public IReadOnlyCollection<SessaoAberta> SessoesAbertas => _sessoes.Values;
        /// <summary>
        /// Null both when no key is active and when the active key's session has been removed.
        /// </summary>
        public SessaoAberta SessaoAtiva => _chaveAtiva != null && _sessoes.TryGetValue(_chaveAtiva, out var s) ? s : null;

        /// <summary>
        /// Replaces the in-memory list from disk; a missing, unreadable or malformed file leaves
        /// the list empty instead of throwing.
        /// </summary>
        public void Carregar()
        {
            _contas.Clear();
            var texto = EscritaSegura.LerTextoOuNulo(_caminho);
            if (texto == null) return;
            Arquivo arquivo;
            // A corrupted file is swallowed here, so the launcher starts with no remembered
            // accounts.
            try { arquivo = ApiQuanera.Desserializar<Arquivo>(texto); }
            catch (JsonException) { return; }
            if (arquivo == null || arquivo.Contas == null) return;

            var vistas = new HashSet<string>();
            foreach (var conta in arquivo.Contas)
            {
                // An entry without an email is skipped, since its key would be only the channel
                // prefix.
                if (conta == null || string.IsNullOrWhiteSpace(conta.Email)) continue;
                // The first occurrence in file order wins; a later entry with the same channel and
                // email is discarded.
                if (!vistas.Add(conta.Chave)) continue; // sem duplicata por e-mail
                // Entries read from disk get an empty UltimoPersonagem when the field is missing.
                if (conta.UltimoPersonagem == null) conta.UltimoPersonagem = new UltimoPersonagem();
                _contas.Add(conta);
            }
            // File order is not relied on; sorting restores most-recent-first.
            Ordenar();
        }

        /// <summary>
        /// Writes a copy of the list through EscritaSegura; I/O and permission errors return false,
        /// and callers that ignore the result keep running with unsaved state.
        /// </summary>
        public bool Salvar()
        {
            try
            {
                var arquivo = new Arquivo { Contas = new List<ContaSalva>(_contas) };
                EscritaSegura.EscreverTexto(_caminho,
                    JsonConvert.SerializeObject(arquivo, Formatting.Indented, ApiQuanera.Configuracao));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Guarda a sessão da entrada. Com <paramref name="guardarEmail"/> ou <paramref name="lembrar"/>
        /// atualiza a conta salva.
        /// </summary>
        public SessaoAberta AbrirSessao(string email, RespostaLogin login, bool pbe, bool lembrar,
                                        bool guardarEmail = true)
        {
            // A login without a token cannot form a session, so this throws rather than storing an
            // empty one.
            if (login == null || string.IsNullOrEmpty(login.Token))
                throw new ArgumentException("login sans jeton", nameof(login));
            // The payload supplies the account id and expiry; when it is null the id comes from
            // login or stays empty, and expiry falls back to 24 hours from now.
            var carga = JetonQuanera.Ler(login.Token);
            var sessao = new SessaoAberta
            {
                Email = (email ?? "").Trim().ToLowerInvariant(),
                ContaId = login.AccountId ?? (carga != null ? carga.AccountId : ""),
                Papel = string.IsNullOrEmpty(login.Role) ? "player" : login.Role,
                AcessoPbe = login.AcessoPbe,
                Token = login.Token,
                Pbe = pbe,
                ExpiraEm = carga?.Expira ?? _agora() + TimeSpan.FromHours(24),
                Lembrar = lembrar && _protecao.Disponivel,
                RefreshToken = string.IsNullOrEmpty(login.RefreshToken) ? null : login.RefreshToken,
            };
            // Opening replaces any earlier session for the same key and makes it the active one.
            _sessoes[sessao.Chave] = sessao;
            _chaveAtiva = sessao.Chave;
            // Bumping the version makes a refresh already running for this key discard whatever it
            // receives.
            MudarVersao(sessao.Chave);
            // With both flags false the session is memory-only and the saved list and file are
            // untouched.
            if (guardarEmail || lembrar)
            {
                // Encontrar normalises through Chave, so this matches the key used for the session
                // even when the email differs in case or spaces.
                var conta = Encontrar(sessao.Email, pbe) ?? NovaConta(sessao.Email, pbe);
                conta.ContaId = sessao.ContaId;
                conta.Papel = sessao.Papel;
                conta.AcessoPbe = sessao.AcessoPbe;
                conta.UltimoUsoUnix = _agora().ToUnixTimeSeconds();
                // Replaces any previously stored secret; when Lembrar is false this only clears
                // it.
                GuardarCredencial(conta, sessao, login.RefreshExpiraUnix);
                Ordenar();
                Salvar();
            }
            Notificar();
            return sessao;
        }

        /// <summary>
        /// Reabre uma conta: sessão em memória, depois o jeton guardado. Não bate na rede;
        /// a renovação por refresh fica com a outra sobrecarga.
        /// </summary>
        public SessaoAberta Retomar(string email, bool pbe, TimeSpan? margem = null)
        {
            var chave = Chave(email, pbe);
            var agora = _agora();
            if (_sessoes.TryGetValue(chave, out var sessao))
            {
                var refreshVivo = !string.IsNullOrEmpty(sessao.RefreshToken);
                // The session is used if it passes the caller's margin, or if it has no refresh
                // token and is simply not yet expired, because such a session cannot be renewed
                // anyway.
                if (sessao.Valida(agora, margem) || (!refreshVivo && sessao.Valida(agora, null)))
                {
                    _chaveAtiva = chave;
                    TocarConta(email, pbe);
                    Notificar();
                    return sessao;
                }
                // O access curto morreu mas a sessão continua: deixa renovar, não some a conta.
                if (refreshVivo)
                    return null;
                // An expired session without a refresh token is dropped before the stored token is
                // tried.
                FecharSessao(chave);
            }

            var conta = Encontrar(email, pbe);
            // Only a stored access token can be resumed here; an account holding just a refresh
            // secret returns null and is left to the async overload.
            if (conta == null || string.IsNullOrEmpty(conta.JetonProtegido))
                return null;
            var jeton = _protecao.Desproteger(conta.JetonProtegido);
            var carga = JetonQuanera.Ler(jeton);
            var canal = pbe ? "pbe" : "live";
            // A null result from Desproteger, an unreadable payload, under a minute left, or a
            // token for the other channel all wipe the stored credentials.
            if (jeton == null || carga == null || carga.Expira <= agora + TimeSpan.FromMinutes(1) || carga.Env != canal)
            {
                EsquecerJeton(conta);
                return null;
            }
            // A session rebuilt from disk carries no refresh token and is marked Lembrar because
            // its credential came from storage.
            sessao = new SessaoAberta
            {
                Email = conta.Email,
                ContaId = string.IsNullOrEmpty(conta.ContaId) ? carga.AccountId : conta.ContaId,
                Papel = conta.Papel,
                AcessoPbe = conta.AcessoPbe,
                Token = jeton,
                Pbe = pbe,
                ExpiraEm = carga.Expira,
                Lembrar = true,
            };
            _sessoes[chave] = sessao;
            _chaveAtiva = chave;
            TocarConta(email, pbe);
            Notificar();
            return sessao;
        }

        /// <summary>
        /// Reabre a conta aberta, renovando o jeton quando o curto já morreu. Uma renovação por
        /// entrada: quem pedir junto recebe a mesma tarefa. Se a entrada já tiver uma sessão viva,
        /// não há rede nenhuma.
        /// </summary>
        public Task<Resultado<SessaoAberta>> Retomar(string email, bool pbe, ServicoAuth auth,
            CancellationToken ct = default, TimeSpan? margem = null)
        {
            var chave = Chave(email, pbe);
            // A refresh already running for this key is returned as-is, so this call's margin and
            // cancellation token are not applied.
            if (_renovacoes.TryGetValue(chave, out var feita))
                return feita;
            // Memory and the stored access token are tried first; a hit needs no network.
            var sessao = Retomar(email, pbe, margem);
            if (sessao != null)
                return Task.FromResult(Resultado<SessaoAberta>.Sucesso(sessao));
            // This check comes before the auth check, so a null auth throws only when there is
            // actually something to renew.
            if (!RefreshDisponivel(chave, Encontrar(email, pbe), out var refresh))
                return Task.FromResult(Resultado<SessaoAberta>.Falha("sem_sessao", 401));
            if (auth == null)
                throw new ArgumentNullException(nameof(auth));
            var tarefa = Renovar(chave, email, pbe, refresh, auth, ct);
            // A task that completed synchronously has already run its finally block, so storing it
            // would leave an entry that is never removed.
            if (!tarefa.IsCompleted)
                _renovacoes[chave] = tarefa;
            return tarefa;
        }

        private async Task<Resultado<SessaoAberta>> Renovar(string chave, string email, bool pbe,
            string refresh, ServicoAuth auth, CancellationToken ct)
        {
            // Captured before the await; Sair, Remover or AbrirSessao for this key during the
            // request change it.
            var versao = Versao(chave);
            try
            {
                var resultado = await auth.Renovar(refresh, pbe, ct);
                // When the entry changed while waiting, the result is dropped, and any new refresh
                // token is revoked on the server in the background.
                if (Versao(chave) != versao)
                {
                    if (resultado.Ok && resultado.Dados != null && !string.IsNullOrEmpty(resultado.Dados.RefreshToken))
                        IgnorarTarefa(auth.EncerrarSessao(resultado.Dados.RefreshToken, pbe));
                    return Resultado<SessaoAberta>.Falha("sem_sessao", 401);
                }
                // The account is looked up after the await because the list may have changed
                // during the request.
                var conta = Encontrar(email, pbe);
                if (!resultado.Ok)
                {
                    // Refresh recusado: fecha a sessão e esquece o jeton; outros erros seguem como vieram.
                    if (resultado.SessaoExpirada || resultado.StatusHttp == 400)
                    {
                        FecharSessao(chave);
                        if (conta != null) EsquecerJeton(conta);
                        Notificar();
                        // An expired session keeps the server's code and message; a 400 is
                        // reported as refresh_invalid, and both results carry status 401.
                        return resultado.SessaoExpirada
                            ? Resultado<SessaoAberta>.Falha(resultado.Codigo, 401, mensagem: resultado.Mensagem)
                            : Resultado<SessaoAberta>.Falha("refresh_invalid", 401);
                    }
                    // Any other failure leaves the session and stored secrets in place, so a later
                    // retry can still renew.
                    return resultado.Converter<SessaoAberta>();
                }

                var dados = resultado.Dados;
                // The renewed token gets the same checks as a stored one: a readable payload, the
                // matching channel, and more than a minute of life.
                var carga = dados != null ? JetonQuanera.Ler(dados.Token) : null;
                var canal = pbe ? "pbe" : "live";
                if (carga == null || carga.Env != canal || carga.Expira <= _agora() + TimeSpan.FromMinutes(1))
                {
                    FecharSessao(chave);
                    if (conta != null) EsquecerJeton(conta);
                    Notificar();
                    return Resultado<SessaoAberta>.Falha("sem_sessao", 401);
                }

                _sessoes.TryGetValue(chave, out var antiga);
                // Missing response fields fall back to the token payload or the saved account;
                // Lembrar follows whether the account already keeps a protected refresh secret, or
                // the previous session when there is no account.
                var sessao = new SessaoAberta
                {
                    Email = conta != null ? conta.Email : (email ?? "").Trim().ToLowerInvariant(),
                    ContaId = string.IsNullOrEmpty(dados.AccountId) ? carga.AccountId : dados.AccountId,
                    Papel = string.IsNullOrEmpty(dados.Role) ? (conta != null ? conta.Papel : "player") : dados.Role,
                    AcessoPbe = dados.AcessoPbe ?? conta?.AcessoPbe,
                    Token = dados.Token,
                    Pbe = pbe,
                    ExpiraEm = carga.Expira,
                    Lembrar = conta != null ? !string.IsNullOrEmpty(conta.RefreshProtegido) : antiga != null && antiga.Lembrar,
                    RefreshToken = string.IsNullOrEmpty(dados.RefreshToken) ? null : dados.RefreshToken,
                };
                _sessoes[chave] = sessao;
                _chaveAtiva = chave;
                if (conta != null)
                {
                    conta.ContaId = sessao.ContaId;
                    conta.Papel = sessao.Papel;
                    conta.AcessoPbe = sessao.AcessoPbe;
                    conta.UltimoUsoUnix = _agora().ToUnixTimeSeconds();
                    // The rotated refresh secret is stored only for remembered accounts.
                    if (sessao.Lembrar)
                        GuardarCredencial(conta, sessao, dados.RefreshExpiraUnix);
                    Ordenar();
                    Salvar();
                }
                Notificar();
                return Resultado<SessaoAberta>.Sucesso(sessao, resultado.StatusHttp);
            }
            finally
            {
                // This runs on every exit path, including exceptions and cancellation, so the next
                // call can start a fresh refresh.
                _renovacoes.Remove(chave);
            }
        }

        /// <summary>
        /// Prefers the in-memory session's refresh token, then the stored secret if it has more
        /// than 60 seconds left and unprotects to a non-empty value; a stale or unreadable secret
        /// is wiped as a side effect.
        /// </summary>
        private bool RefreshDisponivel(string chave, ContaSalva conta, out string refresh)
        {
            refresh = null;
            if (_sessoes.TryGetValue(chave, out var sessao) && !string.IsNullOrEmpty(sessao.RefreshToken))
            {
                refresh = sessao.RefreshToken;
                return true;
            }
            if (conta == null || string.IsNullOrEmpty(conta.RefreshProtegido))
                return false;
            if (conta.RefreshExpiraUnix <= _agora().ToUnixTimeSeconds() + 60)
            {
                EsquecerJeton(conta);
                return false;
            }
            refresh = _protecao.Desproteger(conta.RefreshProtegido);
            if (string.IsNullOrEmpty(refresh))
            {
                EsquecerJeton(conta);
                refresh = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears both stored secrets, then keeps at most one: the refresh token when the session
        /// has one, otherwise the access token. If protection returns null, nothing is stored and
        /// the session's Lembrar is switched off.
        /// </summary>
        private void GuardarCredencial(ContaSalva conta, SessaoAberta sessao, long refreshExpiraUnix)
        {
            conta.JetonProtegido = "";
            conta.JetonExpiraUnix = 0;
            conta.RefreshProtegido = "";
            conta.RefreshExpiraUnix = 0;
            if (!sessao.Lembrar)
                return;
            if (!string.IsNullOrEmpty(sessao.RefreshToken))
            {
                var protegido = _protecao.Proteger(sessao.RefreshToken);
                if (protegido != null)
                {
                    conta.RefreshProtegido = protegido;
                    // Without an expiry from the server, the refresh secret is assumed valid for
                    // 30 days from now.
                    conta.RefreshExpiraUnix = refreshExpiraUnix > 0
                        ? refreshExpiraUnix
                        : (_agora() + TimeSpan.FromDays(30)).ToUnixTimeSeconds();
                    return;
                }
            }
            else
            {
                var protegido = _protecao.Proteger(sessao.Token);
                if (protegido != null)
                {
                    conta.JetonProtegido = protegido;
                    conta.JetonExpiraUnix = sessao.ExpiraEm.ToUnixTimeSeconds();
                    return;
                }
            }
            sessao.Lembrar = false;
        }

        /// <summary>Encerra a sessão em memória e o jeton guardado da entrada.</summary>
        public void Sair(string email, bool pbe)
        {
            var chave = Chave(email, pbe);
            FecharSessao(chave);
            // The version bump stops an in-flight refresh from reopening the session after
            // sign-out.
            MudarVersao(chave);
            var conta = Encontrar(email, pbe);
            // The account stays listed with its email; only its stored secrets are cleared.
            if (conta != null) EsquecerJeton(conta);
            Notificar();
        }

        /// <summary>Encerra localmente e revoga o refresh conhecido, se houver serviço de autenticação.</summary>
        public Task<Resultado<RespostaSimples>> Sair(string email, bool pbe, ServicoAuth auth,
            CancellationToken ct = default)
        {
            // The token must be read before Sair wipes memory and stored secrets, or nothing would
            // remain to revoke.
            var refresh = RefreshParaRevogar(email, pbe);
            Sair(email, pbe);
            // The local sign-out has already happened, whatever the revocation returns.
            return Revogar(auth, refresh, pbe, ct);
        }

        /// <summary>Esquece a conta: o email sai da lista, o jeton some, a sessão fecha.</summary>
        public void Remover(string email, bool pbe)
        {
            var chave = Chave(email, pbe);
            FecharSessao(chave);
            MudarVersao(chave);
            // Removing the entry removes its stored secrets with it; the save below persists that.
            _contas.RemoveAll(c => c.Chave == chave);
            Salvar();
            Notificar();
        }

        /// <summary>Remove contas e jetons antes da revogação da rede.</summary>
        public Task<Resultado<RespostaSimples>> Remover(string email, bool pbe, ServicoAuth auth,
            CancellationToken ct = default)
        {
            // As in Sair, the refresh token is captured before local removal wipes it.
            var refresh = RefreshParaRevogar(email, pbe);
            Remover(email, pbe);
            return Revogar(auth, refresh, pbe, ct);
        }

        /// <summary>Chamado quando o servidor recusou o jeton guardado.</summary>
        public void MarcarExpirada(SessaoAberta sessao)
        {
            if (sessao == null) return;
            var refreshVivo = _sessoes.TryGetValue(sessao.Chave, out var antiga)
                              && !string.IsNullOrEmpty(antiga.RefreshToken);
            var conta = Encontrar(sessao.Email, sessao.Pbe);
            var refreshProtegido = conta != null && !string.IsNullOrEmpty(conta.RefreshProtegido);
            // The session is kept only when its refresh token exists just in memory. Setting its
            // expiry to now makes the synchronous Retomar return null, so the async overload
            // renews it.
            if (refreshVivo && !refreshProtegido)
            {
                // Sessão em memória ainda pode renovar; só o access curto morreu.
                antiga.ExpiraEm = _agora();
                if (_chaveAtiva == sessao.Chave)
                    _chaveAtiva = null;
                Notificar();
                return;
            }
            // Otherwise the session closes. A stored refresh secret is kept, so Estado still shows
            // Conectada and a later refresh can use it, while a stored access token is wiped.
            FecharSessao(sessao.Chave);
            if (conta != null && !refreshProtegido)
                EsquecerJeton(conta);
            Notificar();
        }

        /// <summary>Guarda o último personagem escolhido pela conta.</summary>
        public void AtualizarUltimoPersonagem(string email, bool pbe, string nome, string classe,
                                              int nivel, string retrato)
        {
            var conta = Encontrar(email, pbe);
            // Unknown accounts are ignored; no entry is created for them.
            if (conta == null) return;
            conta.UltimoPersonagem = new UltimoPersonagem
            {
                Nome = nome ?? "", Classe = classe ?? "", Nivel = nivel, Retrato = retrato ?? "",
            };
            Salvar();
            Notificar();
        }

        /// <summary>
        /// Estado para a tela inicial. Não toca na rede: o processo aberto vence,
        /// depois a sessão viva por tempo.
        /// </summary>
        public EstadoConta Estado(ContaSalva conta, Func<string, bool> jogoAberto = null)
        {
            if (conta == null)
                return EstadoConta.PedeSenha;
            if (jogoAberto != null && jogoAberto(conta.Chave))
                return EstadoConta.JogoAberto;
            var agora = _agora();
            // The active session takes precedence over a merely valid one.
            if (conta.Chave == _chaveAtiva && SessaoAtiva != null)
                return EstadoConta.Ativa;
            if (_sessoes.TryGetValue(conta.Chave, out var sessao) && sessao.Valida(agora))
                return EstadoConta.Conectada;
            // Sessão em memória fechada, mas o refresh protegido ainda pode renovar sem senha.
            var limite = agora.ToUnixTimeSeconds() + 60;
            if (!string.IsNullOrEmpty(conta.RefreshProtegido) && conta.RefreshExpiraUnix > limite)
                return EstadoConta.Conectada;
            if (!string.IsNullOrEmpty(conta.JetonProtegido) && conta.JetonExpiraUnix > limite)
                return EstadoConta.Conectada;
            return EstadoConta.PedeSenha;
        }

        public ContaSalva Encontrar(string email, bool pbe)
        {
            var chave = Chave(email, pbe);
            return _contas.Find(c => c.Chave == chave);
        }

        private ContaSalva NovaConta(string email, bool pbe)
        {
            var conta = new ContaSalva { Email = email, Pbe = pbe, UltimoUsoUnix = _agora().ToUnixTimeSeconds() };
            _contas.Add(conta);
            // Sorting first puts the new account, stamped now, at the front, so the removed last
            // element is the least recently used one.
            if (_contas.Count > MaxContas)
            {
                Ordenar();
                _contas.RemoveAt(_contas.Count - 1);
            }
            return conta;
        }

        /// <summary>
        /// Stamps the account with now, moves it to the front and persists the order.
        /// </summary>
        private void TocarConta(string email, bool pbe)
        {
            var conta = Encontrar(email, pbe);
            if (conta == null) return;
            conta.UltimoUsoUnix = _agora().ToUnixTimeSeconds();
            Ordenar();
            Salvar();
        }

        private void EsquecerJeton(ContaSalva conta)
        {
            // When nothing is stored, the disk write is skipped, so repeated calls cost nothing.
            if (string.IsNullOrEmpty(conta.JetonProtegido) && conta.JetonExpiraUnix == 0
                && string.IsNullOrEmpty(conta.RefreshProtegido) && conta.RefreshExpiraUnix == 0)
                return;
            conta.JetonProtegido = "";
            conta.JetonExpiraUnix = 0;
            conta.RefreshProtegido = "";
            conta.RefreshExpiraUnix = 0;
            Salvar();
        }

        /// <summary>
        /// Same lookup order as RefreshDisponivel, but with no expiry check and no wiping, since
        /// the token is only revoked.
        /// </summary>
        private string RefreshParaRevogar(string email, bool pbe)
        {
            if (_sessoes.TryGetValue(Chave(email, pbe), out var sessao)
                && !string.IsNullOrEmpty(sessao.RefreshToken))
                return sessao.RefreshToken;
            var conta = Encontrar(email, pbe);
            return conta == null || string.IsNullOrEmpty(conta.RefreshProtegido)
                ? null
                : _protecao.Desproteger(conta.RefreshProtegido);
        }

        private static Task<Resultado<RespostaSimples>> Revogar(ServicoAuth auth, string refresh,
            bool pbe, CancellationToken ct)
        {
            // Having nothing to revoke counts as success, so a purely local sign-out still reports
            // success.
            if (auth == null || string.IsNullOrEmpty(refresh))
                return Task.FromResult(Resultado<RespostaSimples>.Sucesso(new RespostaSimples { Ok = true }));
            return auth.EncerrarSessao(refresh, pbe, ct);
        }

        /// <summary>
        /// A key that has never been bumped reads as 0.
        /// </summary>
        private int Versao(string chave)
            => _versoes.TryGetValue(chave, out var versao) ? versao : 0;

        private void MudarVersao(string chave)
            => _versoes[chave] = Versao(chave) + 1;

        private static void IgnorarTarefa(Task tarefa)
        {
            // Reading Exception marks a fault as observed, so a failed background revocation is
            // not raised as an unobserved task exception.
            tarefa.ContinueWith(t => { var ignorada = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Leaves the saved account and the version counter alone; callers that need those changed
        /// do it themselves.
        /// </summary>
        private void FecharSessao(string chave)
        {
            _sessoes.Remove(chave);
            if (_chaveAtiva == chave)
                _chaveAtiva = null;
        }

        /// <summary>
        /// Descending by UltimoUsoUnix; List.Sort is unstable, so accounts with equal timestamps
        /// may swap places.
        /// </summary>
        private void Ordenar()
            => _contas.Sort((a, b) => b.UltimoUsoUnix.CompareTo(a.UltimoUsoUnix));

        private void Notificar() => Mudou?.Invoke();

        /// <summary>
        /// On-disk shape of contas.json; versao is written as 1 and not checked on load.
        /// </summary>
        private sealed class Arquivo
        {
            [JsonProperty("versao")] public int Versao { get; set; } = 1;
            [JsonProperty("contas")] public List<ContaSalva> Contas { get; set; } = new List<ContaSalva>();
        }
    }
}
