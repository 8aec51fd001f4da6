/*
 * Tests the community forum and the support tickets on the demo data. Most tests log in with the
 * Entrar helper, move to a page and call Controlador methods. They check categories, topics,
 * replies, links, ticket messages and their errors through c.M. One demo account sees staff-only
 * categories and the other does not, which decides what each test may open. The last test renders
 * the topic scene and clicks a link inside a post, then replies through the screen text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede.Contratos;
using Quanera.UI.Forum;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Tela = Quanera.Launcher.Nucleo.Tela;

namespace Quanera.Testes
{
    /// <summary>Passo 5: a comunidade (fórum) e o suporte, pelo Controlador e na tela.</summary>
    [Collection("Unity")]
    public class Passo5Comunidade
    {
        private static Controlador Entrar(string email, string senha, Pagina pagina)
        {
            var c = new Controlador(null, new FonteDemonstracao());
            c.Iniciar(true);
            c.Entrar(email, senha, false);
            Assert.Equal(Tela.App, c.M.Tela);
            c.IrPara(pagina);
            return c;
        }

        [Fact]
        public void Forum_categoriasDaEquipeSoParaAEquipe_eFixadosPrimeiro()
        {
            var c = Entrar("voce@mail.example", "quanera123", Pagina.Comunidade);
            Assert.Contains(c.M.Categorias, k => k.SoStaff);
            // In "questions" the pinned topic 3 comes first, ahead of the topics that are not
            // pinned.
            c.EscolherCategoria("questions");
            Assert.True(c.M.Topicos[0].Fixado);
            Assert.Equal(3, c.M.Topicos[0].Id);
            Assert.False(c.M.Topicos[1].Fixado);

            var p = Entrar("ana@mail.example", "aurelia2024", Pagina.Comunidade);
            Assert.DoesNotContain(p.M.Categorias, k => k.SoStaff);
            // Topic 7 is refused to this account: no topic is opened and Erro is set.
            p.AbrirTopico(7);
            Assert.Null(p.M.Topico);
            Assert.NotEqual("", p.M.Erro);
        }

        [Fact]
        public void Forum_respostaEstaNoTopicoRecarregado_eFechadoRecusa()
        {
            var c = Entrar("ana@mail.example", "aurelia2024", Pagina.Comunidade);
            c.AbrirTopico(3);
            int n = c.M.Topico.Mensagens.Count;
            // Replying reloads the topic, so the new message appears at index n. The list entry
            // then counts n replies, because the opening post is not a reply.
            c.ResponderTopico("Obrigada pelo guia!");
            Assert.Equal(n + 1, c.M.Topico.Mensagens.Count);
            Assert.Equal("Obrigada pelo guia!", c.M.Topico.Mensagens[n].Corpo);
            Assert.Equal(n, c.M.Topicos.Find(t => t.Id == 3).Respostas);

            c.AbrirTopico(1);
            Assert.True(c.M.Topico.Fechado);
            // Topic 1 is closed. The reply is refused, and the topic keeps its single message.
            c.ResponderTopico("Posso responder?");
            Assert.Equal("Este tópico está fechado.", c.M.Erro);
            Assert.Single(c.M.Topico.Mensagens);
        }

        [Fact]
        public void Forum_novoTopicoAbre_eSemTituloRecusa()
        {
            var c = Entrar("ana@mail.example", "aurelia2024", Pagina.Comunidade);
            c.EscolherCategoria("questions");
            c.NovoTopico();
            // A title of one space counts as empty, so the form stays open with an error.
            c.CriarTopico("guides", " ", "Sem título");
            Assert.True(c.M.NovoTopico);
            Assert.NotEqual("", c.M.Erro);
            // Creating the topic opens it, moves the view to its category "guides" and adds it to
            // the list.
            c.CriarTopico("guides", "Onde achar seiva?", "Alguém sabe [b]onde[/b]?");
            Assert.False(c.M.NovoTopico);
            Assert.Equal("Onde achar seiva?", c.M.Topico.Titulo);
            Assert.Equal("guides", c.M.CategoriaId);
            Assert.Contains(c.M.Topicos, t => t.Id == c.M.Topico.Id);
        }

        [Fact]
        public void Forum_linksAbremOEnderecoOuOTopico()
        {
            Player.Reiniciar();
            var c = Entrar("ana@mail.example", "aurelia2024", Pagina.Comunidade);
            // A link with a Url goes out through Player.UltimaUrl, while a link with only TopicId
            // opens that topic inside the launcher.
            c.AbrirLinkForum(new ForumLink { Url = "https://gamesite.example/regras" });
            Assert.Equal("https://gamesite.example/regras", Player.UltimaUrl);
            c.AbrirLinkForum(new ForumLink { TopicId = 4 });
            Assert.Equal(4, c.M.Topico.Id);
        }

        [Fact]
        public void Suporte_pedidoRespondeEEncerra_eMensagemCurtaRecusa()
        {
            var c = Entrar("voce@mail.example", "quanera123", Pagina.Suporte);
            Assert.Contains(c.M.Pedidos, p => p.Id == 18);
            c.AbrirPedido(18);
            int n = c.M.Pedido.Mensagens.Count;
            // Messages shorter than 10 characters are refused, so "curto" with 5 characters adds
            // nothing and the error names the limit.
            c.ResponderPedido("curto");
            Assert.Equal(n, c.M.Pedido.Mensagens.Count);
            Assert.Contains("10", c.M.Erro);
            c.ResponderPedido("Ainda não chegou, obrigado.");
            Assert.Equal(n + 1, c.M.Pedido.Mensagens.Count);
            Assert.Equal("", c.M.Erro);
            // Closing the ticket updates both the open Pedido and its list entry. Any reply after
            // that is refused, and the message count stays at n + 1.
            c.EncerrarPedido();
            Assert.Equal(CategoriasSuporte.EstadoFechado, c.M.Pedido.Estado);
            Assert.Equal(CategoriasSuporte.EstadoFechado, c.M.Pedidos.Find(p => p.Id == 18).Estado);
            c.ResponderPedido("Reabrindo este pedido aqui.");
            Assert.Equal("Este pedido está encerrado.", c.M.Erro);
            Assert.Equal(n + 1, c.M.Pedido.Mensagens.Count);
        }

        [Fact]
        public void Suporte_novoPedido_validaMensagemPersonagemECompra()
        {
            var c = Entrar("voce@mail.example", "quanera123", Pagina.Suporte);
            int n = c.M.Pedidos.Count;
            c.NovoPedido();
            // The arguments are category, character id, purchase number and message. Each call
            // fails on a different rule: the short text, character 701 that is not on this
            // account, and purchase 9 that does not exist.
            c.EnviarPedido(CategoriasSuporte.Pagamento, 0, 0, "12345");
            Assert.Contains("10", c.M.Erro);
            c.EnviarPedido(CategoriasSuporte.Pagamento, 701, 0, "Os cristais não chegaram.");
            Assert.Equal("Este personagem não é da sua conta.", c.M.Erro);
            c.EnviarPedido(CategoriasSuporte.Pagamento, 501, 9, "Os cristais não chegaram.");
            Assert.Equal("Compra não encontrada.", c.M.Erro);
            Assert.Equal(n, c.M.Pedidos.Count);
            c.EscolherRecarga(10);
            c.Recarregar();   // a compra 1 é a primeira que a página mostra: a mais nova
            // The ticket opens waiting for the staff, and its first message begins with the
            // character name followed by the chosen purchase's item.
            c.EnviarPedido(CategoriasSuporte.Pagamento, 501, 1, "Os cristais não chegaram.");
            Assert.False(c.M.NovoPedido);
            Assert.Equal(n + 1, c.M.Pedidos.Count);
            Assert.Equal(CategoriasSuporte.EstadoAguardandoEquipe, c.M.Pedido.Estado);
            Assert.Contains("Aurélia\n— Recarga da carteira", c.M.Pedido.Mensagens[0].Corpo);
        }

        private static int Numero(string tela, string trecho)
        {
            // The first matching element is used, so the earliest line containing the text wins.
            var linha = tela.Split('\n').First(l => l.StartsWith("[") && l.Contains(trecho));
            return int.Parse(Regex.Match(linha, @"^\[(\d+)\]").Groups[1].Value);
        }

        [Fact]
        public void NaTela_oCorpoSeMostra_oLinkDeTopicoAbre_eAResposta()
        {
            Player.Reiniciar();
            Player.TempoReal = false;
            var go = new GameObject("L");
            var app = go.AddComponent<LauncherApp>();
            // Sem quadros: o primeiro rodaria Start, que aplicaria a cena de novo para a captura.
            app.MontarParaTeste("comunidade-topico", null);
            string tela = UnityStandIn.Tela.Texto();
            Assert.Contains("Bem-vindo, aventureiro!", tela);
            Assert.Contains("•Escolha um servidor", tela);
            Assert.Contains("site oficial", tela);

            // No frame is run between clicks, yet the text read right after each click already
            // shows its result.
            UnityStandIn.Tela.Clicar(Numero(tela, "Qual classe escolher?"));
            tela = UnityStandIn.Tela.Texto();
            Assert.Contains("arqueira", tela);
            UnityStandIn.Tela.Escrever(Numero(tela, "Escreva uma resposta"), "Vou de arqueira!");
            UnityStandIn.Tela.Clicar(Numero(tela, "Responder"));
            Assert.Contains("Vou de arqueira!", UnityStandIn.Tela.Texto());
            Assert.Equal(0, Player.Excecoes);
        }
    }
}
