/*
 * Tests GerenciadorContas with a temporary folder, ProtecaoTeste, and a clock held in _agora that
 * tests move forward. Sessions are opened from a login answer with a 15-minute token and, when
 * given, a refresh token valid for 30 days. Tests then resume, renew or close those sessions
 * through an auth service built over TransporteTeste. Each test checks both the returned result
 * and what is stored for the account.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Xunit;
using static Quanera.Testes.Apoio;

namespace Quanera.Testes
{
    public class Passo1Contas : IDisposable
    {
        readonly string _pasta = Path.Combine(Path.GetTempPath(), "p1contas-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Mutable so a test can advance time. Novo passes a lambda that reads the field on every
        /// call.
        /// </summary>
        DateTimeOffset _agora = T0;

        GerenciadorContas Novo() => new GerenciadorContas(_pasta, new ProtecaoTeste(), () => _agora);
        public void Dispose() { if (Directory.Exists(_pasta)) Directory.Delete(_pasta, true); }

        /// <summary>
        /// RefreshExpiraUnix is 0 when no refresh token is given.
        /// </summary>
        RespostaLogin Login(string refresh = null)
            => new RespostaLogin { Ok = true, Token = Jeton("live", _agora.AddMinutes(15)), RefreshToken = refresh,
                RefreshExpiraUnix = refresh == null ? 0 : _agora.AddDays(30).ToUnixTimeSeconds() };

        [Fact]
        public void EntrarLembraNoDiscoEOutraInstanciaRetoma()
        {
            var login = Login();
            // The address is given with spaces and capitals, and is stored trimmed and lowercased.
            Novo().AbrirSessao(" Ana@Mail.Example ", login, pbe: false, lembrar: true);

            // A second manager on the same folder finds the remembered account, which shows the
            // session was written to disk.
            var g = Novo();
            g.Carregar();
            Assert.Equal("ana@mail.example", g.Contas[0].Email);
            Assert.Equal(EstadoConta.Conectada, g.Estado(g.Contas[0]));
            var s = g.Retomar("ana@mail.example", false);
            Assert.Equal(login.Token, s.Token);
            Assert.Same(s, g.SessaoAtiva);
        }

        [Fact]
        public async Task ChamadasSimultaneasPartilhamUmaRenovacao()
        {
            // Continuations run asynchronously, so SetResult does not run the awaiting code
            // inline. The answer is held back until both calls are made, so the second call finds
            // the renewal still running.
            var resposta = new TaskCompletionSource<RespostaHttp>(TaskCreationOptions.RunContinuationsAsynchronously);
            var t = new TransporteTeste((p, ct) => resposta.Task);
            var auth = Servicos(t, () => null, () => _agora).Auth;
            var g = Novo();
            g.AbrirSessao("ana@mail.example", Login("r1"), false, true);
            // An hour later the 15-minute token has expired, which forces a renewal.
            _agora = _agora.AddHours(1);

            var a = g.Retomar("ana@mail.example", false, auth);
            var b = g.Retomar("ana@mail.example", false, auth);
            var novo = Jeton("live", _agora.AddMinutes(15));
            resposta.SetResult(TransporteTeste.Json(200, new { ok = true, token = novo, refresh_token = "r2" }));

            // Both callers get the same task, and only one request is sent, carrying the old
            // refresh token r1.
            Assert.Same(a, b);
            Assert.Equal(novo, (await a).Dados.Token);
            var pedido = Assert.Single(t.Pedidos);
            Assert.Equal("r1", Campo(pedido, "refresh_token"));
            // The new refresh token r2 is stored protected, which is why it carries the p: prefix.
            Assert.Equal("p:r2", g.Contas[0].RefreshProtegido);
        }

        [Fact]
        public async Task RefreshRecusadoFechaASessaoEEsqueceACredencial()
        {
            var t = new TransporteTeste(p => TransporteTeste.Json(401, new { ok = false, code = CodigosApi.RefreshReutilizado }));
            var g = Novo();
            g.AbrirSessao("ana@mail.example", Login("r1"), false, true);
            _agora = _agora.AddHours(1);

            var r = await g.Retomar("ana@mail.example", false, Servicos(t, () => null, () => _agora).Auth);

            Assert.True(r.SessaoExpirada);
            Assert.Equal((CodigosApi.RefreshReutilizado, 401), (r.Codigo, r.StatusHttp));
            // The stored refresh token is cleared to an empty string, so the account now asks for
            // the password.
            Assert.Equal("", g.Contas[0].RefreshProtegido);
            Assert.Equal(EstadoConta.PedeSenha, g.Estado(g.Contas[0]));
        }

        [Fact]
        public async Task SairRevogaORefreshEApagaACredencial()
        {
            var t = new TransporteTeste(p => TransporteTeste.Json(200, new { ok = true }));
            var g = Novo();
            g.AbrirSessao("ana@mail.example", Login("r1"), false, true);

            var r = await g.Sair("ana@mail.example", false, Servicos(t, () => null, () => _agora).Auth);

            Assert.True(r.Ok);
            // Logout must send the stored refresh token r1 to the logout endpoint.
            Assert.Equal("r1", Campo(Assert.Single(t.Para("/auth/logout.php")), "refresh_token"));
            Assert.Null(g.SessaoAtiva);
            Assert.Equal("", g.Contas[0].RefreshProtegido);
            // With no credential left, resuming without an auth service returns null.
            Assert.Null(g.Retomar("ana@mail.example", false));
        }
    }
}
