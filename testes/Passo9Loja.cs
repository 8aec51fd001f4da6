/*
 * Exercises the store, account and history conversions through the real source. Entrar builds on
 * Passo8Entrada.Iniciar and waits until the app is shown and idle. Loja also opens the crystals
 * tab and hands the server back through a one-slot array, so finally can stop it. Comprar sets the
 * package, payment options and both consents before buying. The last two tests call static
 * conversions on FonteServidor without a server.
 */
using System;
using Quanera.Launcher.Integrations;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Servidor = ServidorQuanera.Servidor;
using UnityStandIn;
using Xunit;
using static Quanera.Testes.Passo8Entrada;

namespace Quanera.Testes
{
    /// <summary>Passo 9: as páginas da loja, conta, fórum e suporte pela fonte real, com o servidor substituto.</summary>
    [Collection("Unity")]
    public class Passo9Loja
    {
        /// <summary>O servidor numa porta livre e o Controlador sobre FonteServidor, já na conta pedida.</summary>
        internal static (Controlador, Servidor) Entrar(string email, string senha)
        {
            var (c, s, _, _) = Passo8Entrada.Iniciar();
            c.Entrar(email, senha, false);
            // The model's error becomes the assertion message, so a failed login reports its
            // reason.
            Assert.True(Player.RodarAte(() => c.M.Tela == Quanera.Launcher.Nucleo.Tela.App && !c.M.Ocupado, 15), c.M.Erro);
            return (c, s);
        }

        internal static Controlador Loja(Servidor[] guardar, string email = "voce@mail.example", string senha = "quanera123")
        {
            var (c, s) = Entrar(email, senha);
            // Loja returns only the controller, so the server goes out through the caller's array
            // to be stopped in finally.
            guardar[0] = s;
            c.IrLoja(AbaLoja.Cristais);
            // Waits for both packages and characters, since a purchase needs both loaded.
            Esperar(() => c.M.Pacotes.Count > 0 && c.M.Personagens.Count > 0);
            return c;
        }

        /// <summary>
        /// Both consents are always set to true. The purchase finishes asynchronously, so callers
        /// wait on the model afterwards.
        /// </summary>
        internal static void Comprar(Controlador c, string pacote, bool carteira, bool pontos = false)
        {
            c.EscolherPacote(pacote);
            c.UsarCarteira(carteira);
            c.UsarPontosQuanera(pontos);
            c.ConsentEntrega(true);
            c.ConsentRegras(true);
            c.ComprarCristais();
        }

        [Fact]
        public void Carteira_pagaNaMoedaDaConta_ouRecusaSemSaldo()
        {
            var s = new Servidor[1];
            var c = Loja(s, "ana@mail.example", "aurelia2024");
            try
            {
                // This account pays in EUR with 2000 cents in the wallet, and package index 1
                // costs 499.
                Assert.Equal(("EUR", 2000L, 499L), (c.M.Moeda, c.M.CarteiraCents, c.M.Pacotes[1].AmountCents));
                Assert.Equal(Formato.Moeda(499, "EUR"), c.M.Pacotes[1].Rotulo);
                Comprar(c, "tier1", true);
                Esperar(() => c.M.Modal == "sucesso");
                var t = c.M.Historico[0];
                // 2000 − 499 leaves 1501. The newest purchase is at index 0 of the history.
                Assert.Equal((1501L, "Carteira", 499L, "EUR", "entregue"), (c.M.CarteiraCents, t.Metodo, t.Cents, t.Moeda, t.Estado));
                c.FecharModal();
                Comprar(c, "tier4", true);
                Esperar(() => !c.M.Ocupado);
                // The balance of 1501 does not cover tier4, so the purchase is refused and nothing
                // is taken.
                Assert.Equal(("Saldo insuficiente na carteira.", 1501L), (c.M.Erro, c.M.CarteiraCents));
            }
            finally { s[0].Parar(); }
        }

