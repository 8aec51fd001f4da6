/*
 * Tests the game launcher's refusals and the rules of the launch ticket file, using a fixed clock
 * and a fresh temporary folder for each test. The first test walks LancadorJogo.Lancar through
 * each refusal in turn. It checks the returned code, that no file with the ticket prefix is left
 * behind, and that no game counts as open. The second test writes tickets with
 * SessaoLancamentoJogo.Escrever and reads them back with LerEApagar at chosen times, covering
 * single use, age, future stamps and the file prefix.
 */
using System;
using System.IO;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Shared;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>Passo 10: as recusas do LancadorJogo e as regras do ticket (uso único, idade, prefixo).</summary>
    public class Passo10Lancamento
    {
        /// <summary>
        /// Fixed clock shared by both tests. LancadorJogo receives it as a delegate, and ticket
        /// times in the tests are offsets from it in minutes.
        /// </summary>
        private static readonly DateTimeOffset Agora = new DateTimeOffset(2025, 5, 12, 12, 0, 0, TimeSpan.Zero);

        private static string Temp()
        {
            // A GUID suffix gives every call its own folder, so the ticket file count in one test
            // cannot pick up files written by another.
            var p = Path.Combine(Path.GetTempPath(), "passo10-sessoes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>
        /// Builds an open session that expires minutos after Agora. pbe selects the channel the
        /// session belongs to, which Lancar compares against the chosen server.
        /// </summary>
        private static SessaoAberta Sessao(bool pbe = false, int minutos = 60) =>
            new SessaoAberta { Email = "a@mail.example", ContaId = "7", Token = "t", Pbe = pbe, ExpiraEm = Agora.AddMinutes(minutos) };

        [Fact]
        public void Lancar_recusaSemSessaoCanalTrocadoTokenNoFimEExecutavelAusenteSemDeixarTicket()
        {
            string pasta = Temp();
            var l = new LancadorJogo(() => Agora, pasta);
            string exe = Path.Combine(pasta, "jogo");
            Assert.Equal("sem_sessao", l.Lancar(null, ServidoresJogo.Brasil, "pt_BR", exe).Codigo);
            Assert.Equal(LancadorJogo.CodigoServidorIncompativel, l.Lancar(Sessao(pbe: true), ServidoresJogo.Brasil, "pt_BR", exe).Codigo);
            Assert.Equal(LancadorJogo.CodigoServidorIncompativel, l.Lancar(Sessao(), ServidoresJogo.Pbe, "pt_BR", exe).Codigo);
            // A session four minutes from expiry is already refused as needing authentication,
            // even though it has not expired yet.
            Assert.Equal("auth required", l.Lancar(Sessao(minutos: 4), ServidoresJogo.Brasil, "pt_BR", exe).Codigo);
            Assert.Equal("executavel_ausente", l.Lancar(Sessao(), ServidoresJogo.Brasil, "pt_BR", exe).Codigo);
            // With a file now in place, the launch gets past the missing-executable check and
            // fails later, when it starts the process, because the file holds text rather than a
            // program.
            File.WriteAllText(exe, "sem permissão de executar");
            Assert.Equal("erro_lancamento", l.Lancar(Sessao(), ServidoresJogo.Brasil, "pt_BR", exe).Codigo);
            // None of the refusals, including the late launch failure, may leave a ticket in the
            // folder.
            Assert.Empty(Directory.GetFiles(pasta, SessaoLancamentoJogo.PrefixoArquivo + "*"));
            Assert.False(l.JogoAberto(Sessao().Chave));
        }

        [Fact]
        public void Ticket_serveUmaVezRecusaOVelhoEOAdiantadoENaoTocaOutroArquivo()
        {
            string pasta = Temp();
            var t = new SessaoLancamentoJogo { Token = "t", AccountId = "7", ServerId = "s1" };
            string f = SessaoLancamentoJogo.Escrever(t, pasta, Agora);
            // Read nine minutes after writing, the ticket is still accepted. Reading also deletes
            // it, so the next read returns null.
            Assert.Equal("7", SessaoLancamentoJogo.LerEApagar(f, Agora.AddMinutes(9)).AccountId);
            Assert.False(File.Exists(f));
            Assert.Null(SessaoLancamentoJogo.LerEApagar(f, Agora));
            string velho = SessaoLancamentoJogo.Escrever(t, pasta, Agora);
            // At eleven minutes the ticket is too old. The read returns null but still deletes the
            // file.
            Assert.Null(SessaoLancamentoJogo.LerEApagar(velho, Agora.AddMinutes(11)));
            Assert.False(File.Exists(velho));
            // A ticket stamped three minutes after the reading time is refused as coming from the
            // future.
            Assert.Null(SessaoLancamentoJogo.LerEApagar(SessaoLancamentoJogo.Escrever(t, pasta, Agora.AddMinutes(3)), Agora));
            string outro = Path.Combine(pasta, "outro.json");
            // A valid ticket copied under a name without the ticket prefix is refused, and the
            // read leaves that file in place.
            File.Copy(SessaoLancamentoJogo.Escrever(t, pasta, Agora), outro);
            Assert.Null(SessaoLancamentoJogo.LerEApagar(outro, Agora));
            Assert.True(File.Exists(outro));
        }
    }
}
