/*
 * Tests that install, pause, verify, launch and uninstall the game by driving a signed-in
 * Controlador against the substitute server, pumping Player until each awaited state appears. Each
 * test builds its own world through Iniciar: a folder whose "Jogo" is a shell script handed to the
 * server, and a data folder whose preferences file is written before the launcher starts. Tests
 * that restart the launcher pass the same install folder back to Iniciar, so a second launcher
 * meets files the first one left. The tests share no state beyond the temp folders they create.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Servidor = ServidorQuanera.Servidor;
using UnityStandIn;
using Xunit;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 10: o jogo pela fonte real sobre o servidor substituto: instalar, pausar, verificar, jogar, desinstalar.</summary>
    [Collection("Unity")]
    public class Passo10Jogo
    {
        /// <summary>
        /// The GUID suffix gives each call a new empty folder, so no test sees another's files;
        /// nothing here deletes them.
        /// </summary>
        private static string Temp(string nome)
        {
            var p = Path.Combine(Path.GetTempPath(), nome + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>
        /// Fails the test when RodarAte returns false, that is when cond does not hold within the
        /// limit of 20 it is given.
        /// </summary>
        private static void Esperar(Func<bool> cond) { Assert.True(Player.RodarAte(cond, 20)); }

        /// <summary>
        /// O servidor com um jogo de teste (o executável é um script que guarda o caminho e o conteúdo do ticket) e o
        /// launcher entrado, com a pasta, o limite e a atualização automática nas preferências.
        /// </summary>
        private static (Controlador c, Servidor s, string inst) Iniciar(string inst = null, bool auto = false)
        {
            string jogo = Temp("passo10-jogo");
            // The script writes its second argument (the ticket path) and then that file's content
            // into ticket.txt beside it, then sleeps 2 so the game stays open long enough to be
            // seen as running.
            File.WriteAllText(Path.Combine(jogo, "Jogo"), "#!/bin/sh\necho \"$2\" > \"$(dirname \"$0\")/ticket.txt\"\ncat \"$2\" >> \"$(dirname \"$0\")/ticket.txt\"\nsleep 2\n");
            string dados = Temp("passo10-dados");
            // By default a "Jogo" subfolder of a new temp folder, not yet created; a caller passes
            // an earlier folder to reopen the launcher on an existing install.
            inst = inst ?? Path.Combine(Temp("passo10"), "Jogo");
            // Written before Passo8Entrada.Iniciar so the launcher reads these preferences when it
            // starts.
            File.WriteAllText(Path.Combine(dados, ArmazenamentoPreferencias.NomeArquivo), JsonConvert.SerializeObject(new PreferenciasLauncher
            {
                PastaInstalacao = inst, AtualizarAutomaticamente = auto, LimiteBytesPorSegundo = 4 * PreferenciasLauncher.MiB,
                AcaoAoJogar = AcaoAoJogar.ContinuarAberto,
            }));
            var (c, s, _, _) = Passo8Entrada.Iniciar(sv => sv.UsarJogo(jogo), dados);
            c.Entrar("ana@mail.example", "aurelia2024", false);
            // Both the App screen and a non-empty server list are awaited, since the tests act on
            // the chosen server straight after.
            Esperar(() => c.M.Tela == Tela.App && c.M.ListaServidores.Count > 0);
            return (c, s, inst);
        }

        private static void Instalar(Controlador c)
        {
            c.BotaoJogar();
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
        }

        [Fact]
        public void Instalar_mostraOAndamentoPausaERetomaAteOJogoFicarPronto()
        {
            var (c, s, inst) = Iniciar();
            Assert.Equal(EstadoJogo.Instalar, c.M.EstadoJogo);
            c.BotaoJogar();
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Baixando && c.M.Progresso > 0);
            // A second press while Baixando pauses rather than starting again.
            c.BotaoJogar();
            Assert.Equal(EstadoJogo.Pausado, c.M.EstadoJogo);
            // What was already on its way when the pause came still lands: wait until the bar stands still.
            float parado;
            // Pumps one step at a time until a step leaves the progress unchanged; the extra 0.6
            // afterwards checks that it stays put.
            do { parado = c.M.Progresso; Player.Rodar(1); } while (parado != c.M.Progresso);
            Player.Rodar(0.6);
            Assert.Equal((EstadoJogo.Pausado, parado), (c.M.EstadoJogo, c.M.Progresso));
            // Below 100 proves the pause came before the download ended.
            Assert.True(parado < 100);
            c.BotaoJogar();
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
            Assert.Equal((100f, "Quanera 0.6.19 instalado."), (c.M.Progresso, c.M.Toast));
            foreach (var f in s.Manifestes["live"].Arquivos) Assert.True(File.Exists(Path.Combine(inst, f.Caminho)));
        }

        [Fact]
        public void VerificarTodos_refazOArquivoEstragadoComADataIntacta()
        {
            var (c, s, inst) = Iniciar();
            Instalar(c);
            string mundo = Path.Combine(inst, "dados", "mundo.dat");
            var quando = File.GetLastWriteTimeUtc(mundo);
            byte[] bytes = File.ReadAllBytes(mundo);
            // XOR keeps the size unchanged (the file must exceed 1000 bytes) and the restored
            // write time hides the change, so only hashing the content can find it.
            bytes[1000] ^= 0xFF;
            File.WriteAllBytes(mundo, bytes);
            File.SetLastWriteTimeUtc(mundo, quando);
            c.VerificarArquivos();
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
            Assert.Equal("Quanera 0.6.19 reparado.", c.M.Toast);
            var esperado = s.Manifestes["live"].Arquivos.Find(f => f.Caminho == Servidor.ArquivoDados).Sha256;
            // Convert.ToHexString gives uppercase hex, so the manifest's Sha256 must be uppercase
            // to match.
            Assert.Equal(esperado, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(mundo))));
        }

        [Fact]
        public void AtualizacaoAutomatica_aoEntrarRepoeOQueFaltaSoQuandoAPreferenciaPede()
        {
            var (c, _, inst) = Iniciar();
            Instalar(c);
            string mundo = Path.Combine(inst, "dados", "mundo.dat");
            File.Delete(mundo);
            (c, _, _) = Iniciar(inst, auto: false);
            Assert.Equal(EstadoJogo.Pronto, c.M.EstadoJogo);
            Assert.False(File.Exists(mundo));
            (c, _, _) = Iniciar(inst, auto: true);
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
            Assert.Equal("Quanera 0.6.19 reparado.", c.M.Toast);
            Assert.True(File.Exists(mundo));
        }

        [Fact]
        public void Jogar_passaOTicketRecusaOSegundoJogoDaContaEVoltaAoFimDoProcesso()
        {
            var (c, _, inst) = Iniciar();
            Instalar(c);
            c.Jogar();
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Jogando);
            Assert.True(c.M.ContaAtiva.JogoAberto);
            string erro = null;
            // A second launch goes straight to the source while the first game runs, and must come
            // back with the JogoJaAberto code.
            c.Fonte.Jogar(c.M, e => erro = e);
            Esperar(() => erro != null);
            Assert.Equal(CodigosApi.JogoJaAberto, erro);
            // Once the script's 2-second sleep ends, the launcher returns to Pronto and clears the
            // account's open-game flag.
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
            Assert.False(c.M.ContaAtiva.JogoAberto);
            string[] linhas = File.ReadAllLines(Path.Combine(inst, "ticket.txt"));
            var ticket = JObject.Parse(linhas[1]);
            Assert.Equal(("1002", "s1", 9010, "pt_BR"), ((string)ticket["account_id"], (string)ticket["server_id"], (int)ticket["port"], (string)ticket["lang"]));
            // The ticket file must be gone by the time the game has ended.
            Assert.False(File.Exists(linhas[0]));
        }

        [Fact]
        public void Baixar_mostraAVelocidadeEOTempoQueFalta()
        {
            var (c, _, _) = Iniciar();
            c.DefinirLimite(3);   // 1 MB/s, as in Configurações: the download lasts long enough to be measured
            c.BotaoJogar();
            // Both a KB/s speed and a remaining time starting "0:0" must appear in the detail
            // text.
            Esperar(() => c.M.DetalheProgresso.Contains(" KB/s · faltam 0:0"));
            // No "tentativa" text means the download needed no retry.
            Assert.DoesNotContain("tentativa", c.M.DetalheProgresso);
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Pronto);
        }

        [Fact]
        public void TrocarDeCanal_atualizaOuOfereceAVersaoDoManifestoDoCanal()
        {
            var (c, _, _) = Iniciar(auto: true);
            Instalar(c);
            // With automatic updates on, choosing pbe installs its 0.6.20 without a button press.
            c.EscolherServidor("pbe");
            Esperar(() => c.M.Toast == "Quanera 0.6.20 instalado.");
            // Changed only in memory, so going back to s1 offers Instalar instead of updating.
            c.M.Preferencias.AtualizarAutomaticamente = false;
            c.EscolherServidor("s1");
            Esperar(() => c.M.EstadoJogo == EstadoJogo.Instalar);
        }

        [Fact]
        public void Jogar_explicaOExecutavelAusenteEAFalhaAoAbrir()
        {
            var (c, _, inst) = Iniciar();
            Instalar(c);
            // The installed executable is named Quanera; the first Jogar finds it missing, the
            // second finds a file without the executable bit.
            string exe = Path.Combine(inst, "Quanera");
            File.Delete(exe);
            c.Jogar();
            Esperar(() => !c.M.Ocupado);
            Assert.Equal("O jogo não está na pasta de instalação. Verifique os arquivos.", c.M.Erro);
            File.WriteAllText(exe, "sem a marca de executável");
            c.Jogar();
            Esperar(() => !c.M.Ocupado);
            Assert.StartsWith("Não foi possível abrir o jogo : ", c.M.Erro);
        }

        [Fact]
        public void Desinstalar_recusaOJogoAbertoForaDoLauncher()
        {
            var (c, _, inst) = Iniciar();
            Instalar(c);
            using var jogo = Process.Start(Path.Combine(inst, "Quanera"));
            c.DesinstalarJogo();
            Esperar(() => !c.M.Ocupado);
            // Kill(true) ends the script and its children before the assert, so the process does
            // not outlive the test.
            jogo.Kill(true);
            Assert.Equal("Feche o jogo antes de desinstalar.", c.M.Erro);
        }

        [Fact]
        public void Desinstalar_tiraSoOQueOManifestoNomeouEAPastaSemDialogoFicaComoEstava()
        {
            var (c, _, inst) = Iniciar();
            // With no folder dialog available, the choice ends with "Nenhuma pasta escolhida." and
            // the preference keeps its value.
            c.EscolherPastaJogo();
            Esperar(() => c.M.Toast == "Nenhuma pasta escolhida.");
            Assert.Equal(inst, c.M.Preferencias.PastaInstalacao);
            Instalar(c);
            string save = Path.Combine(inst, "dados", "save.txt");
            File.WriteAllText(save, "do jogador");
            c.DesinstalarJogo();
            Esperar(() => !c.M.Ocupado);
            // Only the player's save is left among the files: uninstalling removed just the files
            // the manifest named.
            Assert.Equal(new[] { save }, Directory.GetFiles(inst, "*", SearchOption.AllDirectories));
            Assert.Equal(EstadoJogo.Instalar, c.M.EstadoJogo);
        }
    }
}
