/*
 * Drives the forum and support pages through the real source and server. Passo9Loja.Entrar gives a
 * signed-in controller, and Passo8Entrada.Esperar does the polling. Both helpers are imported
 * statically; two-argument Entrar calls resolve to Passo9Loja, three-argument ones to
 * Passo8Entrada. Each test stops its server in finally.
 */
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede.Contratos;
using Xunit;
using static Quanera.Testes.Passo9Loja;
using static Quanera.Testes.Passo8Entrada;

namespace Quanera.Testes
{
    /// <summary>Passo 9: fórum e suporte pela fonte real, com o servidor substituto.</summary>
    [Collection("Unity")]
    public class Passo9Comunidade
    {
        [Fact]
        public void Forum_respostaETopicoNovo_aparecemAoRecarregar_eOFechadoRecusa()
        {
            var (c, s) = Entrar("ana@mail.example", "aurelia2024");
            try
            {
                c.IrPara(Pagina.Comunidade);
                Esperar(() => c.M.Topicos.Count > 0);
                // This account is not staff, so no staff-only category is listed.
                Assert.DoesNotContain(c.M.Categorias, x => x.SoStaff);
                c.AbrirTopico(2);
                Esperar(() => c.M.Topico != null);
                // The count is taken before replying so the new message is found at index n.
                int n = c.M.Topico.Mensagens.Count;
                c.ResponderTopico("Ótimas notas!");
                Esperar(() => c.M.Topico.Mensagens.Count == n + 1);
                Assert.Equal(("Ótimas notas!", "Selene"), (c.M.Topico.Mensagens[n].Corpo, c.M.Topico.Mensagens[n].Autor));
                c.NovoTopico();
                c.CriarTopico("questions", "Onde fica a masmorra?", "Alguém achou a entrada?");
                Esperar(() => c.M.Topico != null && c.M.Topico.Titulo == "Onde fica a masmorra?");
                // Choosing the category reloads the topic list, where the new topic must now
                // appear.
                c.EscolherCategoria("questions");
                Esperar(() => c.M.Topicos.Exists(t => t.Titulo == "Onde fica a masmorra?"));
                // Topic 1 is closed on the server, so replying to it sets the closed-topic error.
                c.AbrirTopico(1);
                Esperar(() => c.M.Topico != null && c.M.Topico.Id == 1);
                c.ResponderTopico("Posso responder?");
                Esperar(() => c.M.Erro != "");
                Assert.Equal("Este tópico está fechado.", c.M.Erro);
            }
            finally { s.Parar(); }
        }

        [Fact]
        public void Pedido_abertoRespondidoEncerrado_eOEncerradoRecusaResposta()
        {
            var (c, s) = Entrar("bruno@mail.example", "bruno2024");
            try
            {
                c.IrPara(Pagina.Suporte);
                Esperar(() => c.M.Personagens.Count > 0);
                // A text this short is refused, and the error names the minimum of 10.
                c.EnviarPedido(CategoriasSuporte.Perda, 701, 0, "curta");
                Esperar(() => c.M.Erro != "");
                Assert.Contains("10", c.M.Erro);
                c.EnviarPedido(CategoriasSuporte.Perda, 701, 0, "Perdi minha espada ao trocar de canal.");
                Esperar(() => c.M.Pedido != null);
                // The new request waits on staff and is the only one the account has.
                Assert.Equal((CategoriasSuporte.EstadoAguardandoEquipe, 1), (c.M.Pedido.Estado, c.M.Pedidos.Count));
                c.ResponderPedido("Era uma espada lendária, nível 12.");
                Esperar(() => c.M.Pedido.Mensagens.Count == 2);
                c.EncerrarPedido();
                Esperar(() => c.M.Pedido.Estado == CategoriasSuporte.EstadoFechado);
                c.ResponderPedido("Ainda estou sem a espada.");
                Esperar(() => c.M.Erro != "");
                // The closed request refuses the reply, and its messages stay at the two it had.
                Assert.Equal(("Este pedido está encerrado.", 2), (c.M.Erro, c.M.Pedido.Mensagens.Count));
            }
            finally { s.Parar(); }
        }
    }
}