        [Fact]
        public void Cartao_abreOCheckoutDeCristaisEItens_eEsperaAteOPagamento()
        {
            var s = new Servidor[1];
            var c = Loja(s);
            try
            {
                Comprar(c, "tier0", false);
                Esperar(() => Player.UltimaUrl != null && c.M.Historico.Count > 0);
                // Card payment opens a URL starting with the Stripe checkout prefix and adds a
                // pending entry at once.
                Assert.StartsWith(ServicoLoja.PrefixoCheckoutStripe, Player.UltimaUrl);
                Assert.Equal(("pendente", "Cartão"), (c.M.Historico[0].Estado, c.M.Historico[0].Metodo));
                // Four frames later the launcher is still busy and shows no success, because it
                // keeps waiting for payment.
                Player.Rodar(4);
                Assert.True(c.M.Ocupado);
                Assert.NotEqual("sucesso", c.M.Modal);
                // The server marks the checkout at that URL as paid, which lets the waiting
                // purchase finish as delivered.
                Assert.True(s[0].MarcarPago(Player.UltimaUrl));
                Esperar(() => c.M.Modal == "sucesso");
                Assert.Equal("entregue", c.M.Historico[0].Estado);
                c.FecharModal();
                c.EscolherLote("seiva_celeste", 5);
                c.ConsentItemEntrega(true);
                c.ConsentItemRegras(true);
                c.ComprarItem();
                Esperar(() => c.M.Historico.Count == 2);
                // The 5-unit item purchase adds a second entry of 4490 cents, still pending since
                // no one pays its checkout.
                Assert.Equal(("Itens", 4490L, "pendente"), (c.M.Historico[0].Item, c.M.Historico[0].Cents, c.M.Historico[0].Estado));
            }
            finally { s[0].Parar(); }
        }

        [Fact]
        public void Recarga_pagaNoCheckout_entraNoSaldo()
        {
            var s = new Servidor[1];
            var c = Loja(s);
            try
            {
                c.IrLoja(AbaLoja.Carteira);
                c.EscolherRecarga(25);
                c.Recarregar();
                Esperar(() => Player.UltimaUrl != null);
                // Before payment, only the checkout opens and the balance stays at 12550.
                Assert.Equal(12550, c.M.CarteiraCents);
                Assert.True(s[0].MarcarPago(Player.UltimaUrl));
                Esperar(() => c.M.Toast.StartsWith("Carteira recarregada"));
                // After payment, the 25 chosen becomes 2500 cents added to the balance.
                Assert.Equal(12550 + 2500, c.M.CarteiraCents);
            }
            finally { s[0].Parar(); }
        }

        [Fact]
        public void OutraConta_recomecaALojaNaSuaMoedaSemAsEscolhasDaAnterior()
        {
            var s = new Servidor[1];
            var c = Loja(s, "ana@mail.example", "aurelia2024");
            try
            {
                c.EscolherPacote("tier1");
                c.UsarCarteira(true);
                c.ConsentEntrega(true);
                // Signing into another account clears the package, wallet choice and consent set
                // before.
                Passo8Entrada.Entrar(c, "voce@mail.example", "quanera123");
                c.IrLoja(AbaLoja.Cristais);
                Esperar(() => c.M.Pacotes.Count > 0);
                // The other account's store is in BRL, with its first package at 490.
                Assert.Equal(("BRL", 490L, "", false, false), (c.M.Moeda, c.M.Pacotes[0].AmountCents, c.M.PacoteEscolhido, c.M.PagarComCarteira, c.M.ConsentEntrega));
            }
            finally { s[0].Parar(); }
        }

        [Fact]
        public void Pontos_pagamTudo_semCheckout()
        {
            var s = new Servidor[1];
            var c = Loja(s);
            try
            {
                Comprar(c, "tier0", false, true);
                Esperar(() => c.M.Modal == "sucesso");
                Assert.Null(Player.UltimaUrl);
                // Points cover the whole price: 2400 − 490 leaves 1910, no checkout URL opens, and
                // the entry records 0 cents.
                Assert.Equal((2400L - 490, "Pontos Quanera", 0L), (c.M.PontosQuanera, c.M.Historico[0].Metodo, c.M.Historico[0].Cents));
            }
            finally { s[0].Parar(); }
        }

