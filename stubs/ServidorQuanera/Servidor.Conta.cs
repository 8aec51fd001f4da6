// Stand-in for the account API used by the launcher's account page: the password change
// (api.portal.example/auth/change_password.php), plus the per-account state of the shop, forum and
// support areas (characters, wallet, points, tickets), keyed by the account id of Servidor.Auth.
using System;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        /// <summary>Answers with the account of the request's token: id, role and the name it signs with; 401 without one.</summary>
        private object ComAutor(Chamada c, Func<long, string, string, object> tratar)
        {
            var conta = ContaDoToken(c.Texto("token"), out _);
            if (conta == null) return Recusar(c, 401, CodigosApi.AuthRequerida);
            var l = Loja(conta.Id);
            return tratar(conta.Id, conta.Papel, l.Personagens.Count > 0 ? l.Personagens[0].Nome : conta.Email.Split('@')[0]);
        }

        /// <summary>The shop is Live only: a PBE token is refused with 403, unless the call also serves PBE (redeem).</summary>
        private object ComConta(Chamada c, Func<long, ContaLoja, object> tratar, bool pbe = false)
        {
            var conta = ContaDoToken(c.Texto("token"), out var env);
            if (conta == null) return Recusar(c, 401, CodigosApi.AuthRequerida);
            if (!pbe && env == "pbe") return Recusar(c, 403, CodigosApi.LojaSoLive);
            return tratar(conta.Id, Loja(conta.Id));
        }

        /// <summary>Seeded characters, wallet, points and tickets of the seeded accounts; others start empty, in BRL.</summary>
        private ContaLoja SemearLoja(long contaId)
        {
            var l = new ContaLoja();
            PersonagemConta P(long id, string nome, string classe, int nivel) => new PersonagemConta { Id = id, Nome = nome, Classe = classe, Nivel = nivel };
            switch (contaId)
            {
                case 1001:
                    l.CarteiraCents = 12550; l.Pontos = 2400;
                    l.Personagens.AddRange(new[] { P(501, "Aurélia", "sacerdotisa", 87), P(502, "Borin", "guerreiro", 64) });
                    var p = NovoPedido(contaId, CategoriasSuporte.Pagamento, 501, 0, "Comprei cristais e eles não apareceram.", DateTime.UtcNow.AddDays(-2));
                    p.Mensagens.Add(new MensagemSuporte
                    { DaEquipe = true, Corpo = "Já localizamos a compra; a entrega sai em até 24 horas.", CriadoEm = p.Detalhe.AtualizadoEm });
                    p.Detalhe.Estado = CategoriasSuporte.EstadoRespondido;
                    break;
                case 1002:
                    l.Moeda = "EUR"; l.CarteiraCents = 2000; l.Pontos = 600;
                    l.Personagens.AddRange(new[] { P(601, "Selene", "maga", 71), P(602, "Tarik", "ladino", 40) });
                    NovoPedido(contaId, CategoriasSuporte.Outro, 601, 0, "O jogo fecha logo depois da tela de carregamento.", DateTime.UtcNow.AddHours(-5));
                    break;
                case 1003:
                    l.Pontos = 150;
                    l.Personagens.Add(P(701, "Kael", "guerreiro", 12));
                    break;
            }
            if (l.CarteiraCents > 0)
                l.Movimentos.Add(new MovimentoCarteira { Tipo = "topup", Moeda = l.Moeda, DeltaCentavos = l.CarteiraCents, Referencia = "seed", CriadoEm = Agora() });
            return l;
        }

        partial void RotasConta()
        {
            // Live and PBE sessions change the same password (ServicoAuth.TrocarSenha calls the session's base).
            foreach (var b in new[] { "/auth/", "/auth-pbe/" }) Rota(b + "change_password.php", c =>
            {
                var conta = ContaDoToken(c.Texto("token"), out _);
                if (conta == null) return Recusar(c, 401, CodigosApi.AuthRequerida);
                string atual = c.Texto("current_password") ?? "", nova = c.Texto("new_password") ?? "";
                if (nova.Length == 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                if (atual != conta.Senha) return Recusar(c, 403, CodigosApi.SenhaAtualIncorreta);
                if (nova.Length < 8) return Recusar(c, 400, "weak_password", "Password too short");
                conta.Senha = nova;
                return new RespostaTrocarSenha { Ok = true, SessoesEncerradas = EncerrarOutrasSessoes(conta, c.Texto("token")) };
            });
        }
    }
}
