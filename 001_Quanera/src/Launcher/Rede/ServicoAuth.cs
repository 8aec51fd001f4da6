using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Shared;

namespace Quanera.Launcher.Rede
{
    /// <summary>Autenticação: Live e PBE têm cada um o seu endereço (AdressesQuanera.AuthLive/AuthPbe).</summary>
    public sealed class ServicoAuth
    {
        private readonly ContextoServicos _c;
        internal ServicoAuth(ContextoServicos c) { _c = c; }

        private static string Base(bool pbe) => pbe ? AdressesQuanera.AuthPbe : AdressesQuanera.AuthLive;

        /// <summary>
        /// Trades the refresh token for a new pair. The server rotates the refresh token, so a resend
        /// after a lost answer would be refused as reused: it is retried only on 503.
        /// </summary>
        public Task<Resultado<RespostaLogin>> Renovar(string refresh, bool pbe, CancellationToken ct = default)
            => _c.Api.Post<RespostaLogin>(Base(pbe) + "refresh.php",
                new Dictionary<string, object> { ["refresh_token"] = refresh ?? "" }, Reessai.Somente503, ct);

        /// <summary>Revokes the refresh token; revoking twice does no harm, so it is fully retried.</summary>
        public Task<Resultado<RespostaSimples>> EncerrarSessao(string refresh, bool pbe, CancellationToken ct = default)
            => _c.Api.Post<RespostaSimples>(Base(pbe) + "logout.php",
                new Dictionary<string, object> { ["refresh_token"] = refresh ?? "" }, Reessai.Completo, ct);

        private Dictionary<string, object> Credenciais(string email, string senha) => new Dictionary<string, object>
        {
            ["email"] = (email ?? "").Trim(), ["password"] = senha ?? "", ["device_id"] = _c.IdInstalacao() ?? "", ["lang"] = _c.IdiomaApi,
        };

        /// <summary>
        /// Sign-in on Live. An unknown device gets enviado=true (the code went by e-mail) and no token.
        /// Signing in has effects (codes, sessions), so it is retried only on 503; so are the calls below.
        /// </summary>
        public Task<Resultado<RespostaLogin>> Entrar(string email, string senha, CancellationToken ct = default)
            => _c.Api.Post<RespostaLogin>(AdressesQuanera.AuthLive + "login.php", Credenciais(email, senha), Reessai.Somente503, ct);

        /// <summary>A new device code; refused with reenvio_em while the previous one is recent.</summary>
        public Task<Resultado<RespostaLogin>> ReenviarCodigo(string email, string senha, CancellationToken ct = default)
            => _c.Api.Post<RespostaLogin>(AdressesQuanera.AuthLive + "resend.php", Credenciais(email, senha), Reessai.Somente503, ct);

        /// <summary>Stage 2 of the device check: the code from the e-mail; lembrar makes the device trusted.</summary>
        public Task<Resultado<RespostaLogin>> VerificarDispositivo(string email, string senha, string codigo, bool lembrar,
            CancellationToken ct = default)
        {
            var corpo = Credenciais(email, senha);
            corpo["code"] = (codigo ?? "").Trim();
            corpo["remember"] = lembrar;
            return _c.Api.Post<RespostaLogin>(AdressesQuanera.AuthLive + "verify.php", corpo, Reessai.Somente503, ct);
        }

        /// <summary>A PBE session for the account of a live token; refused when the account has no PBE access.</summary>
        public Task<Resultado<RespostaLogin>> EntrarPbe(string tokenLive, CancellationToken ct = default)
            => _c.Api.Post<RespostaLogin>(AdressesQuanera.AuthPbe + "login.php", ContextoServicos.Corpo(tokenLive), Reessai.Somente503, ct);

        public Task<Resultado<RespostaSimples>> CriarConta(string email, string senha, CancellationToken ct = default)
            => _c.Api.Post<RespostaSimples>(AdressesQuanera.AuthLive + "register.php", Credenciais(email, senha), Reessai.Somente503, ct);

        /// <summary>Forgotten password, stage 1: the e-mail gets a code (an unknown address gets the same answer).</summary>
        public Task<Resultado<RespostaSimples>> EsqueciEnviar(string email, CancellationToken ct = default)
            => _c.Api.Post<RespostaSimples>(AdressesQuanera.AuthLive + "forgot.php", Credenciais(email, null), Reessai.Somente503, ct);

        public Task<Resultado<RespostaSimples>> EsqueciVerificar(string email, string codigo, CancellationToken ct = default)
        {
            var corpo = Credenciais(email, null);
            corpo["code"] = (codigo ?? "").Trim();
            return _c.Api.Post<RespostaSimples>(AdressesQuanera.AuthLive + "forgot_verify.php", corpo, Reessai.Completo, ct);
        }

        /// <summary>The new password; the server ends the account's sessions.</summary>
        public Task<Resultado<RespostaTrocarSenha>> EsqueciTrocar(string email, string codigo, string senha, CancellationToken ct = default)
        {
            var corpo = Credenciais(email, senha);
            corpo["code"] = (codigo ?? "").Trim();
            return _c.Api.Post<RespostaTrocarSenha>(AdressesQuanera.AuthLive + "reset.php", corpo, Reessai.Somente503, ct);
        }

        /// <summary>Troca a senha da conta da sessão; trocar tem efeito, por isso só se reenvia num 503.</summary>
        public Task<Resultado<RespostaTrocarSenha>> TrocarSenha(SessaoAberta s, string atual, string nova, CancellationToken ct = default)
        {
            var corpo = new Dictionary<string, object>
            {
                ["token"] = s.Token, ["current_password"] = atual ?? "", ["new_password"] = nova ?? "",
            };
            return _c.Api.Post<RespostaTrocarSenha>(Base(s.Pbe) + "change_password.php", corpo, Reessai.Somente503, ct);
        }
    }

    /// <summary>Conteúdo do site: novidades, notas e estado dos servidores (AdressesQuanera.SiteApi).</summary>
    public sealed class ServicoSite
    {
        private readonly ContextoServicos _c;
        internal ServicoSite(ContextoServicos c) { _c = c; }

        /// <summary>As novidades, cada uma com as suas traduções.</summary>
        public Task<Resultado<RespostaNovidades>> Novidades(CancellationToken ct = default)
            => _c.Api.Get<RespostaNovidades>(AdressesQuanera.SiteApi + "novidades.php",
                new Dictionary<string, string> { ["lang"] = _c.IdiomaApi }, Reessai.Completo, ct);

        /// <summary>As notas de versão de um canal (AdressesQuanera.NotasJeu).</summary>
        public Task<Resultado<RespostaNotas>> Notas(string canal, CancellationToken ct = default)
            => _c.Api.Get<RespostaNotas>(AdressesQuanera.NotasJeu(canal), null, Reessai.Completo, ct);

        /// <summary>Os servidores com o seu estado, e se o jogo e as compras estão abertos.</summary>
        public Task<Resultado<RespostaServidores>> Servidores(CancellationToken ct = default)
            => _c.Api.Get<RespostaServidores>(AdressesQuanera.SiteApi + "servidores.php", null, Reessai.Completo, ct);
    }
}
