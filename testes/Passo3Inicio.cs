/*
 * Tests the home page after login. It covers the rotating highlights and what opening them does,
 * the cards, the state machine behind the Play button, which servers each account may see and
 * pick, and the social links per language. Most tests call a Controlador on FonteDemonstracao
 * through the Entrar helper, which asserts landing on the App screen at Pagina.Inicio. The last
 * test runs a real LauncherApp frame by frame and reads its private "_c" controller by reflection,
 * so renaming that field breaks it.
 */
using System.Reflection;
using Quanera.Launcher.Nucleo;
using Quanera.Shared;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 3: a página inicial (vitrine, cartões, botão Jogar, servidores, redes).</summary>
    [Collection("Unity")]
    public class Passo3Inicio
    {
        private static Controlador Entrar(string email, string senha)
        {
            var c = new Controlador(null, new FonteDemonstracao());
            c.Iniciar(true);
            c.Entrar(email, senha, false);
            Assert.Equal(Tela.App, c.M.Tela);
            Assert.Equal(Pagina.Inicio, c.M.Pagina);
            return c;
        }

        [Fact]
        public void Vitrine_giraEOsDestaquesAbremPaginaOuTopico()
        {
            var c = Entrar("ana@mail.example", "aurelia2024");
            var m = c.M;
            int n = m.Destaques.Count;
            Assert.True(n > 1);
            // Starting at 0, i calls to CarrosselProximo give index i % n. With n = 3 the sequence
            // is 1, 2, 0, so the last call checks the wrap back to the start.
            for (int i = 1; i <= n; i++)
            {
                c.CarrosselProximo();
                Assert.Equal(i % n, m.DestaqueAtual);
            }
            // FindIndex returns the first highlight whose Destino is the shop. It returns -1 if
            // there is none, and the later page assert then fails.
            c.EscolherDestaque(m.Destaques.FindIndex(d => d.Destino == Pagina.Loja));
            c.AbrirDestaque();
            Assert.Equal(Pagina.Loja, m.Pagina);

            c.IrPara(Pagina.Inicio);
            // A highlight with Topico > 0 opens the community page on that topic instead of on a
            // page of its own.
            int t = m.Destaques.FindIndex(d => d.Topico > 0);
            long topico = m.Destaques[t].Topico;
            c.EscolherDestaque(t);
            c.AbrirDestaque();
            Assert.Equal(Pagina.Comunidade, m.Pagina);
            Assert.Equal(topico, m.Topico.Id);
        }

        [Fact]
        public void Cartao_abreASuaPagina()
        {
            var c = Entrar("ana@mail.example", "aurelia2024");
            c.AbrirCartao(c.M.Cartoes.FindIndex(k => k.Destino == Pagina.Suporte));
            Assert.Equal(Pagina.Suporte, c.M.Pagina);
        }

        [Fact]
        public void Jogar_pausaEContinuaNoMeioDoDownload_eDepoisJoga()
        {
            var c = Entrar("bruno@mail.example", "bruno2024");
            var m = c.M;
            // This demo account starts without the game installed, so the first press starts a
            // download.
            Assert.Equal(EstadoJogo.Instalar, m.EstadoJogo);
            c.BotaoJogar();
            Assert.Equal(EstadoJogo.Baixando, m.EstadoJogo);
            m.Progresso = 40;   // LauncherApp.Update anda o progresso
            c.BotaoJogar();
            Assert.Equal(EstadoJogo.Pausado, m.EstadoJogo);
            c.BotaoJogar();
            Assert.Equal(EstadoJogo.Baixando, m.EstadoJogo);
            // Pausing and resuming keeps the progress already made instead of restarting at 0.
            Assert.Equal(40, m.Progresso);

            m.EstadoJogo = EstadoJogo.Pronto;
            c.VerificarArquivos();
            Assert.Equal(EstadoJogo.Verificando, m.EstadoJogo);
            // A verification that is paused and resumed returns to Verificando, not to Baixando.
            c.PausarJogo(true);
            c.PausarJogo(false);
            Assert.Equal(EstadoJogo.Verificando, m.EstadoJogo);

            m.EstadoJogo = EstadoJogo.Pronto;
            c.BotaoJogar();
            Assert.Equal(EstadoJogo.Jogando, m.EstadoJogo);
            Assert.Equal("s1", m.ServidorId);
            // The open game belongs to the account: another account may play.
            c.TrocarConta(m.Contas.Find(k => k.Email == "ana@mail.example"));
            Assert.Equal(EstadoJogo.Pronto, m.EstadoJogo);
        }

        /// <summary>
        /// Each row gives a state, the label AcaoJogar returns for it, and the state after one
        /// press. The two rows with an empty label show that pressing does nothing in those states.
        /// </summary>
        [Theory]
        [InlineData(EstadoJogo.Instalar, "Instalar", EstadoJogo.Baixando)]
        [InlineData(EstadoJogo.Erro, "Tentar de novo", EstadoJogo.Baixando)]
        [InlineData(EstadoJogo.Verificando, "Pausar", EstadoJogo.Pausado)]
        [InlineData(EstadoJogo.Pronto, "Jogar", EstadoJogo.Jogando)]
        [InlineData(EstadoJogo.Jogando, "", EstadoJogo.Jogando)]
        [InlineData(EstadoJogo.Fechado, "", EstadoJogo.Fechado)]
        public void BotaoJogar_cadaEstadoOfereceASuaAcao(EstadoJogo antes, string acao, EstadoJogo depois)
        {
            var c = Entrar("bruno@mail.example", "bruno2024");
            c.M.EstadoJogo = antes;
            Assert.Equal(acao, Controlador.AcaoJogar(antes));
            c.BotaoJogar();
            Assert.Equal(depois, c.M.EstadoJogo);
        }

        /// <summary>
        /// A player sees s1 and s2, AcessoPbe == true adds pbe, staff adds teste, and gm with
        /// access gets both. Picking pbe without access leaves the current server on s1.
        /// </summary>
        [Theory]
        [InlineData("player", null, "s1,s2")]
        [InlineData("player", true, "s1,s2,pbe")]
        [InlineData("staff", false, "s1,s2,teste")]
        [InlineData("gm", true, "s1,s2,teste,pbe")]
        public void Servidores_cadaContaVeSoOsSeus(string papel, bool? pbe, string ids)
        {
            var c = Entrar("bruno@mail.example", "bruno2024");
            c.M.ContaAtiva.Papel = papel;
            c.M.ContaAtiva.AcessoPbe = pbe;
            Assert.Equal(ids, string.Join(",", c.ServidoresVisiveis().ConvertAll(s => s.Id)));
            c.EscolherServidor("pbe");
            Assert.Equal(pbe == true ? "pbe" : "s1", c.ServidorAtual().Id);
        }

        [Fact]
        public void Servidores_oPbeEntraNoPbeEJoga_eOEmManutencaoNaoSeEscolhe()
        {
            var c = Entrar("ana@mail.example", "aurelia2024");
            var m = c.M;
            c.AlternarServidores();
            Assert.True(m.Servidores);
            c.EscolherServidor("s2");
            // Choosing s2 is ignored and the server stays s1. Choosing pbe switches to it, marks
            // the account as Pbe and closes the list.
            Assert.Equal("s1", c.ServidorAtual().Id);
            c.EscolherServidor("pbe");
            Assert.Equal("pbe", m.ServidorId);
            Assert.True(m.ContaAtiva.Pbe);
            Assert.False(m.Servidores);
            m.EstadoJogo = EstadoJogo.Pronto;
            c.Jogar();
            Assert.Equal(EstadoJogo.Jogando, m.EstadoJogo);
        }

        [Fact]
        public void Redes_abremOLinkDoIdioma()
        {
            // Player is reset so that UltimaUrl can only come from this test's clicks.
            Player.Reiniciar();
            var c = Entrar("ana@mail.example", "aurelia2024");
            c.M.Idioma = "en";
            c.AbrirRede("youtube");
            Assert.Equal(RedesComunidade.YouTubeEn, Player.UltimaUrl);
            c.M.Idioma = "pt_BR";
            c.AbrirRede("youtube");
            Assert.Equal(RedesComunidade.YouTubeBr, Player.UltimaUrl);
        }

        [Fact]
        public void NaTela_aVitrineGira_eOJogoBaixaAtePronto()
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            // The static factory is saved and restored in finally so that clearing it for the demo
            // data does not leak into other tests.
            var fabrica = LauncherApp.FabricaFonteServidor;
            LauncherApp.FabricaFonteServidor = null;
            try
            {
                var app = new GameObject("L").AddComponent<LauncherApp>();
                // The controller is private to LauncherApp. Reading it through reflection lets the
                // test drive the model while the screen still renders each frame.
                var c = (Controlador)typeof(LauncherApp).GetField("_c", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                Assert.True(Player.RodarAte(() => c.M.Tela == Tela.Login, 5));
                c.EscolherConta(c.M.Contas[0]);
                Player.Frame();
                Assert.Contains(c.M.Destaques[0].Titulo, UnityStandIn.Tela.Texto());
                // After 7.5 of player time the carousel has advanced exactly once, from index 0 to
                // 1.
                Player.Rodar(7.5);
                Assert.Equal(1, c.M.DestaqueAtual);
                Assert.Contains(c.M.Destaques[1].Titulo, UnityStandIn.Tela.Texto());

                c.BotaoJogar();
                Player.Rodar(3);
                Assert.Contains("% concluído", UnityStandIn.Tela.Texto());
                // The download runs through LauncherApp updates over player time. Reaching Pronto
                // within 10 shows that the screen keeps advancing the progress on its own.
                Assert.True(Player.RodarAte(() => c.M.EstadoJogo == EstadoJogo.Pronto, 10));
                c.BotaoJogar();
                Player.Frame();
                Assert.Equal(EstadoJogo.Jogando, c.M.EstadoJogo);
                Assert.Contains("Em jogo", UnityStandIn.Tela.Texto());
                Assert.Equal(0, Player.Excecoes);
            }
            finally { LauncherApp.FabricaFonteServidor = fabrica; }
        }
    }
}
