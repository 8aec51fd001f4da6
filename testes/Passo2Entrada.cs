/*
 * Drives the launcher's entry flow in two ways. Some tests add LauncherApp to a GameObject, then
 * read and click the rendered text through UnityStandIn.Tela while advancing Player frame by
 * frame. Others call a Controlador built on FonteDemonstracao directly and inspect its model M.
 * The screen helpers find elements by their "[n] label" lines, so they depend on that text format.
 * Membership in the xUnit "Unity" collection keeps these classes from running in parallel, because
 * they share the static Player, Tela and L state, and Dispose resets Player after each test.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Quanera.Launcher.Nucleo;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 2: o splash, a entrada e as suas vistas, a barra de título e o menu da conta.</summary>
    [Collection("Unity")]
    public class Passo2Entrada : IDisposable
    {
        /// <summary>
        /// Player is static, so each test would otherwise inherit the previous test's frames, URLs
        /// and exception count.
        /// </summary>
        public void Dispose() { Player.Reiniciar(); }

        private static string Texto() => UnityStandIn.Tela.Texto();

        /// <summary>O LauncherApp como o player o cria, com os dados de demonstração.</summary>
        private static void Abrir()
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            // FabricaFonteServidor is static, and it is cleared before the component is created so
            // the new LauncherApp runs on the demonstration data.
            LauncherApp.FabricaFonteServidor = null;
            new GameObject("L").AddComponent<LauncherApp>();
        }

        /// <summary>Clica no primeiro elemento "[n] …" cuja linha começa com o rótulo, e roda um quadro.</summary>
        private static void Clicar(string rotulo)
        {
            // Multiline makes ^ match at every line start, and Regex.Escape lets labels with "▾"
            // or punctuation match literally. Only the first matching line is used, so a label
            // that is a prefix of another label matches whichever comes first on screen.
            var m = Regex.Match(Texto(), @"^\[(\d+)\] " + Regex.Escape(rotulo), RegexOptions.Multiline);
            Assert.True(m.Success, rotulo + " ausente em:\n" + Texto());
            UnityStandIn.Tela.Clicar(int.Parse(m.Groups[1].Value));
            Player.Frame();
        }

        private static void Escrever(string placeholder, string texto)
        {
            // Only lines of the exact form "[n] ____ placeholder" match, because "$" requires the
            // placeholder to end the line. Unlike Clicar, this helper runs no frame after writing.
            var m = Regex.Match(Texto(), @"^\[(\d+)\] ____ " + Regex.Escape(placeholder) + "$", RegexOptions.Multiline);
            Assert.True(m.Success, placeholder + " ausente em:\n" + Texto());
            UnityStandIn.Tela.Escrever(int.Parse(m.Groups[1].Value), texto);
        }

        private static Controlador Iniciado()
        {
            // The controller is built with null as its first argument and is started with
            // Iniciar(true). Tests that use it call its methods and read c.M without rendering
            // anything.
            var c = new Controlador(null, new FonteDemonstracao());
            c.Iniciar(true);
            return c;
        }

        [Fact]
        public void SplashChegaAoLogin_ContaSalvaEntra_ETrocaPeloMenu()
        {
            Abrir();
            Player.Frame();
            // One frame is enough for the splash text. The saved-account prompt only appears after
            // RodarAte has advanced time, bounded by 5.
            Assert.Contains("Procurando atualizações do launcher…", Texto());
            Assert.True(Player.RodarAte(() => Texto().Contains("Vai continuar como…"), 5));
            Clicar("Continuar");
            Assert.Contains("Aurélia  ▾", Texto());
            Assert.Contains("[1] Início", Texto());
            Clicar("Aurélia  ▾");
            string t = Texto();
            // The search starts after "OUTRAS CONTAS", so the first "Trocar" found belongs to a
            // listed other account rather than to anything above that heading.
            UnityStandIn.Tela.Clicar(int.Parse(Regex.Match(t.Substring(t.IndexOf("OUTRAS CONTAS")), @"\[(\d+)\] Trocar").Groups[1].Value));
            Player.Frame();
            // The home page shows the new account's character, not the previous one's.
            Assert.Contains("Compre cristais para Selene", Texto());
        }

        [Fact]
        public void Entrada_RecusaCampoVazioESenhaErrada()
        {
            Abrir();
            // The result of RodarAte is not asserted here. If the prompt never appears, the assert
            // inside the next Clicar fails and prints the screen text.
            Player.RodarAte(() => Texto().Contains("Vai continuar como…"), 5);
            Clicar("Entrar com outra conta");
            // Submitting with both fields still empty must produce the fill-in message before any
            // credentials are checked.
            Clicar("Iniciar sessão");
            Assert.Contains("Preencha o e-mail e a senha.", Texto());
            Escrever("E-mail", "ana@mail.example");
            Escrever("Senha", "errada");
            Clicar("Iniciar sessão");
            Assert.Contains("E-mail ou senha incorretos.", Texto());
            // "[1] Início" only exists inside the app, so its absence shows the wrong password
            // kept the user on the entry screen.
            Assert.DoesNotContain("[1] Início", Texto());
        }

        [Fact]
        public void CodigoDoDispositivo_ReenvioContaECodigoCertoEntra()
        {
            Abrir();
            Player.RodarAte(() => Texto().Contains("Vai continuar como…"), 5);
            Clicar("Entrar com outra conta");
            Escrever("E-mail", "codigo@mail.example");
            Escrever("Senha", "codigo123");
            Clicar("Iniciar sessão");
            // This demo account's login goes to the device-code view instead of straight into the
            // app, and that view starts a 30 s resend countdown.
            Assert.Contains("Reenviar código em 30 s", Texto());
            // The countdown runs on the wall clock.
            Thread.Sleep(1100);
            Player.Frame();
            // After about 1.1 s of wall time and one frame, the countdown must have dropped from
            // 30. The pattern accepts anything from 20 to 29.
            Assert.Matches(@"Reenviar código em 2\d s", Texto());
            Escrever("Código", "111111");
            Clicar("Verificar");
            Assert.Contains("Código inválido.", Texto());
            // Element 1 is written directly rather than found through Escrever's placeholder
            // lookup.
            UnityStandIn.Tela.Escrever(1, FonteDemonstracao.CodigoDispositivo);
            Clicar("Verificar");
            Assert.Contains("Yara  ▾", Texto());
        }

        [Fact]
        public void ReenvioDoCodigo_SoDepoisDaContagem()
        {
            var c = Iniciado();
            c.Entrar("codigo@mail.example", "codigo123", false);
            Assert.Equal(VistaLogin.Dispositivo, c.M.Vista);
            string codigo = null;
            // Asked right after the device view opens, before the countdown has run, the demo
            // source answers MuitasTentativas through the first callback argument.
            c.Fonte.ReenviarCodigoDispositivo(c.M, "codigo@mail.example", "codigo123", false, (r, s) => codigo = r);
            Assert.Equal(Quanera.Launcher.Rede.CodigosApi.MuitasTentativas, codigo);
            // The right code with a wrong password is still refused.
            c.Fonte.VerificarDispositivo(c.M, "codigo@mail.example", "x", FonteDemonstracao.CodigoDispositivo, false, r => codigo = r);
            Assert.Equal(Quanera.Launcher.Rede.CodigosApi.CredenciaisInvalidas, codigo);
            Assert.Equal(Tela.Login, c.M.Tela);
        }

        [Fact]
        public void CriarConta_ExigeAsDeclaracoesEEntra()
        {
            var c = Iniciado();
            // Arguments are email, password, confirmation and two flags. The first call fails on
            // the mismatched confirmation, and the second call, with false in the last flag, fails
            // on the declarations.
            c.CriarConta("nova@mail.example", "segredo123", "segredo12", true, true);
            Assert.Equal("As senhas não coincidem.", c.M.Erro);
            c.CriarConta("nova@mail.example", "segredo123", "segredo123", true, false);
            Assert.Equal("Aceite as declarações obrigatórias para criar a conta.", c.M.Erro);
            c.CriarConta("nova@mail.example", "segredo123", "segredo123", true, true);
            Assert.Equal(Tela.App, c.M.Tela);
            Assert.Equal("nova@mail.example", c.M.ContaAtiva.Email);
            // The new account becomes the active one and is inserted at index 0 of Contas.
            Assert.Same(c.M.ContaAtiva, c.M.Contas[0]);
            c.Sair();
            // An email that differs only by letter case counts as an existing account.
            c.CriarConta("Nova@mail.example", "outra12345", "outra12345", true, true);
            Assert.Equal("Já existe uma conta com este e-mail.", c.M.Erro);
        }

        [Fact]
        public void EsqueciASenha_CodigoENovaSenhaTrocamASenha()
        {
            var c = Iniciado();
            c.MostrarVista(VistaLogin.Esqueci, null);
            c.EsqueciEnviar("voce@mail.example");
            // EtapaEsqueci goes from 0 to 1 once the code is sent. A wrong code keeps it at 1 and
            // sets Erro, and only the right code moves it to 2.
            Assert.Equal(1, c.M.EtapaEsqueci);
            c.EsqueciVerificar("000000");
            Assert.Equal("Código inválido.", c.M.Erro);
            c.EsqueciVerificar(FonteDemonstracao.CodigoEsqueci);
            Assert.Equal(2, c.M.EtapaEsqueci);
            // "curta" has 5 characters, below the minimum of 8 that the error message names.
            c.EsqueciTrocar("curta", "curta");
            Assert.Equal("A senha precisa de pelo menos 8 caracteres.", c.M.Erro);
            c.EsqueciTrocar("novasenha1", "novasenha1");
            Assert.Equal(VistaLogin.Nova, c.M.Vista);
            // The saved session of that account is closed, and only the new password works.
            Assert.False(c.M.Contas[0].TemSessao);
            c.Entrar("voce@mail.example", "quanera123", true);
            Assert.Equal("E-mail ou senha incorretos.", c.M.Erro);
            c.Entrar("voce@mail.example", "novasenha1", true);
            Assert.Equal(Tela.App, c.M.Tela);
        }

        [Fact]
        public void MenuDaConta_TrocaSaiERemove()
        {
            var c = Iniciado();
            var m = c.M;
            c.EscolherConta(m.Contas[0]);
            var voce = m.ContaAtiva;
            c.AlternarMenuConta();
            Assert.True(m.MenuConta);
            c.TrocarConta(m.Contas[1]);
            Assert.Equal("ana@mail.example", m.ContaAtiva.Email);
            Assert.False(m.MenuConta);
            // The other session stays open, so switching back needs no password.
            Assert.True(voce.Conectada);
            c.TrocarConta(voce);
            Assert.Same(voce, m.ContaAtiva);
            // An account with no session asks for its password.
            c.TrocarConta(m.Contas[2]);
            Assert.Equal(Tela.Login, m.Tela);
            Assert.Equal(VistaLogin.Escolhida, m.Vista);
            c.EntrarEscolhida("bruno2024");
            Assert.Equal("bruno@mail.example", m.ContaAtiva.Email);
            // Sair clears ContaAtiva and closes that account's session. Only then is the account
            // removed, through the PedirRemocao modal and ContaARemover.
            c.Sair();
            Assert.Equal(Tela.Login, m.Tela);
            Assert.Null(m.ContaAtiva);
            Assert.False(m.Contas[2].TemSessao);
            c.PedirRemocao(m.Contas[2]);
            Assert.Equal("remover-conta", m.Modal);
            c.RemoverConta(c.ContaARemover);
            Assert.Equal(2, m.Contas.Count);
            Assert.Equal("", m.Modal);
        }

        [Fact]
        public void TodasAsCenas_RodamSemErro()
        {
            // Each scene is built on a freshly reset Player and run for 0.2. The scene name is the
            // assert message, so a failure names the scene that threw.
            foreach (var cena in new[] { "splash", "login", "login-senha", "login-dispositivo", "login-esqueci-codigo", "loja",
                "loja-compra", "loja-itens", "loja-pontos", "loja-pontos-tudo", "loja-itens-pontos", "loja-carteira",
                "loja-historico", "comunidade", "conta", "suporte", "comunidade-topico", "novo-topico", "suporte-pedido",
                "senha", "fechado-inicio", "fechado-loja", "desinstalar", "troca-idioma", "config", "servidores-pbe",
                "servidores-jogador", "menu-contas", "baixando", "sucesso" })
            {
                Player.Reiniciar();
                Player.TempoReal = false;
                new GameObject("L").AddComponent<LauncherApp>().MontarParaTeste(cena, null);
                Player.Rodar(0.2);
                Assert.True(Player.Excecoes == 0, cena);
                if (cena == "menu-contas")
                {
                    Assert.Contains("OUTRAS CONTAS", Texto());
                    Assert.Contains("Jogo aberto", Texto());
                }
            }
            // L is static, so the language is set back to pt_BR after the scenes, because other
            // tests assert Portuguese text.
            L.Definir("pt_BR");
        }

        [Fact]
        public void Roteiro_EntraGravaATelaESai()
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            string arquivo = Path.Combine(Path.GetTempPath(), "passo2-roteiro-" + Guid.NewGuid().ToString("N") + ".txt");
            var c = Iniciado();
            // Rodar returns an enumerator that is stepped by hand here without any coroutine
            // runner. The cap of 100 steps keeps a script that never ends from hanging the test.
            var rotina = RoteiroTeste.Rodar(c, "ana@mail.example", "aurelia2024", arquivo);
            for (int i = 0; i < 100 && rotina.MoveNext(); i++) { }
            Assert.Equal(Tela.App, c.M.Tela);
            Assert.Equal("ana@mail.example", c.M.ContaAtiva.Email);
            Assert.True(File.Exists(arquivo));
            Assert.True(Player.Saiu);
            File.Delete(arquivo);
        }

        [Fact]
        public void Artes_NomeDaClasse()
        {
            // NomeDaClasse maps the padded " Sacerdotisa " and the id "priest" to the same art
            // name. Arte appends "_" plus the gender, and an empty gender yields "_f". "X-9" loses
            // its hyphen and is lowercased to "x9", and null falls back to Artes.Padrao.
            Assert.Equal("sacerdote", Artes.NomeDaClasse(" Sacerdotisa "));
            Assert.Equal("sacerdote_m", new Personagem { ClasseId = "priest", Genero = "m" }.Arte);
            Assert.Equal("x9_f", new Personagem { ClasseId = "X-9", Genero = "" }.Arte);
            Assert.Equal(Artes.Padrao, Artes.NomeDaClasse(null));
        }
    }
}
