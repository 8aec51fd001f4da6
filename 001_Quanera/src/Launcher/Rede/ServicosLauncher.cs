/*
 * Builds one ContextoServicos from the injected delegates and hands it to every typed service, so
 * all of them share the same API client, session source, language, clock, wait function and
 * browser opener. Any null delegate gets a default: no session, "pt_BR", a no-op browser,
 * Task.Delay, UtcNow and a null installation id. Telemetry from the services comes back through
 * the context's Marcar, which calls this class's Marcar. ContextoServicos.TokenLive is the local
 * gate that shop and marketing calls pass before any request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Rede
{
    /// <summary>Fronteira de rede do Launcher: reúne os serviços tipados sobre o mesmo contexto.</summary>
    public sealed class ServicosLauncher
    {
        private readonly Func<SessaoAberta> _sessaoAtiva;
        private readonly Func<string> _idioma;

        public ApiQuanera Api { get; }
        public ServicoAuth Auth { get; }
        public ServicoLoja Loja { get; }
        public ServicoForum Forum { get; }

        public ServicoSuporte Suporte { get; }

        public ServicoSite Site { get; }

        public ServicoMarketing Marketing { get; }

        /// <summary>Telemetria de interação: best-effort, sem espera nem leitura da resposta.</summary>
        public void Marcar(string evento, string ecran = null, string rede = null)
        {
            // An empty or null event is dropped without a request.
            if (string.IsNullOrEmpty(evento)) return;
            // The catch covers exceptions thrown while the body is built or the post is started;
            // the returned task is neither awaited nor observed here.
            try
            {
                var corpo = new Dictionary<string, object> { ["event"] = evento, ["platform"] = "launcher" };
                var s = _sessaoAtiva();
                // The token is added only when a session has one; otherwise the event is sent
                // without it.
                if (s != null && !string.IsNullOrEmpty(s.Token)) corpo["token"] = s.Token;
                // props always carries the current language, and screen and network are added only
                // when given.
                var props = new Dictionary<string, object> { ["idioma"] = _idioma() };
                if (!string.IsNullOrEmpty(ecran)) props["screen"] = ecran;
                if (!string.IsNullOrEmpty(rede)) props["rede"] = rede;
                corpo["props"] = props;
                Api.Post<RespostaSimples>("https://api.gamehub.example/marketing/track.php", corpo, Reessai.Nenhum, default);
            }
            catch (Exception) { /* nunca perturba o fluxo principal */ }
        }
        public Action<string> AbrirNavegador { get; private set; }

        public ServicosLauncher(ApiQuanera api, Func<SessaoAberta> sessaoAtiva, Func<string> idioma,
            Action<string> abrirNavegador, Func<TimeSpan, CancellationToken, Task> esperar = null,
            Func<DateTimeOffset> agora = null, Func<string> idInstalacao = null)
        {
            // The API client is the only required dependency; every other delegate has a default.
            Api = api ?? throw new ArgumentNullException(nameof(api));
            _sessaoAtiva = sessaoAtiva ?? (() => null);
            _idioma = idioma ?? (() => "pt_BR");
            AbrirNavegador = abrirNavegador ?? (_ => { });
            // The context gets its own null-checked copies of the delegates, with the same
            // defaults as the fields above.
            var c = new ContextoServicos
            {
                Api = api,
                SessaoAtiva = sessaoAtiva ?? (() => null),
                Idioma = idioma ?? (() => "pt_BR"),
                AbrirNavegador = abrirNavegador ?? (_ => { }),
                Esperar = esperar ?? ((d, ct) => Task.Delay(d, ct)),
                Agora = agora ?? (() => DateTimeOffset.UtcNow),
                IdInstalacao = idInstalacao ?? (() => null),
                Marcar = (ev, ecr) => Marcar(ev, ecr),
            };
            Auth = new ServicoAuth(c);
            Loja = new ServicoLoja(c);
            Forum = new ServicoForum(c);
            Suporte = new ServicoSuporte(c);
            Site = new ServicoSite(c);
            Marketing = new ServicoMarketing(c);
        }
    }

    /// <summary>Resgate de códigos de marketing e leitura do painel (marketing/me.php).</summary>
    public sealed class ServicoMarketing
    {
        private readonly ContextoServicos _c;
        internal ServicoMarketing(ContextoServicos c) { _c = c; }

        /// <summary>
        /// Unlike TokenLive, this accepts PBE sessions and sends them with realm "pbe"; live
        /// sessions use "s1".
        /// </summary>
        public Task<Resultado<RespostaResgate>> Resgatar(string codigo, CancellationToken ct = default)
        {
            var s = _c.SessaoAtiva();
            if (s == null || string.IsNullOrEmpty(s.Token))
                return Task.FromResult(Resultado<RespostaResgate>.Falha("sem_sessao", 401));
            // Sessão expirada: recusada localmente, sem chegar ao código.
            if (!s.Valida(_c.Agora(), TimeSpan.Zero))
                return Task.FromResult(Resultado<RespostaResgate>.Falha("auth required", 401));
            var corpo = ContextoServicos.Corpo(s.Token);
            // The code is trimmed and upper-cased, so " abc1 " is sent as "ABC1".
            corpo["code"] = (codigo ?? "").Trim().ToUpperInvariant();
            corpo["platform"] = "windows";
            corpo["realm_id"] = s.Pbe ? "pbe" : "s1";
            return _c.Api.Post<RespostaResgate>("https://api.gamehub.example/marketing/redeem.php", corpo, Reessai.Somente503, ct);
        }

        public Task<Resultado<RespostaMarketingEu>> Eu(CancellationToken ct = default)
        {
            // Requires a live, non-PBE, unexpired session, and is posted with the Completo retry
            // policy.
            if (!_c.TokenLive<RespostaMarketingEu>(out var token, out var falha)) return Task.FromResult(falha);
            return _c.Api.Post<RespostaMarketingEu>("https://api.gamehub.example/marketing/me.php",
                ContextoServicos.Corpo(token), Reessai.Completo, ct);
        }
    }

    internal sealed class ContextoServicos
    {
        public ApiQuanera Api;
        public Func<SessaoAberta> SessaoAtiva;
        public Func<string> Idioma;
        public Action<string> AbrirNavegador;
        public Func<TimeSpan, CancellationToken, Task> Esperar;
        public Func<DateTimeOffset> Agora;
        public Func<string> IdInstalacao;
        public Action<string, string> Marcar;
        /// <summary>
        /// Converts the current language through Idiomas.ParaApi on every read.
        /// </summary>
        public string IdiomaApi => Idiomas.ParaApi(Idioma());

        /// <summary>Exige sessão Live válida, sem janela de tolerância, antes de ir à rede:
        /// sem sessão → 401, conta PBE → 403, sessão expirada → 401.</summary>
        public bool TokenLive<T>(out string token, out Resultado<T> falha)
        {
            token = null;
            falha = null;
            var s = SessaoAtiva();
            if (s == null || string.IsNullOrEmpty(s.Token)) { falha = Resultado<T>.Falha("sem_sessao", 401); return false; }
            // The PBE check comes before the expiry check, so an expired PBE session gets 403
            // rather than 401.
            if (s.Pbe) { falha = Resultado<T>.Falha("shop_live_only", 403); return false; }
            // A zero tolerance means a session past its expiry is refused even by a moment.
            if (!s.Valida(Agora(), TimeSpan.Zero))
            { falha = Resultado<T>.Falha("auth required", 401); return false; }
            token = s.Token;
            return true;
        }
        /// <summary>
        /// Each call returns a new dictionary, so callers can add keys without affecting one
        /// another.
        /// </summary>
        public static Dictionary<string, object> Corpo(string token) => new() { ["token"] = token };
    }
}
