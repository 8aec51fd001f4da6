using System;
using System.Threading.Tasks;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// A conta e o suporte: os dados da página (personagens, carteira, histórico, pontos e pedidos),
    /// a troca de senha, o resgate de códigos (ServicoMarketing) e os pedidos de suporte
    /// (ServicoSuporte). fim recebe "" ou o código que a página mostra.
    /// </summary>
    public partial class FonteServidor
    {
        /// <summary>Depois de cada entrada, o que a conta tem chega ao modelo.</summary>
        partial void Entrou(Modelo m) { CarregarConta(m, m.Notificar); }

        public async void CarregarConta(Modelo m, Action pronto)
        {
            var conta = m.ContaAtiva;
            var s = await Sessao(m);
            string falha = s.Ok ? null : s.Codigo;
            if (s.Ok)
            {
                // Numa sessão PBE a loja não responde (shop_live_only): a página mostra o que houver.
                var loja = await SincronizarLoja(m);
                falha = await PreencherPedidos(m) ?? (loja == CodigosApi.LojaSoLive ? null : loja);
                // O servidor recusou o jeton: a conta passa a pedir renovação ou a senha.
                if (falha == CodigosApi.AuthRequerida) { _contas.MarcarExpirada(s.Dados); Sincronizar(m); }
            }
            // A conta pode ter saído enquanto carregava: o erro não vai para outra tela.
            if (falha != null && m.ContaAtiva == conta) m.Erro = Controlador.Mensagem(falha);
            pronto?.Invoke();
        }

        public async void TrocarSenha(Modelo m, string atual, string nova, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Auth.TrocarSenha(s.Dados, atual, nova);
            fim?.Invoke(r.Ok ? "" : r.Codigo);
        }

        /// <summary>fim(erro, premio): premio diz quantos pontos o código creditou (o saldo antes e depois).</summary>
        public async void ResgatarCodigo(Modelo m, string codigo, Action<string, string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo, ""); return; }
            bool comPontos = await Pontos(m) == null;
            long antes = m.PontosQuanera;
            var r = await _servicos.Marketing.Resgatar(codigo);
            if (!r.Ok) { fim?.Invoke(r.Codigo, ""); return; }
            comPontos = comPontos && await Pontos(m) == null;
            string premio = comPontos && m.PontosQuanera > antes ? L.F("{0} pontos Quanera", Formato.N(m.PontosQuanera - antes)) : r.Dados.Tipo ?? "";
            fim?.Invoke("", premio);
        }

        // ---- suporte

        private async Task<string> PreencherPedidos(Modelo m)
        {
            var r = await _servicos.Suporte.Pedidos();
            if (!r.Ok) return r.Codigo;
            m.Pedidos = r.Dados.Pedidos.ConvertAll(p => new Pedido
            {
                Id = p.Id, Codigo = "#" + p.Id.ToString("D5"), Assunto = Controlador.NomeCategoriaSuporte(p.Categoria),
                Estado = p.Estado ?? "", Data = DataServidor(p.CriadoEm),
            });
            m.Pedidos.Sort((x, y) => y.Data.CompareTo(x.Data));
            return null;
        }

        /// <summary>Abre o pedido em m.Pedido; "" ou o código da falha.</summary>
        public async void CarregarPedido(Modelo m, long id, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Suporte.Pedido(id);
            if (!r.Ok || r.Dados.Pedido == null) { fim?.Invoke(CodigoSuporte(r.Ok ? null : r.Codigo)); return; }
            var d = r.Dados.Pedido;
            var conta = m.ContaAtiva;
            string autor = conta == null ? "" : conta.Principal != null && !string.IsNullOrEmpty(conta.Principal.Nome) ? conta.Principal.Nome
                : conta.Email.Split('@')[0];
            var aberto = new PedidoAberto
            {
                Id = d.Id, Codigo = "#" + d.Id.ToString("D5"), Assunto = Controlador.NomeCategoriaSuporte(d.Categoria), Estado = d.Estado ?? "",
            };
            foreach (var x in r.Dados.Mensagens)
                aberto.Mensagens.Add(new MensagemFio
                {
                    Autor = x.DaEquipe ? L.T("Equipe Quanera") : autor, Cargo = x.DaEquipe ? "Suporte" : conta?.Papel ?? "player",
                    Equipe = x.DaEquipe, Corpo = x.Corpo ?? "", Data = DataServidor(x.CriadoEm),
                });
            await PreencherPedidos(m);
            m.Pedido = aberto;
            fim?.Invoke("");
        }

        /// <summary>
        /// A compra é a posição (a partir de 1) em m.Historico, como a página a escolhe; vai ao servidor
        /// pelo id dela. 0 é nenhuma, como o personagem.
        /// </summary>
        public async void EnviarPedido(Modelo m, string categoria, long personagemId, long compraId, string mensagem, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            if (compraId < 0 || compraId > _idsHistorico.Count) { fim?.Invoke(CodigosApi.CompraNaoEncontrada); return; }
            long compra = compraId == 0 ? 0 : _idsHistorico[(int)compraId - 1];
            var r = await _servicos.Suporte.Criar(categoria, personagemId, compra, (mensagem ?? "").Trim());
            if (!r.Ok) { fim?.Invoke(CodigoSuporte(r.Codigo)); return; }
            CarregarPedido(m, r.Dados.PedidoId, fim);
        }

        /// <summary>"" quando a resposta entrou; um pedido fechado recusa com PedidoFechado.</summary>
        public async void ResponderPedido(Modelo m, long id, string mensagem, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Suporte.Responder(id, (mensagem ?? "").Trim());
            fim?.Invoke(r.Ok ? "" : CodigoSuporte(r.Codigo));
        }

        /// <summary>"" quando o pedido foi encerrado; um já fechado recusa com PedidoFechado.</summary>
        public async void EncerrarPedido(Modelo m, long id, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var r = await _servicos.Suporte.Encerrar(id);
            fim?.Invoke(r.Ok ? "" : CodigoSuporte(r.Codigo));
        }

        /// <summary>As recusas do suporte como a página as mostra: pedido e compra que não existem.</summary>
        internal static string CodigoSuporte(string codigo)
        {
            switch (codigo)
            {
                case null: case "": case "http_404": case "ticket_not_found": return CodigosApi.RespostaInvalida;
                case "purchase_not_found": return CodigosApi.CompraNaoEncontrada;
                default: return codigo;
            }
        }
    }
}
