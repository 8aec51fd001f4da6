// Stand-in for the forum API (api.portal.example/forum/*.php): categories, threads, one thread,
// reply and new thread, computed from the request and the in-memory threads; posts are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        private sealed class TopicoForum
        {
            public TopicoDetalhe Detalhe;
            public string Categoria;
            public bool Fixado;
            public List<MensagemForum> Respostas = new List<MensagemForum>();
        }

        private static readonly (string Slug, string Nome, bool Eventos, bool SoEquipe)[] CategoriasForum =
        {
            ("news", "Notícias", false, false), ("events", "Eventos", true, false), ("questions", "Dúvidas", false, false),
            ("guides", "Guias", false, false), ("staff", "Sala da equipe", false, true),
        };

        /// <summary>The image of a seeded thread (mapa-inicial.png).</summary>
        public const string ImagemForum = "/assets/guias/mapa-inicial.png";
        private readonly List<TopicoForum> _topicos = new List<TopicoForum>();
        private long _proximaMensagem = 100;

        private TopicoForum NovoTopicoForum(string categoria, long conta, string autor, string cargo, string titulo, string corpo,
            bool fixado = false, bool fechado = false)
        {
            var agora = Agora();
            var t = new TopicoForum
            {
                Categoria = categoria, Fixado = fixado,
                Detalhe = new TopicoDetalhe
                {
                    Id = _topicos.Count + 1, CategoriaId = Array.FindIndex(CategoriasForum, x => x.Slug == categoria) + 1,
                    ContaId = conta, Autor = autor, CargoAutor = cargo, Titulo = titulo, Corpo = corpo, Fechado = fechado,
                    SoEquipe = categoria == "staff", Idioma = "pt", CriadoEm = agora, AtualizadoEm = agora,
                },
            };
            _topicos.Add(t);
            return t;
        }

        private void ResponderForum(TopicoForum t, long conta, string autor, string cargo, string corpo)
        {
            var agora = Agora();
            t.Respostas.Add(new MensagemForum
            {
                Id = ++_proximaMensagem, ContaId = conta, Autor = autor, CargoAutor = cargo, Corpo = corpo, Idioma = "pt", CriadoEm = agora,
            });
            t.Detalhe.Respostas = t.Respostas.Count;
            t.Detalhe.AtualizadoEm = agora;
        }

        /// <summary>Threads 1–3 are the ones the home page's news link to (Servidor.Site.cs).</summary>
        private void SemearForum()
        {
            NovoTopicoForum("news", 0, "Equipe Quanera", "admin", "Bem-vindos ao fórum de Quanera",
                "[b]Bem-vindos![/b] Leiam as regras antes de publicar.", true, true);
            var v = NovoTopicoForum("news", 0, "Lume", "staff", "Notas da versão 1.0.1",
                "[list][*]Masmorra do Recife Afogado.[*]Pesca em grupo rende mais.[/list]");
            ResponderForum(v, 0, "Bruma", "player", "Obrigada pelas correções!");
            NovoTopicoForum("guides", 0, "Lume", "staff", "Guia rápido: primeiros passos",
                "[list][*]Escolha um servidor perto de você.[*]Complete as missões da vila inicial.[/list]\n" +
                "[img]https://gamesite.example" + ImagemForum + "[/img]", true);
            NovoTopicoForum("questions", 0, "Bruma", "player", "Qual classe escolher?", "Estou entre [b]arqueira[/b] e [b]mago[/b].");
            NovoTopicoForum("events", 0, "Lume", "staff", "Caça ao tesouro no sábado", "Começa às 20h no servidor Brasil.");
            NovoTopicoForum("staff", 0, "Lume", "staff", "Escala dos eventos", "Sábado: caça ao tesouro. Domingo: arena.");
        }

        private static bool EhEquipe(string papel) => !string.IsNullOrEmpty(papel) && papel != "player";

        private static bool Visivel(string categoria, string papel)
            => Array.Exists(CategoriasForum, x => x.Slug == categoria && (!x.SoEquipe || EhEquipe(papel)));

        partial void RotasForum()
        {
            SemearForum();
            var png = new MemoryStream();
            typeof(Servidor).Assembly.GetManifestResourceStream("mapa-inicial.png").CopyTo(png);
            Rota(ImagemForum, c => { c.Bytes = png.ToArray(); return null; });
            Rota("/forum/categories.php", c => ComAutor(c, (id, papel, nome) => new RespostaCategorias
            {
                Ok = true,
                Categorias = CategoriasForum.Where(x => Visivel(x.Slug, papel)).Select(x => new CategoriaForum
                {
                    Slug = x.Slug, Nome = x.Nome, Eventos = x.Eventos, SoEquipe = x.SoEquipe,
                    Topicos = _topicos.Count(t => t.Categoria == x.Slug),
                    UltimaAtividade = _topicos.Where(t => t.Categoria == x.Slug).Select(t => t.Detalhe.AtualizadoEm).DefaultIfEmpty("").Max(),
                }).ToList(),
            }));
            Rota("/forum/threads.php", c => ComAutor(c, (id, papel, nome) =>
            {
                string cat = c.Texto("category");
                if (!Visivel(cat, papel)) return Recusar(c, 404, "category_not_found");
                // Pinned first, then the latest activity.
                var lista = _topicos.Where(t => t.Categoria == cat).OrderByDescending(t => t.Fixado)
                    .ThenByDescending(t => t.Detalhe.AtualizadoEm).ThenByDescending(t => t.Detalhe.Id).ToList();
                return new RespostaTopicos
                {
                    Ok = true, Categoria = cat, SoEquipe = cat == "staff", Pagina = 1, Paginas = 1, Total = lista.Count,
                    Topicos = lista.Select(t => new TopicoResumo
                    {
                        Id = t.Detalhe.Id, Titulo = t.Detalhe.Titulo, Autor = t.Detalhe.Autor, CargoAutor = t.Detalhe.CargoAutor,
                        Respostas = t.Respostas.Count, Visualizacoes = t.Detalhe.Visualizacoes, Fixado = t.Fixado,
                        Fechado = t.Detalhe.Fechado, Idioma = t.Detalhe.Idioma, CriadoEm = t.Detalhe.CriadoEm, AtualizadoEm = t.Detalhe.AtualizadoEm,
                    }).ToList(),
                };
            }));
            Rota("/forum/thread.php", c => ComAutor(c, (id, papel, nome) =>
            {
                var t = _topicos.Find(x => x.Detalhe.Id == ((long?)c.Corpo["id"] ?? 0) && Visivel(x.Categoria, papel));
                if (t == null) return Recusar(c, 404, "thread_not_found");
                t.Detalhe.Visualizacoes++;
                return new RespostaTopico { Ok = true, Topico = t.Detalhe, Mensagens = t.Respostas, TraducaoPedida = c.Texto("tr") };
            }));
            Rota("/forum/reply.php", c => ComAutor(c, (id, papel, nome) =>
            {
                var t = _topicos.Find(x => x.Detalhe.Id == ((long?)c.Corpo["thread_id"] ?? 0) && Visivel(x.Categoria, papel));
                if (t == null) return Recusar(c, 404, "thread_not_found");
                if (t.Detalhe.Fechado) return Recusar(c, 403, "thread_locked");
                string corpo = (c.Texto("body") ?? "").Trim();
                if (corpo.Length == 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                ResponderForum(t, id, nome, papel, corpo);
                return new RespostaResponderForum { Ok = true, Publicado = true };
            }));
            Rota("/forum/create.php", c => ComAutor(c, (id, papel, nome) =>
            {
                string cat = c.Texto("category"), titulo = (c.Texto("title") ?? "").Trim(), corpo = (c.Texto("body") ?? "").Trim();
                if (!Visivel(cat, papel)) return Recusar(c, 404, "category_not_found");
                if (titulo.Length == 0 || corpo.Length == 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                return new RespostaCriarTopico { Ok = true, TopicoId = NovoTopicoForum(cat, id, nome, papel, titulo, corpo).Detalhe.Id };
            }));
        }
    }
}
