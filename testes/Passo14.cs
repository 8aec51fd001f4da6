/*
 * Runs the launcher's full scene, LauncherApp, over the source and server from
 * Passo8Entrada.Iniciar, and checks the rendered screen text. App swaps
 * LauncherApp.FabricaFonteServidor for a factory returning that source only while the component is
 * added. It then reads the private controller field and signs in before returning the controller
 * and the server. Each scene test stops the server in finally. Passo14Compartilhado checks
 * character name validation, the locale overlay copy and the network channel choice, with no
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Quanera.Launcher.Nucleo;
using Quanera.Shared;
using UnityEngine;
using UnityStandIn;
using Xunit;
using static Quanera.Testes.Passo8Entrada;
using Servidor = ServidorQuanera.Servidor;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 14, na tela: o LauncherApp sobre a fonte real de Passo8Entrada.Iniciar.</summary>
    [Collection("Unity")]
    public class Passo14
    {
        private static (Controlador, Servidor) App(string email, string senha, Action<Servidor> antes = null)
        {
            var (_, s, f, _) = Iniciar(antes);
            var fabrica = LauncherApp.FabricaFonteServidor;
            // The factory is static. It is replaced only around AddComponent and put back at once,
            // so later LauncherApp instances use the usual factory.
            LauncherApp.FabricaFonteServidor = () => f;
            var app = new GameObject("L").AddComponent<LauncherApp>();
            LauncherApp.FabricaFonteServidor = fabrica;
            // The controller sits in the private instance field _c and is read by reflection.
            // Renaming that field breaks every scene test here.
            var c = (Controlador)typeof(LauncherApp).GetField("_c", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            Esperar(() => c.M.Tela == Tela.Login);
            c.Entrar(email, senha, false);
            // Sign-in counts as done only once the app screen shows and the model is no longer
            // busy.
            Esperar(() => c.M.Tela == Tela.App && !c.M.Ocupado);
            return (c, s);
        }

        private static string Texto() => UnityStandIn.Tela.Texto();

        [Fact]
        public void Forum_aImagemSeMostraReduzida_aAusenteFicaPendente()
        {
            var (c, s) = App("voce@mail.example", "quanera123");
            try
            {
                c.IrPara(Pagina.Comunidade);
                Esperar(() => c.M.Topicos.Count > 0);
                c.AbrirTopico(3);
                // The forum draws an image as a text marker with its source size and its shown
                // size. Here 640×480 is shown at 560×420, a scale of 0.875.
                Esperar(() => Texto().Contains("[imagem 640×480 em 560×420]"));
                c.ResponderTopico("Sem mapa: [img]https://gamesite.example/assets/guias/nao-existe.png[/img]");
                Esperar(() => Texto().Contains("Sem mapa:") && Texto().Contains("[imagem"));
                // An extra run gives the reply's image time to load. Exactly one marker must
                // remain, so the missing image stays pending and never gets a marker.
                Player.Rodar(1);
                Assert.Single(Regex.Matches(Texto(), @"\[imagem "));
            }
            finally { s.Parar(); }
        }

        [Fact]
        public void Loja_oResumoMostraOImpostoIncluido()
        {
            var (c, s) = App("ana@mail.example", "aurelia2024");
            try
            {
                c.IrLoja(AbaLoja.Cristais);
                Esperar(() => c.M.Itens.Count > 0);
                c.EscolherPacote("tier1");
                // One frame redraws the screen so the summary reflects the chosen pack.
                Player.Frame();
                Assert.Contains("Impostos incluídos: 0,84 € (20 %, França)", Texto());
                c.IrLoja(AbaLoja.Itens);
                c.EscolherLote("seiva_celeste", 1);
                Player.Frame();
                // For a crystal pack the tax line names the rate and the country. For an item
                // batch it names only the country.
                Assert.Contains("Impostos incluídos: 0,34 € (França)", Texto());
            }
            finally { s.Parar(); }
        }

        [Fact]
        public void ServidorFechado_aLojaFechadaRecusaACompra()
        {
            // Starts the server with the options of port 5080 and --fechado, so the game reports
            // as closed.
            var (c, s) = App("voce@mail.example", "quanera123", x => ServidorQuanera.Program.Opcoes(x, new[] { "5080", "--fechado" }));
            try
            {
                Esperar(() => c.M.EstadoJogo == EstadoJogo.Fechado);
                c.IrLoja(AbaLoja.Cristais);
                Esperar(() => c.M.Pacotes.Count > 0);
                Assert.Contains("As compras estão fechadas no momento. Volte mais tarde.", Texto());
                c.EscolherPacote("tier0");
                // Both consents are given, so the closed game is the only reason left to refuse
                // the purchase.
                c.ConsentEntrega(true);
                c.ConsentRegras(true);
                c.ComprarCristais();
                Esperar(() => !c.M.Ocupado);
                // The server's refusal reaches the model as the short error, and no purchase is
                // recorded in the history.
                Assert.Equal(("As compras estão fechadas no momento.", 0), (c.M.Erro, c.M.Historico.Count));
            }
            finally { s.Parar(); }
        }
    }

    public class Passo14Compartilhado
    {
        [Fact]
        public void NomPersonagem_recusaCurtoLongoEspacoDuploSimboloENaoLatino()
        {
            // Outer spaces are trimmed, and an e followed by a combining acute accent comes back
            // as a single accented letter in the out value.
            Assert.True(NomPersonagem.Valide("  Aure\u0301lia ", out var propre));
            Assert.Equal("Aurélia", propre);
            // Each of these is refused: too short, over 16 characters, a double space, a symbol,
            // and non-Latin letters.
            foreach (var nome in new[] { "Al", "Nome-Comprido-Demais", "Ana  Maria", "Ana!", "Алиса" })
                Assert.False(NomPersonagem.Valide(nome), nome);
            Assert.Contains("de 3 a 16 letras", NomPersonagem.Explicacao());
        }

        [Fact]
        public void LocaleOverlay_aBaseSoSeCopiaComOutroIdioma()
        {
            var ativo = new Dictionary<string, string>();
            var copia = new Dictionary<string, string>();
            // With all three language arguments equal, Put adds nothing to the copy dictionary.
            LocaleOverlay.Put(ativo, copia, "pt_BR", "pt_BR", "pt_BR", "ok", "Certo");
            Assert.Empty(copia);
            LocaleOverlay.Put(ativo, copia, "pt_BR", "en", "pt_BR", "ok", "Certo");
            LocaleOverlay.Put(ativo, copia, "en", "en", "pt_BR", "ok", "OK");
            // TryBase returns the copied pt_BR text while the active dictionary keeps the en text.
            // An empty key finds nothing.
            Assert.True(LocaleOverlay.TryBase(ativo, copia, "en", "pt_BR", "ok", out var v));
            Assert.Equal(("Certo", "OK"), (v, ativo["ok"]));
            Assert.False(LocaleOverlay.TryBase(ativo, copia, "en", "pt_BR", "", out v));
            // When the first two languages match, TryBase answers from the active dictionary
            // instead of the copy.
            Assert.True(LocaleOverlay.TryBase(ativo, copia, "pt_BR", "pt_BR", "ok", out v) && v == "OK");
        }

        [Fact]
        public void CanauxReseau_soPosEWorldVaoNoVolatil()
        {
            foreach (var canal in new[] { "pos", "world", "Pos", "chat", null })
                Assert.Equal(canal == "pos" || canal == "world" ? CanauxReseau.Volatil : CanauxReseau.Fiable, CanauxReseau.CanalDe(canal));
        }
    }
}
