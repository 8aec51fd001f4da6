/*
 * Tests the launcher's account page, settings, uninstall and language switch in two ways. One
 * drives a Controlador fed by a FonteDemonstracao directly. The other mounts a LauncherApp scene,
 * reads the screen as text through Tela and clicks elements by label with Usar. Both ways share
 * the current language in L and the Player state, so Dispose resets pt_BR and restarts Player
 * after each test. The Unity collection keeps these tests from running in parallel with others in
 * it.
 */
using System;
using System.Linq;
using System.Threading;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Nucleo;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>A página da conta, os ajustes, a desinstalação e a troca de idioma (Passo 6).</summary>
    [Collection("Unity")]
    public class Passo6Conta : IDisposable
    {
        public void Dispose()
        {
            L.Definir("pt_BR");
            Player.Reiniciar();
        }

        /// <summary>
        /// Builds a controller on the demo source, starts it, picks the first account and opens the
        /// Conta page. Passing the same FonteDemonstracao in lets a test read back what the
        /// controller saved.
        /// </summary>
        private static Controlador NaConta(FonteDemonstracao f)
        {
            var c = new Controlador(null, f);
            c.Iniciar(true);
            c.EscolherConta(c.M.Contas[0]);   // voce@mail.example, senha quanera123
            c.IrPara(Pagina.Conta);
            return c;
        }

        /// <summary>
        /// Resets Player, turns TempoReal off, mounts the named scene and advances 2/60 of a second
        /// so the capture coroutine's second application runs, then returns the screen text.
        /// </summary>
        private static string Tela(string cena)
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            new GameObject("L").AddComponent<LauncherApp>().MontarParaTeste(cena, null);
            // Start's capture coroutine applies the scene again on the second frame; then it only waits.
            Player.Rodar(2 / 60.0);
            return UnityStandIn.Tela.Texto();
        }

        /// <summary>Clica (ou escreve em) o último elemento cuja linha é exatamente "[n] rotulo", e roda um quadro.</summary>
        private static void Usar(string rotulo, string texto = null)
        {
            // Interactive elements appear as '[n] label' lines, and the last line whose label
            // equals rotulo exactly is chosen. For '[7] [ ] Iniciar com o Windows', the first '] '
            // ends the index, so the label is '[ ] Iniciar com o Windows' and n is 7. Last throws
            // when nothing matches, which fails the test.
            var linha = UnityStandIn.Tela.Texto().Split('\n').Last(l => l.StartsWith("[") && l.Substring(l.IndexOf("] ") + 2) == rotulo);
            int n = int.Parse(linha.Substring(1, linha.IndexOf(']') - 1));
            if (texto == null) UnityStandIn.Tela.Clicar(n); else UnityStandIn.Tela.Escrever(n, texto);
            // One frame lets the click or typed text take effect before the next screen read.
            Player.Frame();
        }

        [Fact]
        public void Troca_de_senha_recusa_a_atual_errada_e_aceita_a_certa()
        {
            var c = NaConta(new FonteDemonstracao());
            Assert.Equal(3, c.M.Personagens.Count);
            c.AbrirTrocarSenha();
            // A wrong current password keeps the 'senha' modal open with an error, and the right
            // one closes it with a toast.
            c.TrocarSenha("errada", "outra-senha");
            Assert.Equal("senha", c.M.Modal);
            Assert.Equal("A senha atual está incorreta.", c.M.Erro);
            c.TrocarSenha("quanera123", "outra-senha");
            Assert.Equal("", c.M.Modal);
            Assert.Equal("Senha alterada.", c.M.Toast);
            // The old password is now refused, which shows the change was stored.
            c.AbrirTrocarSenha();
            c.TrocarSenha("quanera123", "terceira");
            Assert.Equal("A senha atual está incorreta.", c.M.Erro);
        }

        [Fact]
        public void Codigo_se_resgata_uma_vez_e_desconhecido_e_recusado()
        {
            var c = NaConta(new FonteDemonstracao());
            long antes = c.M.PontosQuanera;
            // Surrounding spaces are trimmed before matching. The later upper-case try is refused
            // and adds no points, so the balance stays at one credit of 500.
            c.ResgatarCodigo(" bemvindo ");
            Assert.Equal("", c.M.Erro);
            Assert.Equal(antes + 500, c.M.PontosQuanera);
            c.ResgatarCodigo("BEMVINDO");
            Assert.Equal("Código inválido.", c.M.Erro);
            c.ResgatarCodigo("NAOEXISTE");
            Assert.Equal("Código inválido.", c.M.Erro);
            Assert.Equal(antes + 500, c.M.PontosQuanera);
        }

        [Fact]
        public void Cada_ajuste_chega_a_SalvarPreferencias()
        {
            var f = new FonteDemonstracao();
            var c = NaConta(f);
            // Option index 2 in the list Sem limite, 10, 5 and 1 MB/s is saved as 5 MiB per
            // second.
            c.DefinirLimite(2);
            Assert.Equal(5 * PreferenciasLauncher.MiB, f.PreferenciasSalvas.LimiteBytesPorSegundo);
            c.DefinirAcaoAoJogar(AcaoAoJogar.Fechar);
            c.DefinirIniciarComWindows(true);
            c.DefinirAtualizarAutomaticamente(false);
            Assert.Equal(AcaoAoJogar.Fechar, f.PreferenciasSalvas.AcaoAoJogar);
            Assert.True(f.PreferenciasSalvas.IniciarComWindows);
            Assert.False(f.PreferenciasSalvas.AtualizarAutomaticamente);
            // Fora do Windows o diálogo de pastas não existe: nada é escolhido, a pasta fica.
            string pasta = c.M.Preferencias.PastaInstalacao;
            // The folder result arrives later, so the toast is polled for up to 20 seconds before
            // checking that the folder is unchanged.
            c.EscolherPastaJogo();
            Assert.True(SpinWait.SpinUntil(() => c.M.Toast == "Nenhuma pasta escolhida.", 20000));
            Assert.Equal(pasta, c.M.Preferencias.PastaInstalacao);
        }

        [Fact]
        public void Ajuste_aparece_na_hora()
        {
            // A checkbox click, a tab switch, a dropdown pick and a return to Geral must show both
            // changes without remounting the scene.
            Assert.Contains("[ ] Iniciar com o Windows", Tela("config"));
            Usar("[ ] Iniciar com o Windows");
            Usar("Jogo");
            // Writing an option's text into the dropdown element selects that option.
            Usar("Sem limite ▾ {Sem limite | 10 MB/s | 5 MB/s | 1 MB/s}", "5 MB/s");
            string tela = UnityStandIn.Tela.Texto();
            Assert.Contains("5 MB/s ▾", tela);
            Assert.Contains("Preferências salvas.", tela);
            Usar("Geral");
            Assert.Contains("[x] Iniciar com o Windows", UnityStandIn.Tela.Texto());
        }

        [Fact]
        public void Desinstalar_pergunta_antes_e_volta_a_Instalar()
        {
            // Cancel keeps the game and its uninstall button. Confirming closes the prompt and
            // shows the uninstalled message.
            Assert.Contains("Desinstalar o Quanera?", Tela("desinstalar"));
            Usar("Cancelar");
            Assert.Contains("Desinstalar o jogo", UnityStandIn.Tela.Texto());
            Usar("Desinstalar o jogo");
            Usar("Desinstalar");
            string tela = UnityStandIn.Tela.Texto();
            Assert.DoesNotContain("Desinstalar o Quanera?", tela);
            Assert.Contains("Quanera foi desinstalado.", tela);
        }

        [Fact]
        public void Troca_de_idioma_reconstroi_a_tela()
        {
            // The troca-idioma scene switches to Spanish and the rebuilt screen shows Spanish
            // labels, while the login@en scene shows English text.
            string tela = Tela("troca-idioma");
            Assert.Equal("es", L.Atual);
            Assert.Contains("Mi cuenta", tela);
            Assert.Contains("Tienda", tela);
            Assert.Contains("Sign in with another account", Tela("login@en"));
        }
    }
}
