using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// O fórum pelo ServicoForum: categorias, tópicos da categoria escolhida, um tópico (o corpo e as
    /// respostas), responder e criar. fim recebe "" ou o código que a página mostra.
    /// </summary>
    public partial class FonteServidor
    {
        public async void CarregarTopicos(Modelo m, Action pronto)
        {
            var falha = await PreencherTopicos(m);
            if (falha != null) m.Erro = Controlador.Mensagem(falha);
            pronto?.Invoke();
        }

        /// <summary>Categorias visíveis com a contagem de tópicos, e os tópicos da categoria escolhida; o código da falha ou null.</summary>
        private async Task<string> PreencherTopicos(Modelo m)
        {
            var s = await Sessao(m);
            if (!s.Ok) return s.Codigo;
            var cats = await _servicos.Forum.Categorias();
            if (!cats.Ok) return cats.Codigo;
            m.Categorias = cats.Dados.Categorias.ConvertAll(c => new Categoria
            {
                Id = c.Slug ?? "", Nome = c.Nome ?? c.Slug ?? "", Topicos = c.Topicos, SoStaff = c.SoEquipe,
            });
            if (m.Categorias.Count == 0) { m.Topicos = new List<Topico>(); return null; }
            if (!m.Categorias.Exists(c => c.Id == m.CategoriaId)) m.CategoriaId = m.Categorias[0].Id;
            var t = await _servicos.Forum.Topicos(m.CategoriaId);
            if (!t.Ok) return t.Codigo;
            m.Topicos = t.Dados.Topicos.ConvertAll(x => new Topico
            {
                Id = x.Id, Titulo = x.Titulo ?? "", Autor = x.Autor ?? "", Cargo = x.CargoAutor ?? "", Fixado = x.Fixado,
                Respostas = x.Respostas, Quando = Formato.Quando(DataServidor(x.AtualizadoEm ?? x.CriadoEm)),
            });
            return null;
        }

        /// <summary>Abre o tópico em m.Topico: o corpo do tópico é a primeira mensagem, as respostas seguem.</summary>
        public async void CarregarTopico(Modelo m, long id, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Forum.Topico(id);
            if (!r.Ok || r.Dados.Topico == null) { fim?.Invoke(CodigoForum(r.Ok ? null : r.Codigo)); return; }
            var d = r.Dados.Topico;
            var aberto = new TopicoAberto { Id = d.Id, Titulo = d.Titulo ?? "", Fechado = d.Fechado };
            aberto.Mensagens.Add(Mensagem(d.Autor, d.CargoAutor, d.Corpo, d.CriadoEm));
            foreach (var x in r.Dados.Mensagens) aberto.Mensagens.Add(Mensagem(x.Autor, x.CargoAutor, x.Corpo, x.CriadoEm));
            await PreencherTopicos(m);
            m.Topico = aberto;
            fim?.Invoke("");
        }

        private static MensagemFio Mensagem(string autor, string cargo, string corpo, string data)
        {
            cargo = string.IsNullOrEmpty(cargo) ? "player" : cargo;
            return new MensagemFio { Autor = autor ?? "", Cargo = cargo, Equipe = cargo != "player", Corpo = corpo ?? "", Data = DataServidor(data) };
        }

        /// <summary>Os bytes de uma imagem do fórum, pelos Arquivos (com --servidor, como a API); null na falha.</summary>
        public async void CarregarImagem(string url, Action<byte[]> fim)
        {
            var copia = new MemoryStream();
            try { using (var r = await Arquivos.Abrir(url, 0, default)) await r.Conteudo.CopyToAsync(copia); }
            catch (Exception) { copia = null; }
            fim?.Invoke(copia?.ToArray());
        }

        /// <summary>"" quando a resposta entrou (o Controlador recarrega o tópico).</summary>
        public async void ResponderTopico(Modelo m, long id, string corpo, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Forum.Responder(id, (corpo ?? "").Trim());
            fim?.Invoke(r.Ok ? "" : CodigoForum(r.Codigo));
        }

        /// <summary>"" quando o tópico foi criado: ele fica aberto em m.Topico, na sua categoria.</summary>
        public async void CriarTopico(Modelo m, string categoria, string titulo, string corpo, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Forum.CriarTopico(categoria, (titulo ?? "").Trim(), (corpo ?? "").Trim());
            if (!r.Ok) { fim?.Invoke(CodigoForum(r.Codigo)); return; }
            m.CategoriaId = categoria;
            CarregarTopico(m, r.Dados.TopicoId, fim);
        }

        /// <summary>As recusas do fórum como a página as mostra: tópico fechado e tópico (ou categoria) que não existe.</summary>
        internal static string CodigoForum(string codigo)
        {
            switch (codigo)
            {
                case "thread_locked": return CodigosApi.PedidoFechado;
                case null: case "": case "http_404": case "thread_not_found": case "category_not_found": return CodigosApi.RespostaInvalida;
                default: return codigo;
            }
        }
    }
}
