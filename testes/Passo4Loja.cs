/*
 * Tests the shop on the demo data. Purchases of crystals and items, wallet recharges, the points
 * and wallet payment options, the closed-shop switch and the purchase history are covered. The
 * Loja helper logs into the first saved account, opens a tab and asserts the starting balances of
 * 12550 cents and 2400 points, so every later sum starts from known numbers. Pacote selects a
 * package and sets both declarations. The Controlador tests compare Modal, Erro, balances and
 * Historico[0], the newest entry. The last test does the same purchase by clicking the rendered
 * text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Quanera.Launcher.Nucleo;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>Passo 4: a loja (cristais, itens, carteira, histórico) e as suas regras, na demonstração.</summary>
    [Collection("Unity")]
    public class Passo4Loja
    {
        /// <summary>A primeira conta salva da demonstração: R$ 125,50 na carteira, 2.400 pontos, Aurélia primeiro.</summary>
        private static Controlador Loja(AbaLoja aba)
        {
            // L is global, and prices and messages are asserted in their Portuguese format.
            L.Definir("pt_BR");
            var c = new Controlador(null, new FonteDemonstracao());
            c.Iniciar(true);
            c.EscolherConta(c.M.Contas[0]);
            c.IrLoja(aba);
            Assert.Equal(Pagina.Loja, c.M.Pagina);
            Assert.Equal(12550, c.M.CarteiraCents);
            Assert.Equal(2400, c.M.PontosQuanera);
            return c;
        }

        private static void Pacote(Controlador c, string code, bool entrega = true, bool regras = true)
        {
            c.EscolherPacote(code);
            c.ConsentEntrega(entrega);
            c.ConsentRegras(regras);
        }

        [Fact]
        public void Cartao_abreOCheckout_eCristaisERecargaFicamPendentes()
        {
            var c = Loja(AbaLoja.Cristais);
            Player.Reiniciar();
            Pacote(c, "tier4");
            c.ComprarCristais();
            // Paying by card opens the browser on a URL that starts with the checkout prefix. No
            // modal is shown, and the pending notice goes into Erro.
            Assert.StartsWith(Quanera.Launcher.Rede.ServicoLoja.PrefixoCheckoutStripe, Player.UltimaUrl);
            Assert.Equal(("", "Pagamento pendente: conclua-o no navegador."), (c.M.Modal, c.M.Erro));
            var t = c.M.Historico[0];
            // tier4 costs 19990 cents and is recorded at once as pending, with the card as method.
            Assert.Equal(("8.000 cristais", "Aurélia", "Cartão", 19990L, "pendente"), (t.Item, t.Personagem, t.Metodo, t.Cents, t.Estado));
            c.EscolherRecarga(50);
            c.Recarregar();
            // The recharge of 50 is also pending, so the wallet stays at 12550 until payment
            // completes.
            Assert.Equal(("Recarga da carteira", "pendente", 12550L), (c.M.Historico[0].Item, c.M.Historico[0].Estado, c.M.CarteiraCents));
            c.EscolherRecarga(33);
            c.Recarregar();
            // A recharge of 33 is refused with the generic choose message, while 50 was accepted
            // above.
            Assert.Equal("Escolha o que quer comprar.", c.M.Erro);
        }

        /// <summary>
        /// Each row takes away exactly one requirement: the delivery declaration, the rules
        /// declaration, or the character. The test then checks that both the crystal path and the
        /// item path refuse.
        /// </summary>
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void Recusa_semUmaDeclaracaoOuSemPersonagem(bool entrega, bool regras, bool personagem)
        {
            var c = Loja(AbaLoja.Cristais);
            int n = c.M.Historico.Count;
            Pacote(c, "tier0", entrega, regras);
            // EscolherPersonagem(0) is what leaves this purchase without a usable character.
            if (!personagem) c.EscolherPersonagem(0);
            c.UsarPontosQuanera(true);
            c.ComprarCristais();
            Assert.Equal("", c.M.Modal);
            Assert.NotEqual("", c.M.Erro);
            Assert.Equal(n, c.M.Historico.Count);
            // Points selected for a refused purchase are not spent.
            Assert.Equal(2400, c.M.PontosQuanera);

            c.IrLoja(AbaLoja.Itens);
            c.EscolherLote("seiva_celeste", 1);
            c.ConsentItemEntrega(entrega);
            c.ConsentItemRegras(regras);
            c.ComprarItem();
            Assert.Equal("", c.M.Modal);
            Assert.Equal(n, c.M.Historico.Count);
        }

        [Fact]
        public void Pontos_descontamDoPrecoEDoSaldo()
        {
            var c = Loja(AbaLoja.Cristais);
            Pacote(c, "tier4");
            c.UsarPontosQuanera(true);
            // The points cover only part of the price: 19990 - 2400 = 17590 cents go to the card,
            // and the points drop to 0.
            c.ComprarCristais();
            Assert.Equal(0, c.M.PontosQuanera);
            Assert.Equal(19990 - 2400, c.M.Historico[0].Cents);
            Assert.Equal("Cartão + pontos", c.M.Historico[0].Metodo);
        }

        [Fact]
        public void Pontos_pagamTudo_aCarteiraFicaComoEstava()
        {
            var c = Loja(AbaLoja.Cristais);
            Pacote(c, "tier0");
            c.UsarCarteira(true);
            c.UsarPontosQuanera(true);
            // tier0 costs 490, which is within the 2400 points, so the points pay all of it. The
            // wallet is untouched even though it was selected, the points fall to 1910, and 0
            // cents are recorded.
            c.ComprarCristais();
            Assert.Equal("sucesso", c.M.Modal);
            Assert.Equal(12550, c.M.CarteiraCents);
            Assert.Equal(2400 - 490, c.M.PontosQuanera);
            Assert.Equal(("Pontos Quanera", 0L), (c.M.Historico[0].Metodo, c.M.Historico[0].Cents));
        }

        [Fact]
        public void Carteira_pagaComSaldo_eRecusaSemSaldo()
        {
            var c = Loja(AbaLoja.Cristais);
            int n = c.M.Historico.Count;
            Pacote(c, "tier4");
            c.UsarCarteira(true);
            // 19990 exceeds the 12550 in the wallet, so nothing changes: no modal, same balance,
            // same history length.
            c.ComprarCristais();
            Assert.Equal("Saldo insuficiente na carteira.", c.M.Erro);
            Assert.Equal(("", 12550L, n), (c.M.Modal, c.M.CarteiraCents, c.M.Historico.Count));

            // UsarCarteira stays on from the first attempt. tier2 at 4990 fits, leaving 12550 -
            // 4990 = 7560.
            Pacote(c, "tier2");
            c.ComprarCristais();
            Assert.Equal("sucesso", c.M.Modal);
            Assert.Equal(12550 - 4990, c.M.CarteiraCents);
            Assert.Equal("Carteira", c.M.Historico[0].Metodo);
        }

        [Fact]
        public void LojaFechada_nadaSeCompra()
        {
            var c = Loja(AbaLoja.Cristais);
            int n = c.M.Historico.Count;
            // ComprasAbertas set to false blocks crystals, items and recharges alike, and none of
            // them changes the balance or the history.
            c.M.ComprasAbertas = false;
            Pacote(c, "tier0");
            c.ComprarCristais();
            Assert.Equal("As compras estão fechadas no momento.", c.M.Erro);
            c.EscolherLote("seiva_celeste", 1);
            c.ConsentItemEntrega(true);
            c.ConsentItemRegras(true);
            c.ComprarItem();
            c.EscolherRecarga(50);
            c.Recarregar();
            Assert.Equal(("", 12550L, n), (c.M.Modal, c.M.CarteiraCents, c.M.Historico.Count));
        }

        private static int Numero(string trecho)
        {
            // The last matching element is used, unlike the First lookup in Passo5Comunidade.
            var linha = UnityStandIn.Tela.Texto().Split('\n').Last(l => l.StartsWith("[") && l.Contains(trecho));
            return int.Parse(Regex.Match(linha, @"^\[(\d+)\]").Groups[1].Value);
        }

        private static void Clicar(string trecho)
        {
            UnityStandIn.Tela.Clicar(Numero(trecho));
            Player.Frame();
        }

        [Fact]
        public void NaTela_semDeclaracaoRecusa_comAsDuasCompraComPontosEMostraOSucesso()
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            new GameObject("L").AddComponent<LauncherApp>().MontarParaTeste("loja", null);
            Player.Frame();
            // A points bundle is picked on screen, and the tax line shows 0 % for it.
            Clicar("+200 pontos");
            Assert.Contains("Impostos incluídos: R$ 0,00 (0 %, Brasil)", UnityStandIn.Tela.Texto());
            Clicar("Usar meus Pontos");
            // Only the waiver declaration is ticked first, so Comprar must ask for both
            // declarations before the rules one is added.
            Clicar("renuncio ao direito");
            Clicar("Comprar");
            Assert.Contains("Marque as duas declarações para comprar.", UnityStandIn.Tela.Texto());
            Clicar("Li e aceito");
            Clicar("Comprar");
            string tela = UnityStandIn.Tela.Texto();
            Assert.Contains("COMPRA CONCLUÍDA", tela);
            Assert.Contains("Os cristais e 200 pontos chegam a Aurélia", tela);
            Clicar("Ver histórico");
            tela = UnityStandIn.Tela.Texto();
            // "Ver histórico" closes the success modal and shows the history with its method
            // column.
            Assert.DoesNotContain("COMPRA CONCLUÍDA", tela);
            Assert.Contains("MÉTODO", tela);
            Assert.Contains("Pontos Quanera", tela);
            Assert.Equal(0, Player.Excecoes);
        }
    }
}
