/*
 * Tests the shop and marketing services of ServicosLauncher against TransporteTeste, with a fixed
 * clock at T0. The session lives in _sessao, which tests may replace. URLs the service asks to
 * open in a browser are collected in _abertas. The tests cover the session checks made before any
 * request, the check on checkout URLs, polling a purchase until it is paid, and not resending a
 * wallet spend the server already applied.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Xunit;
using static Quanera.Testes.Apoio;

namespace Quanera.Testes
{
    public class Passo1Loja
    {
        SessaoAberta _sessao = new SessaoAberta { Email = "ana@mail.example", Token = "tok", ExpiraEm = T0.AddHours(1) };
        readonly List<string> _abertas = new List<string>();

        /// <summary>
        /// Reads _sessao on every call, so reassigning the field changes the session seen by later
        /// calls.
        /// </summary>
        ServicosLauncher Servicos(TransporteTeste t) => Apoio.Servicos(t, () => _sessao, () => T0, _abertas.Add);

        [Fact]
        public async Task PortaoLiveRecusaSemChegarARede()
        {
            // Every request throws, so each refusal below must be decided without the network.
            var t = new TransporteTeste(p => throw new InvalidOperationException("não devia enviar"));
            var s = Servicos(t);
            async Task<(string, int)> Status() { var r = await s.Loja.Status(); return (r.Codigo, r.StatusHttp); }

            _sessao = null;
            Assert.Equal(("sem_sessao", 401), await Status());
            // A PBE session gets 403 from the shop and from marketing.
            _sessao = new SessaoAberta { Token = "tok", Pbe = true, ExpiraEm = T0.AddHours(1) };
            Assert.Equal(("shop_live_only", 403), await Status());
            Assert.Equal(403, (await s.Marketing.Eu()).StatusHttp);
            // A session expiring exactly now counts as expired. The shop answers auth required
            // with 401, and marketing flags an expired session.
            _sessao = new SessaoAberta { Token = "tok", ExpiraEm = T0 };
            Assert.Equal(("auth required", 401), await Status());
            Assert.True((await s.Marketing.Resgatar("abc")).SessaoExpirada);
            Assert.Empty(t.Pedidos);
        }

        [Theory]
        [InlineData("https://pay.example/c/1", false)]
        [InlineData("https://checkout.stripe.com/c/pay/1", true)]
        public async Task CheckoutSoAbreAPaginaDoStripe(string url, bool aceita)
        {
            // Only the payment provider's checkout page is accepted and opened. Any other URL
            // yields CheckoutUrlInvalida, though the purchase id is still returned.
            var t = new TransporteTeste(p => TransporteTeste.Json(200, new { ok = true, purchase_id = 42, checkout_url = url, amount_cents = 990 }));

            var r = await Servicos(t).Loja.PagarComCartao("tier1", "brl", 5, new Consentimento { Termos = true });

            Assert.Equal(aceita, r.Ok);
            Assert.Equal(aceita ? null : CodigosApi.CheckoutUrlInvalida, r.Codigo);
            Assert.Equal(42, r.Dados.CompraId);
            Assert.Equal(aceita ? new[] { url } : new string[0], _abertas);
            // The currency code is sent uppercased.
            Assert.Equal("BRL", Campo(t.Para("checkout.php")[0], "currency"));
        }

        [Fact]
        public async Task AguardarCompraSegueAtePagaEParaNaSessaoExpirada()
        {
            // Each poll takes the next status, so the first read sees pending and the second sees
            // paid, for two requests in all.
            var estados = new Queue<string>(new[] { "pending", "paid" });
            var t = new TransporteTeste(p => TransporteTeste.Json(200, new { ok = true, items = new[] { new { id = 42, status = estados.Dequeue() } } }));
            var compra = new CompraIniciada { CompraId = 42 };

            var r = await Servicos(t).Loja.AguardarCompra(compra);
            Assert.True(r.Ok);
            Assert.Equal("paid", r.Dados.Estado);
            Assert.Equal(2, t.Pedidos.Count);

            // A 401 stops polling after the first request, and its code is returned.
            var expirada = new TransporteTeste(p => TransporteTeste.Json(401, new { ok = false, code = "auth required" }));
            r = await Servicos(expirada).Loja.AguardarCompra(compra);
            Assert.Equal(("auth required", 1), (r.Codigo, expirada.Pedidos.Count));

            // An older paid purchase of the same pack, with its own id, is not this one.
            var antiga = new TransporteTeste(p => TransporteTeste.Json(200, new { ok = true, items = new[] {
                new { id = 41, status = "paid", kind = "recarga", source = "stripe", price_label = "€ 4,99" } } }));
            // A paid purchase with another id must not be taken for purchase 42, even with
            // matching kind, source and price, so the result is compra_nao_encontrada.
            r = await Servicos(antiga).Loja.AguardarCompra(new CompraIniciada { CompraId = 42, Tipo = "recarga", Moeda = "EUR", TotalCentavos = 499 }, TimeSpan.Zero);
            Assert.Equal("compra_nao_encontrada", r.Codigo);
        }

        [Fact]
        public async Task GastoJaAplicadoNaoEReenviado()
        {
            // The spend request fails with a 502 HTML page. Wallet reads return no purchases the
            // first time and a paid tier1 purchase afterwards, as if the spend had gone through.
            var leituras = 0;
            var t = new TransporteTeste(p =>
            {
                if (p.Url.EndsWith("spend.php")) return new RespostaHttp { Status = 502, Corpo = "<html>Bad gateway</html>" };
                var compras = leituras++ == 0 ? new object[0]
                    : new object[] { new { pack_code = "tier1", source = "wallet", status = "paid", character_id = 5, crystals = 100 } };
                return TransporteTeste.Json(200, new { ok = true, wallets = new { BRL = 500 }, purchases = compras });
            });

            var r = await Servicos(t).Loja.GastarCarteira("tier1", "brl", 5, new Consentimento());

            // The service finds the purchase on the re-read and reports its crystals and balance
            // without sending the spend a second time.
            Assert.True(r.Ok);
            Assert.Equal((100L, 500L), (r.Dados.Cristais, r.Dados.SaldoCentavos));
            Assert.Single(t.Para("spend.php"));
        }
    }
}