        [Fact]
        public void Codigo_resgatadoUmaVez()
        {
            var (c, s) = Entrar("bruno@mail.example", "bruno2024");
            try
            {
                c.IrPara(Pagina.Conta);
                Esperar(() => c.M.PontosQuanera == 150);
                // The code is sent with surrounding spaces and accepted, adding 500 to the 150
                // points: 650.
                c.ResgatarCodigo(" bemvindo ");
                Esperar(() => c.M.Toast.StartsWith("Código resgatado"));
                Assert.Equal(650, c.M.PontosQuanera);
                Assert.Contains("500", c.M.Toast);
                // The same code in upper case is refused because it was already redeemed, and the
                // points stay at 650.
                c.ResgatarCodigo("BEMVINDO");
                Esperar(() => c.M.Erro != "");
                Assert.Equal(("Código inválido.", 650L), (c.M.Erro, c.M.PontosQuanera));
            }
            finally { s.Parar(); }
        }

        [Fact]
        public void Senha_atualErradaRecusada_certaTroca()
        {
            var (c, s) = Entrar("bruno@mail.example", "bruno2024");
            try
            {
                c.AbrirTrocarSenha();
                c.TrocarSenha("errada99", "novasenha1");
                Esperar(() => !c.M.Ocupado);
                // A wrong current password leaves the senha modal open with the error.
                Assert.Equal(("A senha atual está incorreta.", "senha"), (c.M.Erro, c.M.Modal));
                c.TrocarSenha("bruno2024", "novasenha1");
                Esperar(() => c.M.Modal == "");
                // The right one closes the modal, and the server now stores the new password.
                Assert.Equal(("novasenha1", "Senha alterada."), (s.Achar("bruno@mail.example").Senha, c.M.Toast));
            }
            finally { s.Parar(); }
        }

        [Theory]
        [InlineData(123456, "BRL")]
        [InlineData(-2201, "EUR")]
        public void Historico_valorLidoDoRotuloDoPreco(long cents, string moeda)
        {
            // The price label is built with RotuloPrecoPhp, and TransacaoDe reads cents and
            // currency back from it, including negative values. The date string is read as UTC.
            var t = FonteServidor.TransacaoDe(new ItemHistorico
            {
                RotuloPreco = CorrespondenciaCompra.RotuloPrecoPhp(cents, moeda), Data = "2025-01-31 18:00:00",
                Tipo = EstadosCompra.TipoRecarga, Origem = "stripe", Estado = EstadosCompra.Falhou,
            });
            Assert.Equal((cents, moeda, "Recarga da carteira", "Cartão", "falhou"), (t.Cents, t.Moeda, t.Item, t.Metodo, t.Estado));
            Assert.Equal(new DateTime(2025, 1, 31, 18, 0, 0, DateTimeKind.Utc), t.Data);
        }

        [Fact]
        public void RecusasDoServidor_viramOsCodigosQueAsPaginasMostram()
        {
            // Each page shows API codes, so server refusals are mapped to them; a missing thread
            // or ticket maps to RespostaInvalida.
            Assert.Equal(CodigosApi.ConsentimentoExigido, FonteServidor.CodigoLoja(CodigosApi.ConsentimentoDesatualizado));
            Assert.Equal(CodigosApi.PedidoFechado, FonteServidor.CodigoForum("thread_locked"));
            Assert.Equal(CodigosApi.RespostaInvalida, FonteServidor.CodigoForum("thread_not_found"));
            Assert.Equal(CodigosApi.CompraNaoEncontrada, FonteServidor.CodigoSuporte("purchase_not_found"));
            Assert.Equal(CodigosApi.RespostaInvalida, FonteServidor.CodigoSuporte("ticket_not_found"));
        }
    }
}
