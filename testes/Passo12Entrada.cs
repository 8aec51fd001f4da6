/*
 * Drives the launcher's Controlador over the source and server set up by Passo8Entrada.Iniciar. It
 * covers what survives into the next start on the same folder, a refused session token, the
 * password change and signing out while a card purchase is pending. Iniciar returns the
 * controller, the server, the source and the data folder. Calling it again with that folder acts
 * as the next start. Esperar waits until its condition holds before the test goes on.
 */
using System;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Telas;
using UnityStandIn;
using Xunit;
using Servidor = ServidorQuanera.Servidor;
using static Quanera.Testes.Passo8Entrada;

namespace Quanera.Testes
{
    /// <summary>Passo 12: entrada, contas salvas e troca de senha pela fonte real, com o servidor substituto.</summary>
    [Collection("Unity")]
    public class Passo12Entrada : IDisposable
    {
        /// <summary>
        /// MudarIdioma changes the language held by L, which the tests share, so each test puts
        /// pt_BR back afterwards.
        /// </summary>
        public void Dispose() { L.Definir("pt_BR"); }

        [Fact]
        public void Idioma_salvoValeNaPartidaSeguinte()
        {
            var (c, _, _, pasta) = Iniciar();
            c.MudarIdioma("es");
            // Second start on the same folder. The saved language must reach both L and the
            // model's Idioma.
            var (c2, _, _, _) = Iniciar(null, pasta);
            Assert.Equal(("es", "es"), (L.Atual, c2.M.Idioma));
        }

        [Fact]
        public void ContaSalva_nomeiaOPersonagemNaPartidaSeguinte()
        {
            var (c, _, _, pasta) = Iniciar();
            Entrar(c, "voce@mail.example", "quanera123");
            Esperar(() => c.M.Personagens.Count > 0);
            var (c2, _, _, _) = Iniciar(null, pasta);
            // The main character's name and level for the first account come back from the folder
            // without signing in again.
            Assert.Equal(("Aurélia", 87), (c2.M.Contas[0].Principal.Nome, c2.M.Contas[0].Principal.Nivel));
        }

        [Fact]
        public void JetonRecusado_naoVoltaEAContaPedeASenha()
        {
            var (c, s, _, _) = Iniciar();
            Entrar(c, "voce@mail.example", "quanera123");
            Entrar(c, "ana@mail.example", "aurelia2024");
            // A sessão de voce segue em memória: a conta tem sessão, como GerenciadorContas.Estado diz.
            Assert.True(c.M.Contas.Find(x => x.Email == "voce@mail.example").TemSessao);
            // Removing the second account from the server makes its next request fail.
            s.Contas.Remove(s.Achar("ana@mail.example"));
            c.IrPara(Pagina.Conta);
            Esperar(() => c.M.Erro != "");
            // Marcado como expirado, o jeton não volta: a renovação recusada pede a senha.
            c.IrPara(Pagina.Conta);
            Esperar(() => c.M.Erro == "A sessão expirou. Entre de novo.");
            Assert.Equal("Senha necessária", TelaLogin.Estado(c.M.ContaAtiva));
        }

        [Fact]
        public void TrocarSenha_recusaACurtaAntesDoServidorETraduzWeakPassword()
        {
            var (c, _) = Passo9Loja.Entrar("voce@mail.example", "quanera123");
            c.AbrirTrocarSenha();
            // A two-character password is refused in the controller. The modal stays open and
            // shows the local minimum-length message.
            c.TrocarSenha("quanera123", "ab");
            Assert.Equal(("senha", "A senha precisa de pelo menos 8 caracteres."), (c.M.Modal, c.M.Erro));
            string r = null;
            // The same short password sent straight through the source reaches the server. Its
            // code, mapped by Controlador.Mensagem, must equal the local message, so both paths
            // read the same to the user.
            c.Fonte.TrocarSenha(c.M, "quanera123", "ab", x => r = x);
            Esperar(() => r != null);
            Assert.Equal(c.M.Erro, Controlador.Mensagem(r));
        }

        [Fact]
        public void Sair_comCompraNoCartaoPendente_encerraAEsperaCalada()
        {
            var s = new Servidor[1];
            var c = Passo9Loja.Loja(s);
            try
            {
                Passo9Loja.Comprar(c, "tier0", false);
                // Waits until the card checkout URL was opened and the pending purchase shows in
                // the history before signing out.
                Esperar(() => Player.UltimaUrl != null && c.M.Historico.Count > 0);
                c.Sair();
                // Player.Rodar(4) lets the pending purchase wait run on after sign-out. The
                // controller must stay on the login screen with no error shown.
                Player.Rodar(4);
                Assert.Equal((Quanera.Launcher.Nucleo.Tela.Login, ""), (c.M.Tela, c.M.Erro));
            }
            finally { s[0].Parar(); }
        }
    }
}
