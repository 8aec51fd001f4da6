/*
 * Runs the launcher's sign-in flow end to end on a real loopback server. Iniciar starts the server
 * on a free port and builds the source with Bootstrap.Criar over a temp folder. It then starts a
 * Controlador and returns once the splash is done. Each test drives Controlador methods and checks
 * the model through Esperar, which pumps Player frames until a condition holds. Entrar waits for
 * the busy flag to clear, so outcomes are read only after the request settles. Renovar skips the
 * controller to ask the server whether a refresh token is still accepted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quanera.Launcher.Integrations;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Servidor = ServidorQuanera.Servidor;
using UnityStandIn;
using Xunit;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 8: a fonte real como o bootstrap a monta, sobre o servidor substituto: launcher, entrada, contas e início.</summary>
    [Collection("Unity")]
    public class Passo8Entrada
    {
        /// <summary>
        /// Returns the controller, server, source and data folder. The optional callback changes
        /// the server before it starts. Passing an existing folder lets a later launch read what an
        /// earlier one saved there.
        /// </summary>
        internal static (Controlador c, Servidor s, FonteServidor f, string pasta) Iniciar(Action<Servidor> antes = null, string pasta = null)
        {
            // The player is reset and switched to real time before the first frame, so state from
            // an earlier test in the same collection does not carry over.
            Player.Reiniciar();
            Player.TempoReal = true;
            Player.Frame();
            // The assertions compare Portuguese texts, so the language is fixed before the
            // controller produces any message.
            L.Definir("pt_BR");
            // Binding to port 0 makes the OS pick a free port. The listener is stopped right away
            // so the server can bind that same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var s = new Servidor(porta);
            // Runs before Iniciar, so settings such as launcher version, minimum version or token
            // lifetime hold from the very first request.
            antes?.Invoke(s);
            s.Iniciar();
            // A fresh folder per call keeps saved accounts and preferences from other runs out of
            // the test, unless the caller passes one on purpose.
            pasta = pasta ?? Path.Combine(Path.GetTempPath(), "passo8-" + Guid.NewGuid().ToString("N"));
            var f = Bootstrap.Criar(new Uri("http://127.0.0.1:" + porta + "/"), pasta);
            var c = new Controlador(null, f);
            c.Iniciar(false);
            // Startup is asynchronous. Once progress reaches 100, the launcher-version check and
            // the move off the splash have already been decided.
            Esperar(() => c.M.SplashProgresso >= 100);
            return (c, s, f, pasta);
        }

        /// <summary>
        /// Runs frames through RodarAte with a limit of 15. If the condition never holds, the
        /// assertion fails the test instead of letting it hang.
        /// </summary>
        internal static void Esperar(Func<bool> cond) { Assert.True(Player.RodarAte(cond, 15)); }

        /// <summary>
        /// Unlike Passo9Loja.Entrar, this helper waits only for the busy flag, not for the app
        /// screen. It therefore also serves logins that fail or stop at the device-code view.
        /// </summary>
        internal static void Entrar(Controlador c, string email, string senha)
        {
            c.Entrar(email, senha, true);
            Esperar(() => !c.M.Ocupado);
        }

        /// <summary>Uma chamada direta ao servidor, fora do contexto do player.</summary>
        private static Resultado<RespostaLogin> Renovar(FonteServidor f, string refresh)
            => Task.Run(() => f.Servicos.Auth.Renovar(refresh, false)).Result;

        [Fact]
        public void Bootstrap_instalaAFabricaQueSoMontaComFonteRealELeOServidor()
        {
            // The factory is cleared before and after, so the NotNull check proves Player.Iniciar
            // installed it and the next test starts without it.
            LauncherApp.FabricaFonteServidor = null;
            Player.Reiniciar();
            Player.Iniciar(typeof(LauncherApp).Assembly);
            Assert.NotNull(LauncherApp.FabricaFonteServidor);
            // Without --fonte-real in the arguments, Criar returns null even though a server URL
            // is given.
            Assert.Null(Bootstrap.Criar(new[] { "launcher", "--servidor", "http://127.0.0.1:5080/" }));
            Assert.Equal(new Uri("http://127.0.0.1:5080/"), Bootstrap.Servidor(new[] { "--fonte-real", "--servidor", "http://127.0.0.1:5080/" }));
            // A non-http scheme after --servidor makes Servidor return null.
            Assert.Null(Bootstrap.Servidor(new[] { "--servidor", "ftp://127.0.0.1/" }));
            LauncherApp.FabricaFonteServidor = null;
        }

        [Fact]
        public void VerificarLauncher_iniciaOInstaladorDaVersaoNovaOuAvisaEFalhaComManifestoInvalido()
        {
            // The server advertises a newer launcher. The installer file is written into the data
            // folder containing that version, Player reports it quit, and the splash shows the
            // restart text.
            var (c, _, _, pasta) = Iniciar(s => s.VersaoLauncher = "1.2.0");
            Assert.Equal((true, "Reiniciando o launcher…"), (Player.Saiu, c.M.SplashTexto));
            Assert.Contains("1.2.0", File.ReadAllText(Path.Combine(pasta, Servidor.ArquivoInstalador)));
            // Sem como gravar o instalador (há uma pasta com o nome dele): segue com o aviso, ou fica no splash abaixo da mínima.
            pasta += "-b";
            // A directory with the installer's name makes the write fail. The same folder is
            // reused for the next two launches, so both hit that failure.
            Directory.CreateDirectory(Path.Combine(pasta, Servidor.ArquivoInstalador));
            (c, _, _, _) = Iniciar(s => s.VersaoLauncher = "1.2.0", pasta);
            Assert.Equal((Tela.Login, "A versão 1.2.0 do launcher está disponível."), (c.M.Tela, c.M.Toast));
            (c, _, _, _) = Iniciar(s => (s.VersaoLauncher, s.VersaoMinima) = ("1.2.0", "1.1.0"), pasta);
            Assert.Equal((Tela.Splash, "Esta versão do launcher não é mais aceita. Instale a versão 1.2.0."), (c.M.Tela, c.M.SplashTexto));
            (c, _, _, _) = Iniciar(s => s.VersaoLauncher = "versão inválida");
            Assert.Equal("Não foi possível verificar atualizações do launcher.", c.M.Toast);
        }

        [Fact]
        public void Entrar_recusaASenhaErradaEMostraNoInicioAsNovidadesNotasEServidores()
        {
            var (c, s, _, _) = Iniciar();
            var m = c.M;
            // A wrong password keeps the login screen, and the error equals the message mapped
            // from CredenciaisInvalidas.
            Entrar(c, "voce@mail.example", "errada123");
            Assert.Equal(Tela.Login, m.Tela);
            Assert.Equal(Controlador.Mensagem(CodigosApi.CredenciaisInvalidas), m.Erro);
            Entrar(c, "voce@mail.example", "quanera123");
            Assert.Equal(Tela.App, m.Tela);
            Assert.Equal(("voce@mail.example", 1001L, "staff"), (m.ContaAtiva.Email, m.ContaAtiva.Id, m.ContaAtiva.Papel));
            // News and the server list load after the app screen appears, so they are polled
            // rather than read at once.
            Esperar(() => m.Destaques.Count == 3 && m.ListaServidores.Count == 4);
            Assert.Equal(("A versão 1.0.1 chegou", 2L), (m.Destaques[0].Titulo, m.Destaques[0].Topico));
            Assert.Equal(2, m.Cartoes.Count);
            Assert.Equal(("novo", "Masmorra do Recife Afogado."), m.Notas[0].Linhas[0]);
            // Each of the three servers checked carries a different flag: offline, PBE and
            // staff-only.
            Assert.True(m.ListaServidores.Find(x => x.Id == "s2").Fora);
            Assert.True(m.ListaServidores.Find(x => x.Id == "pbe").Pbe);
            Assert.True(m.ListaServidores.Find(x => x.Id == "teste").SoStaff);

            // The news come in the screen's language; jogo_aberto and compras_abertas reach the model.
            s.JogoAberto = false;
            s.ComprasAbertas = false;
            L.Definir("en");
            c.IrPara(Pagina.Inicio);
            Esperar(() => m.Destaques[0].Titulo == "Version 1.0.1 is here");
            Assert.Equal("The Drowned Reef dungeon.", m.Notas[0].Linhas[0].Texto);
            Assert.Equal(EstadoJogo.Fechado, m.EstadoJogo);
            Assert.False(m.ComprasAbertas);
            // Restores Portuguese so later tests in the collection get the texts they assert.
            L.Definir("pt_BR");
        }

        [Fact]
        public void CodigoDoDispositivo_esperaParaReenviarRecusaOErradoEConfiaNoComputador()
        {
            var (c, s, f, _) = Iniciar();
            var m = c.M;
            Entrar(c, "codigo@mail.example", "codigo123");
            // This account needs a device code, so login stops at the device view with a resend
            // countdown of 25 to 30.
            Assert.Equal(VistaLogin.Dispositivo, m.Vista);
            Assert.InRange(m.SegundosReenvio, 25, 30);
            string codigo = null;
            int espera = 0;
            // Resending right after login is refused with MuitasTentativas, and the reported wait
            // is between 1 and 30.
            f.ReenviarCodigoDispositivo(m, "codigo@mail.example", "codigo123", true, (r, seg) => { codigo = r; espera = seg; });
            Esperar(() => codigo != null);
            Assert.Equal((CodigosApi.MuitasTentativas, true), (codigo, espera > 0 && espera <= 30));
            c.VerificarDispositivo("000000");
            Esperar(() => !m.Ocupado);
            Assert.Equal("Código inválido.", m.Erro);
            // The valid code is read from the server's record of the last code it sent to that
            // e-mail.
            c.VerificarDispositivo(s.UltimoCodigo("codigo@mail.example"));
            Esperar(() => m.Tela == Tela.App);
            // After Sair, the same credentials reach the app without another code. The
            // verification made this computer trusted.
            c.Sair();
            Entrar(c, "codigo@mail.example", "codigo123");
            Assert.Equal(Tela.App, m.Tela);
        }

        [Fact]
        public void CriarConta_entraComANovaERecusaOEmailRepetido()
        {
            var (c, _, _, _) = Iniciar();
            // Creating an account also signs into it, so the test waits for the app screen.
            c.CriarConta("nova@mail.example", "segredo2025", "segredo2025", true, true);
            Esperar(() => c.M.Tela == Tela.App);
            Assert.Equal("nova@mail.example", c.M.ContaAtiva.Email);
            Player.Rodar(1);
            c.Sair();
            // Only the case of the e-mail differs, yet it is refused. The server therefore treats
            // e-mails as equal without regard to case.
            c.CriarConta("NOVA@mail.example", "outra2025x", "outra2025x", true, true);
            // Erro is empty while there is no error, so any text means the refusal arrived.
            Esperar(() => c.M.Erro != "");
            Assert.Equal("Já existe uma conta com este e-mail.", c.M.Erro);
        }

        [Fact]
        public void EsqueciASenha_trocaComOCodigoEEncerraAsSessoes()
        {
            var (c, s, f, _) = Iniciar();
            var m = c.M;
            Entrar(c, "bruno@mail.example", "bruno2024");
            // The refresh token from before the reset is kept to prove at the end that the reset
            // ended that session.
            var refresh = f.Contas.SessaoAtiva.RefreshToken;
            c.Sair();
            c.EsqueciEnviar("bruno@mail.example");
            // EtapaEsqueci becomes 1 once the code is sent and 2 once it is verified. Saving the
            // new password switches the view to Nova.
            Esperar(() => m.EtapaEsqueci == 1);
            c.EsqueciVerificar("000000");
            Esperar(() => m.Erro != "");
            Assert.Equal("Código inválido.", m.Erro);
            // The second argument selects the code sent for the password reset rather than a
            // device code.
            c.EsqueciVerificar(s.UltimoCodigo("bruno@mail.example", "esqueci"));
            Esperar(() => m.EtapaEsqueci == 2);
            c.EsqueciTrocar("brunonova1", "brunonova1");
            Esperar(() => m.Vista == VistaLogin.Nova);
            Entrar(c, "bruno@mail.example", "bruno2024");
            Assert.Equal(Controlador.Mensagem(CodigosApi.CredenciaisInvalidas), m.Erro);
            Entrar(c, "bruno@mail.example", "brunonova1");
            Assert.Equal(Tela.App, m.Tela);
            Assert.Equal(CodigosApi.RefreshInvalido, Renovar(f, refresh).Codigo);
        }

        [Fact]
        public void Sessao_retomaRenovandoOJetonCurtoESairERemoverRevogam()
        {
            // Gives short-lived tokens so that switching back to the first account has to renew
            // its session.
            var (c, s, f, pasta) = Iniciar(x => x.DuracaoToken = TimeSpan.FromSeconds(100));
            var m = c.M;
            Entrar(c, "voce@mail.example", "quanera123");
            var voce = m.ContaAtiva;
            // The first account's session is kept to compare tokens and to replay its refresh
            // token after renewal.
            var antigo = f.Contas.SessaoAtiva;
            // Signing into a second account keeps the first in the list, which is what lets
            // TrocarConta go back to it.
            Entrar(c, "ana@mail.example", "aurelia2024");
            Assert.Equal("ana@mail.example", m.ContaAtiva.Email);

            // The short token expires inside the margin: going back to voce renews it without the password.
            c.TrocarConta(voce);
            Esperar(() => m.ContaAtiva == voce && !m.Ocupado);
            var nova = f.Contas.SessaoAtiva;
            Assert.NotEqual(antigo.Token, nova.Token);
            // The refresh token already spent on the renewal is refused as reused, not merely
            // invalid.
            Assert.Equal(CodigosApi.RefreshReutilizado, Renovar(f, antigo.RefreshToken).Codigo);

            Entrar(c, "voce@mail.example", "quanera123");
            var refresh = f.Contas.SessaoAtiva.RefreshToken;
            c.Sair();
            // Sair revokes on the server asynchronously, so the refusal is polled.
            Esperar(() => Renovar(f, refresh).Codigo == CodigosApi.RefreshInvalido);

            var ana = m.Contas.Find(x => x.Email == "ana@mail.example");
            refresh = null;
            // The second account is not active, so its refresh token is taken from the open
            // sessions.
            foreach (var x in f.Contas.SessoesAbertas) if (x.Email == "ana@mail.example") refresh = x.RefreshToken;
            c.RemoverConta(ana);
            Assert.DoesNotContain(ana, m.Contas);
            // Removing an account also rewrites contas.json in the data folder without its e-mail.
            Assert.DoesNotContain("ana@mail.example", File.ReadAllText(Path.Combine(pasta, "contas.json")));
            Esperar(() => Renovar(f, refresh).Codigo == CodigosApi.RefreshInvalido);
        }

        [Fact]
        public void Pbe_abreComASessaoPbeSoParaQuemTemAcesso()
        {
            var (c, _, f, _) = Iniciar();
            Entrar(c, "ana@mail.example", "aurelia2024");
            Esperar(() => c.M.ListaServidores.Count == 4);
            // Choosing the PBE server reissues the session, and the Env read from the new token is
            // pbe.
            c.EscolherServidor("pbe");
            Esperar(() => !c.M.Ocupado);
            Assert.Equal(("pbe", true), (c.M.ServidorId, c.M.ContaAtiva.Pbe));
            Assert.Equal("pbe", JetonQuanera.Ler(f.Contas.SessaoAtiva.Token).Env);
            string troca = null;
            // Calls the source directly with a wrong current password. The callback receives the
            // API code instead of a model message.
            f.TrocarSenha(c.M, "errada99", "novasenha1", r => troca = r);
            Esperar(() => troca != null);
            Assert.Equal(CodigosApi.SenhaAtualIncorreta, troca);

            // This account has no PBE access, so EntrarPbe is refused with PbeReservado.
            Entrar(c, "voce@mail.example", "quanera123");
            string erro = null;
            f.EntrarPbe(c.M, r => erro = r);
            Esperar(() => erro != null);
            Assert.Equal(CodigosApi.PbeReservado, erro);
        }

        [Fact]
        public void Preferencias_salvamNoDiscoERedeMarcaEAbreONavegador()
        {
            var (c, s, _, pasta) = Iniciar();
            c.DefinirLimite(2);
            // A second launch over the same folder reads the saved limit, which equals entry 2 of
            // the proposed limits.
            var (c2, _, _, _) = Iniciar(null, pasta);
            Assert.Equal(Quanera.Launcher.Contas.PreferenciasLauncher.LimitesPropostos[2], c2.M.Preferencias.LimiteBytesPorSegundo);

            var rede = c.Redes()[0];
            // Opening a network stores its URL in Player and sends a social_click event. The event
            // reaches the server asynchronously, so it is polled.
            c.AbrirRede(rede.Id);
            Assert.Equal(rede.Url, Player.UltimaUrl);
            Esperar(() => s.Eventos.Contains("social_click"));
        }
    }
}
