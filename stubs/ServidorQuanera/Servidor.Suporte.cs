// Stand-in for the support API (api.portal.example/support/*.php): the account's tickets, one
// ticket, new ticket, reply and close, computed from the request; a closed ticket refuses replies.
using System;
using System.Collections.Generic;
using System.Linq;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        private sealed class PedidoServidor
        {
            public PedidoDetalhe Detalhe;
            public List<MensagemSuporte> Mensagens = new List<MensagemSuporte>();
        }

        /// <summary>At most this many tickets open at once, and opened per day, per account.</summary>
        public const int MaximoAbertos = 5, MaximoPorDia = 10;
        private readonly List<PedidoServidor> _pedidos = new List<PedidoServidor>();

        private PedidoServidor NovoPedido(long conta, string categoria, long personagem, long compra, string mensagem, DateTime quando)
        {
            string data = Data(quando);
            var p = new PedidoServidor
            {
                Detalhe = new PedidoDetalhe
                {
                    Id = _pedidos.Count + 1, ContaId = conta, Categoria = categoria, Estado = CategoriasSuporte.EstadoAguardandoEquipe,
                    PersonagemId = personagem, CompraId = compra, CriadoEm = data, AtualizadoEm = data,
                },
            };
            p.Mensagens.Add(new MensagemSuporte { Corpo = mensagem, CriadoEm = data, ContaId = conta });
            _pedidos.Add(p);
            return p;
        }

        private static bool MensagemValida(string m)
            => m.Length >= CategoriasSuporte.MensagemMin && m.Length <= CategoriasSuporte.MensagemMax;

        private PedidoServidor PedidoDa(Chamada c, long conta)
            => _pedidos.Find(p => p.Detalhe.Id == ((long?)c.Corpo["id"] ?? 0) && p.Detalhe.ContaId == conta);

        partial void RotasSuporte()
        {
            Rota("/support/tickets.php", c => ComAutor(c, (id, papel, nome) => new RespostaPedidos
            {
                Ok = true, Equipe = EhEquipe(papel),
                Pedidos = _pedidos.Where(p => p.Detalhe.ContaId == id).OrderByDescending(p => p.Detalhe.Id).Select(p => new PedidoSuporte
                {
                    Id = p.Detalhe.Id, Categoria = p.Detalhe.Categoria, Estado = p.Detalhe.Estado, CriadoEm = p.Detalhe.CriadoEm,
                    AtualizadoEm = p.Detalhe.AtualizadoEm, UltimaDaEquipe = p.Mensagens[p.Mensagens.Count - 1].DaEquipe, ContaId = id,
                }).ToList(),
            }));
            Rota("/support/ticket.php", c => ComAutor(c, (id, papel, nome) =>
            {
                var p = PedidoDa(c, id);
                if (p == null) return Recusar(c, 404, "ticket_not_found");
                return new RespostaPedido { Ok = true, Pedido = p.Detalhe, Mensagens = p.Mensagens };
            }));
            Rota("/support/create.php", c => ComAutor(c, (id, papel, nome) =>
            {
                string categoria = c.Texto("category"), mensagem = (c.Texto("message") ?? "").Trim();
                long personagem = (long?)c.Corpo["character_id"] ?? 0, compra = (long?)c.Corpo["purchase_id"] ?? 0;
                if (Array.IndexOf(CategoriasSuporte.Todas, categoria) < 0 || !MensagemValida(mensagem))
                    return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                if (personagem != 0 && !Loja(id).Personagens.Exists(x => x.Id == personagem))
                    return Recusar(c, 403, CodigosApi.PersonagemDeOutraConta);
                if (compra != 0 && !_compras.Exists(x => x.Id == compra && x.ContaId == id)) return Recusar(c, 404, "purchase_not_found");
                var meus = _pedidos.Where(p => p.Detalhe.ContaId == id).ToList();
                if (meus.Count(p => p.Detalhe.Estado != CategoriasSuporte.EstadoFechado) >= MaximoAbertos)
                    return Recusar(c, 429, CodigosApi.MuitosPedidosAbertos);
                if (meus.Count(p => p.Detalhe.CriadoEm.StartsWith(Agora().Substring(0, 10))) >= MaximoPorDia)
                    return Recusar(c, 429, CodigosApi.MuitosPedidosHoje);
                return new RespostaCriarPedido { Ok = true, PedidoId = NovoPedido(id, categoria, personagem, compra, mensagem, DateTime.UtcNow).Detalhe.Id };
            }));
            Rota("/support/reply.php", c => ComAutor(c, (id, papel, nome) =>
            {
                var p = PedidoDa(c, id);
                string mensagem = (c.Texto("message") ?? "").Trim();
                if (p == null) return Recusar(c, 404, "ticket_not_found");
                if (p.Detalhe.Estado == CategoriasSuporte.EstadoFechado) return Recusar(c, 409, CodigosApi.PedidoFechado);
                if (!MensagemValida(mensagem)) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                p.Detalhe.AtualizadoEm = Agora();
                p.Mensagens.Add(new MensagemSuporte { Corpo = mensagem, CriadoEm = p.Detalhe.AtualizadoEm, ContaId = id });
                p.Detalhe.Estado = CategoriasSuporte.EstadoAguardandoEquipe;
                return new RespostaEstadoPedido { Ok = true, Estado = p.Detalhe.Estado };
            }));
            Rota("/support/close.php", c => ComAutor(c, (id, papel, nome) =>
            {
                var p = PedidoDa(c, id);
                if (p == null) return Recusar(c, 404, "ticket_not_found");
                if (p.Detalhe.Estado == CategoriasSuporte.EstadoFechado) return Recusar(c, 409, CodigosApi.PedidoFechado);
                p.Detalhe.Estado = CategoriasSuporte.EstadoFechado;
                p.Detalhe.AtualizadoEm = p.Detalhe.FechadoEm = Agora();
                return new RespostaEstadoPedido { Ok = true, Estado = p.Detalhe.Estado };
            }));
        }
    }
}
