/*
 * In-memory forum and support tickets for the demonstration data source. Forum topics are held in
 * a list seeded per instance, with message times set relative to the moment of seeding. Reads
 * build copies into the Modelo: category counts, sorted topic rows and the open topic. Writes
 * append to the held lists, so later reads see the change. Staff-only categories and their topics
 * are hidden unless the active account's role is set and is not "player". Support tickets are kept
 * on each account and read the same way; methods with a fim callback report "" for success or a
 * CodigosApi code for failure.
 */
using System;
using System.Collections.Generic;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Nucleo
{
    public partial class FonteDemonstracao
    {
        /// <summary>Um tópico do fórum da demonstração, com todas as mensagens (a primeira é o corpo).</summary>
        private class TopicoDemo
        {
            /// <summary>
            /// Ids are unique within _topicosForum; CriarTopico assigns one above the highest.
            /// </summary>
            public long Id;
            /// <summary>
            /// Categoria holds a category Id such as "news", not its display name.
            /// </summary>
            public string Categoria = "", Titulo = "", Autor = "", Cargo = "";
            public bool Fixado, Fechado;
            /// <summary>
            /// The list needs at least one message: Ultima reads the last one, and the reply count
            /// is Count - 1.
            /// </summary>
            public List<MensagemFio> Mensagens = new List<MensagemFio>();
        }

        private readonly List<Categoria> _categoriasForum = new List<Categoria>
        {
            new Categoria { Id = "news", Nome = "Notícias" },
            new Categoria { Id = "questions", Nome = "Dúvidas" },
            new Categoria { Id = "guides", Nome = "Guias" },
            new Categoria { Id = "suggestions", Nome = "Sugestões" },
            new Categoria { Id = "staff", Nome = "Sala da equipe", SoStaff = true },
        };

        /// <summary>
        /// The forum is seeded once per source instance, so replies and new topics last as long as
        /// that instance.
        /// </summary>
        private readonly List<TopicoDemo> _topicosForum = SemearForum();

        private static List<TopicoDemo> SemearForum()
        {
            // A single reference time is used for all seed messages, so their order is fixed: a
            // message 400 hours back is older than one 30 hours back.
            var agora = DateTime.UtcNow;
            // Any role other than "player" marks the message as staff.
            MensagemFio Msg(string autor, string cargo, double horas, string corpo) => new MensagemFio
            {
                Autor = autor, Cargo = cargo, Equipe = cargo != "player", Corpo = corpo, Data = agora.AddHours(-horas),
            };
            return new List<TopicoDemo>
            {
                new TopicoDemo { Id = 1, Categoria = "news", Titulo = "Bem-vindos ao fórum de Quanera", Autor = "Equipe Quanera",
                    Cargo = "admin", Fixado = true, Fechado = true, Mensagens = { Msg("Equipe Quanera", "admin", 400,
                    "[b]Bem-vindos![/b] Leiam as regras antes de publicar. Este tópico está fechado.") } },
                new TopicoDemo { Id = 2, Categoria = "news", Titulo = "Notas da versão 1.0.1", Autor = "Lume", Cargo = "staff",
                    Mensagens = { Msg("Lume", "staff", 30, "[list][*]Novo servidor PBE.[*]Correções na loja.[/list]"),
                        Msg("Aurélia", "player", 20, "Obrigada pelas correções!") } },
                new TopicoDemo { Id = 3, Categoria = "questions", Titulo = "Guia rápido: primeiros passos", Autor = "Aurélia",
                    Cargo = "player", Fixado = true, Mensagens = {
                    Msg("Aurélia", "player", 72,
                        "[b]Bem-vindo, aventureiro![/b] Alguns passos para começar:\n[list]\n[*]Escolha um servidor perto de você.\n" +
                        "[*]Complete as missões da vila inicial.\n[*][i]Guarde seus cristais[/i] para a loja.\n[/list]\n" +
                        "[img]https://gamesite.example/assets/guias/mapa-inicial.png[/img]\n" +
                        "Regras completas no [url=https://gamesite.example/regras]site oficial[/url].\n[hr]\n" +
                        "Dúvidas sobre classes? Veja o tópico [topico=4]Qual classe escolher?[/topico]"),
                    Msg("Lume", "staff", 50, "Ótimo guia! Fixado para os novos jogadores."),
                    Msg("Bruma", "player", 5, "A dica dos cristais me salvou.") } },
                new TopicoDemo { Id = 4, Categoria = "questions", Titulo = "Qual classe escolher?", Autor = "Bruma", Cargo = "player",
                    Mensagens = { Msg("Bruma", "player", 26, "Estou entre [b]arqueira[/b] e [b]mago[/b]. Alguma sugestão?"),
                        Msg("Aurélia", "player", 2, "Comece pela arqueira: é mais fácil nos primeiros níveis.") } },
                new TopicoDemo { Id = 5, Categoria = "guides", Titulo = "Rotas de caça para o nível 30", Autor = "Kael", Cargo = "player",
                    Mensagens = { Msg("Kael", "player", 100, "[list=1][*]Pântano do norte[*]Minas abandonadas[*]Torre em ruínas[/list]") } },
                new TopicoDemo { Id = 6, Categoria = "suggestions", Titulo = "Modo foto no jogo", Autor = "Bruma", Cargo = "player",
                    Mensagens = { Msg("Bruma", "player", 12, "Seria ótimo poder esconder a interface para tirar fotos.") } },
                new TopicoDemo { Id = 7, Categoria = "staff", Titulo = "Escala dos eventos de fim de semana", Autor = "Lume",
                    Cargo = "staff", Mensagens = { Msg("Lume", "staff", 8, "Sábado: caça ao tesouro. Domingo: arena.") } },
            };
        }

        private static bool Equipe(Modelo m)
        {
            // A null or empty role counts as not staff, as does "player"; any other value counts
            // as staff.
            return m.ContaAtiva != null && !string.IsNullOrEmpty(m.ContaAtiva.Papel) && m.ContaAtiva.Papel != "player";
        }

        /// <summary>O nome com que a conta aberta assina: o personagem principal, ou o e-mail até o @.</summary>
        private static string NomeAutor(Modelo m)
        {
            var c = m.ContaAtiva;
            // The main character's name is used first. Otherwise the part of the e-mail before the
            // first @ is used; with no @, or an @ in first position, the whole e-mail is kept.
            if (c.Principal != null && !string.IsNullOrEmpty(c.Principal.Nome)) return c.Principal.Nome;
            int arroba = c.Email.IndexOf('@');
            return arroba > 0 ? c.Email.Substring(0, arroba) : c.Email;
        }

        /// <summary>O tópico que a conta pode ler, ou null (os da equipe só para a equipe).</summary>
        private TopicoDemo TopicoVisivel(Modelo m, long id)
        {
            var t = _topicosForum.Find(x => x.Id == id);
            if (t == null) return null;
            var cat = _categoriasForum.Find(c => c.Id == t.Categoria);
            // A topic whose category is not found stays visible; only a staff-only category hides
            // it from non-staff accounts.
            return cat != null && cat.SoStaff && !Equipe(m) ? null : t;
        }

        /// <summary>
        /// This is the time of the last message, used both for sorting and for the time shown in
        /// each row.
        /// </summary>
        private static DateTime Ultima(TopicoDemo t) => t.Mensagens[t.Mensagens.Count - 1].Data;

        /// <summary>Categorias visíveis com a contagem de tópicos, e os tópicos da categoria escolhida.</summary>
        private void PreencherTopicos(Modelo m)
        {
            bool equipe = Equipe(m);
            // Each call builds a fresh list of copies, and the topic counts include every topic in
            // the category.
            m.Categorias = new List<Categoria>();
            foreach (var c in _categoriasForum)
            {
                if (c.SoStaff && !equipe) continue;
                m.Categorias.Add(new Categoria { Id = c.Id, Nome = c.Nome, SoStaff = c.SoStaff,
                    Topicos = _topicosForum.FindAll(t => t.Categoria == c.Id).Count });
            }
            // A selected category that is hidden or unknown falls back to the first visible one;
            // for example, a non-staff account left on "staff" lands on "news".
            if (!m.Categorias.Exists(c => c.Id == m.CategoriaId)) m.CategoriaId = m.Categorias[0].Id;
            var lista = _topicosForum.FindAll(t => t.Categoria == m.CategoriaId);
            // Fixados primeiro; depois o de atividade mais recente.
            lista.Sort((a, b) => a.Fixado != b.Fixado ? (a.Fixado ? -1 : 1) : Ultima(b).CompareTo(Ultima(a)));
            // Replies exclude the opening message, so a topic with two messages shows 1.
            m.Topicos = lista.ConvertAll(t => new Topico
            {
                Id = t.Id, Titulo = t.Titulo, Autor = t.Autor, Cargo = t.Cargo, Fixado = t.Fixado,
                Respostas = t.Mensagens.Count - 1, Quando = Formato.Quando(Ultima(t)),
            });
        }

        public void CarregarTopicos(Modelo m, Action pronto)
        {
            PreencherTopicos(m);
            // Here the data is filled in synchronously, so pronto runs before the method returns.
            pronto?.Invoke();
        }

        /// <summary>Abre o tópico em m.Topico (uma cópia) e mostra a categoria dele; "" ou o código da falha.</summary>
        public void CarregarTopico(Modelo m, long id, Action<string> fim)
        {
            var t = TopicoVisivel(m, id);
            // A missing topic and a staff topic requested by a non-staff account get the same
            // code.
            if (t == null) { fim?.Invoke(CodigosApi.RespostaInvalida); return; }
            // The open topic's category becomes the selected one, so the topic list refreshes to
            // match it.
            m.CategoriaId = t.Categoria;
            PreencherTopicos(m);
            // The message list is copied, so replies added later appear only after another
            // CarregarTopico.
            m.Topico = new TopicoAberto { Id = t.Id, Titulo = t.Titulo, Fechado = t.Fechado, Mensagens = new List<MensagemFio>(t.Mensagens) };
            fim?.Invoke("");
        }

        /// <summary>"" quando a resposta entrou; um tópico fechado recusa com PedidoFechado.</summary>
        public void ResponderTopico(Modelo m, long id, string corpo, Action<string> fim)
        {
            // The checks run in order: session, visibility, closed topic, then empty body.
            if (Ativa(m) == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            var t = TopicoVisivel(m, id);
            if (t == null) { fim?.Invoke(CodigosApi.RespostaInvalida); return; }
            if (t.Fechado) { fim?.Invoke(CodigosApi.PedidoFechado); return; }
            if (string.IsNullOrWhiteSpace(corpo)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            // The reply is signed with the same author name and role that new topics use.
            t.Mensagens.Add(new MensagemFio { Autor = NomeAutor(m), Cargo = m.ContaAtiva.Papel, Equipe = Equipe(m),
                Corpo = corpo.Trim(), Data = DateTime.UtcNow });
            fim?.Invoke("");
        }

        /// <summary>"" quando o tópico foi criado: ele fica aberto em m.Topico, na sua categoria.</summary>
        public void CriarTopico(Modelo m, string categoria, string titulo, string corpo, Action<string> fim)
        {
            if (Ativa(m) == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            var cat = _categoriasForum.Find(c => c.Id == categoria);
            if (cat == null || cat.SoStaff && !Equipe(m)) { fim?.Invoke(CodigosApi.RespostaInvalida); return; }
            if (string.IsNullOrWhiteSpace(titulo) || string.IsNullOrWhiteSpace(corpo)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            // The next id is one above the largest existing id, starting at 1 for an empty list:
            // with ids 1 to 7 the new topic gets 8.
            long id = 1;
            foreach (var x in _topicosForum) id = Math.Max(id, x.Id + 1);
            var autor = NomeAutor(m);
            _topicosForum.Add(new TopicoDemo { Id = id, Categoria = categoria, Titulo = titulo.Trim(), Autor = autor,
                Cargo = m.ContaAtiva.Papel, Mensagens = { new MensagemFio { Autor = autor, Cargo = m.ContaAtiva.Papel,
                Equipe = Equipe(m), Corpo = corpo.Trim(), Data = DateTime.UtcNow } } });
            // CarregarTopico opens the new topic, selects its category and passes its result to
            // fim.
            CarregarTopico(m, id, fim);
        }

        // ---- suporte

        /// <summary>A lista m.Pedidos a partir dos pedidos da conta aberta, do mais novo ao mais velho.</summary>
        private void PreencherPedidos(Modelo m)
        {
            var a = Ativa(m);
            m.Pedidos = new List<Pedido>();
            // Without a session the list stays empty rather than keeping the previous account's
            // tickets.
            if (a == null) return;
            foreach (var p in a.Pedidos)
            {
                // A ticket's date is the date of its first message; a ticket with no messages uses
                // the current time.
                m.Pedidos.Add(new Pedido { Id = p.Id, Codigo = p.Codigo, Assunto = p.Assunto, Estado = p.Estado,
                    Data = p.Mensagens.Count > 0 ? p.Mensagens[0].Data : DateTime.UtcNow });
            }
            // Tickets are sorted newest first by that date.
            m.Pedidos.Sort((x, y) => y.Data.CompareTo(x.Data));
        }

        private PedidoAberto PedidoDaConta(Modelo m, long id)
        {
            var a = Ativa(m);
            // Only the active account's tickets are searched, so another account's id gives null.
            return a == null ? null : a.Pedidos.Find(p => p.Id == id);
        }

        private static bool MensagemValida(string mensagem)
        {
            int n = (mensagem ?? "").Trim().Length;
            // The length is measured after trimming, so surrounding spaces do not count toward the
            // limits, and null counts as empty.
            return n >= CategoriasSuporte.MensagemMin && n <= CategoriasSuporte.MensagemMax;
        }

        /// <summary>Abre o pedido em m.Pedido (uma cópia); "" ou o código da falha.</summary>
        public void CarregarPedido(Modelo m, long id, Action<string> fim)
        {
            var p = PedidoDaConta(m, id);
            // Without a session the code reports no session; a ticket missing from a signed-in
            // account reports an invalid response.
            if (p == null) { fim?.Invoke(Ativa(m) == null ? CodigosApi.SemSessao : CodigosApi.RespostaInvalida); return; }
            PreencherPedidos(m);
            m.Pedido = new PedidoAberto { Id = p.Id, Codigo = p.Codigo, Assunto = p.Assunto, Estado = p.Estado,
                Mensagens = new List<MensagemFio>(p.Mensagens) };
            fim?.Invoke("");
        }

        /// <summary>
        /// "" quando o pedido foi aberto (fica em m.Pedido); a mensagem fora de MensagemMin..MensagemMax
        /// recusa com CamposAusentes, o personagem de outra conta e a compra que não existe com seus códigos.
        /// A compra é a posição (a partir de 1) em m.Historico, como a página a mostra; 0 é nenhuma, como o personagem.
        /// </summary>
        public void EnviarPedido(Modelo m, string categoria, long personagemId, long compraId, string mensagem, Action<string> fim)
        {
            var a = Ativa(m);
            if (a == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            // The category must be one of CategoriasSuporte.Todas; a bad category and a bad
            // message length share the CamposAusentes code.
            if (Array.IndexOf(CategoriasSuporte.Todas, categoria) < 0 || !MensagemValida(mensagem))
            {
                fim?.Invoke(CodigosApi.CamposAusentes);
                return;
            }
            var personagem = a.Personagens.Find(p => p.Id == personagemId);
            // Character id 0 means none; any other id must belong to the active account.
            if (personagemId != 0 && personagem == null) { fim?.Invoke(CodigosApi.PersonagemDeOutraConta); return; }
            // compraId is a 1-based position: with 3 history entries, 0 to 3 are accepted, and 3
            // reads Historico[2].
            if (compraId < 0 || compraId > m.Historico.Count) { fim?.Invoke(CodigosApi.CompraNaoEncontrada); return; }
            long id = 1;
            // Ids are unique across every saved account's tickets, one above the largest found.
            foreach (var c in _contas)
                foreach (var p in c.Pedidos) id = Math.Max(id, p.Id + 1);
            string texto = mensagem.Trim();
            // The character and the purchase are appended to the first message as extra lines,
            // each after a dash.
            if (personagem != null) texto += "\n— " + personagem.Nome;
            if (compraId > 0) texto += "\n— " + m.Historico[(int)compraId - 1].Item;
            // The code is "#" followed by the id padded to five digits, so id 12 gives "#00012".
            a.Pedidos.Add(new PedidoAberto { Id = id, Codigo = "#" + id.ToString("D5"), Assunto = Controlador.NomeCategoriaSuporte(categoria),
                Estado = CategoriasSuporte.EstadoAguardandoEquipe,
                Mensagens = { new MensagemFio { Autor = NomeAutor(m), Corpo = texto, Data = DateTime.UtcNow } } });
            // The new ticket is opened through CarregarPedido, which also rebuilds the ticket
            // list.
            CarregarPedido(m, id, fim);
        }

        /// <summary>"" quando a resposta entrou; um pedido fechado recusa com PedidoFechado.</summary>
        public void ResponderPedido(Modelo m, long id, string mensagem, Action<string> fim)
        {
            var p = PedidoDaConta(m, id);
            if (p == null) { fim?.Invoke(Ativa(m) == null ? CodigosApi.SemSessao : CodigosApi.RespostaInvalida); return; }
            // A closed ticket refuses before the message length is checked.
            if (Controlador.PedidoEncerrado(p.Estado)) { fim?.Invoke(CodigosApi.PedidoFechado); return; }
            if (!MensagemValida(mensagem)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            p.Mensagens.Add(new MensagemFio { Autor = NomeAutor(m), Corpo = mensagem.Trim(), Data = DateTime.UtcNow });
            // A reply from the user puts the ticket back to waiting for the staff.
            p.Estado = CategoriasSuporte.EstadoAguardandoEquipe;
            fim?.Invoke("");
        }

        /// <summary>"" quando o pedido foi encerrado; um já fechado recusa com PedidoFechado.</summary>
        public void EncerrarPedido(Modelo m, long id, Action<string> fim)
        {
            var p = PedidoDaConta(m, id);
            if (p == null) { fim?.Invoke(Ativa(m) == null ? CodigosApi.SemSessao : CodigosApi.RespostaInvalida); return; }
            if (Controlador.PedidoEncerrado(p.Estado)) { fim?.Invoke(CodigosApi.PedidoFechado); return; }
            // Only the state changes; the messages are kept.
            p.Estado = CategoriasSuporte.EstadoFechado;
            fim?.Invoke("");
        }
    }
}
