using System;
using System.Collections.Generic;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// A loja da demonstração, com as regras da loja real: consentimentos e personagem exigidos,
    /// pontos que descontam (um ponto, um centavo), carteira que só paga com saldo, compras fechadas.
    /// O cartão abre o checkout e a compra fica pendente: nada a paga na demonstração.
    /// </summary>
    public partial class FonteDemonstracao
    {
        /// <summary>Pacotes: código, cristais, bônus, preço em BRL e em EUR (centavos).</summary>
        private static readonly (string Code, long Cristais, long Bonus, long Brl, long Eur)[] TabelaPacotes =
        {
            ("tier0", 100, 0, 490, 99),
            ("tier1", 500, 25, 2490, 499),
            ("tier2", 1000, 100, 4990, 999),
            ("tier3", 2500, 400, 9990, 1999),
            ("tier4", 6500, 1500, 19990, 3999),
        };

        /// <summary>Itens: id, nome, raridade, uso e lotes (quantidade, BRL, EUR).</summary>
        private static readonly (string Id, string Nome, string Raridade, string Uso, (int Qtd, long Brl, long Eur)[] Lotes)[] TabelaItens =
        {
            ("seiva_celeste", "Seiva Celeste", "RARE", "Restaura toda a vida e a mana do personagem.",
                new[] { (1, 990L, 199L), (5, 4490L, 899L), (10, 7990L, 1599L) }),
            ("pergaminho_retorno", "Pergaminho de Retorno", "UNCOMMON", "Leva o personagem de volta à última cidade visitada.",
                new[] { (1, 290L, 59L), (10, 2490L, 499L) }),
            ("elixir_ancestral", "Elixir Ancestral", "EPIC", "Dobra a experiência ganha durante 1 hora.",
                new[] { (1, 1990L, 399L), (3, 4990L, 999L) }),
        };

        /// <summary>Valores de recarga da carteira, na moeda da conta.</summary>
        private static readonly int[] ValoresRecarga = { 10, 25, 50, 100, 200 };

        public void CarregarPacotes(Modelo m, Action pronto)
        {
            var a = Ativa(m);
            string moeda = a != null ? a.Moeda : m.Moeda;
            m.Pacotes = new List<Pacote>();
            for (int i = 0; i < TabelaPacotes.Length; i++) m.Pacotes.Add(PacoteDemo(i, moeda));
            m.Itens = new List<ItemLoja>();
            for (int i = 0; i < TabelaItens.Length; i++) m.Itens.Add(ItemDemo(i, moeda));
            m.Recargas = new List<int>(ValoresRecarga);
            // Como a loja real: França (IVA de 20 %) em euros, Brasil em reais.
            (m.Pais, m.TaxaIva) = moeda == "EUR" ? ("FR", 0.2) : ("BR", 0.0);
            if (a != null) SincronizarLoja(m, a);
            pronto?.Invoke();
        }

        public void ComprarCristais(Modelo m, Action<string> fim)
        {
            var a = Ativa(m);
            int i = Array.FindIndex(TabelaPacotes, t => t.Code == m.PacoteEscolhido);
            string erro = a == null ? CodigosApi.SemSessao
                : !m.ComprasAbertas ? CodigosApi.ServicoIndisponivel
                : i < 0 ? CodigosApi.CamposAusentes
                : !m.ConsentEntrega || !m.ConsentRegras ? CodigosApi.ConsentimentoExigido
                : null;
            var per = a == null ? null : a.Personagens.Find(p => p.Id == m.PersonagemId);
            if (erro == null && per == null) erro = CodigosApi.PersonagemDeOutraConta;
            if (erro == null)
            {
                var p = PacoteDemo(i, a.Moeda);
                erro = CobrarLoja(m, a, p.AmountCents, m.PagarComCarteira, string.Format("{0} cristais", Formato.N(p.Total)),
                    per.Nome, Rede.Contratos.EstadosCompra.TipoCristais);
            }
            fim?.Invoke(erro ?? "");
        }

        public void ComprarItem(Modelo m, Action<string> fim)
        {
            var a = Ativa(m);
            int i = Array.FindIndex(TabelaItens, t => t.Id == m.ItemEscolhido);
            var lote = i < 0 || a == null ? null : ItemDemo(i, a.Moeda).Lotes.Find(l => l.Quantidade == m.LoteEscolhido);
            string erro = a == null ? CodigosApi.SemSessao
                : !m.ComprasAbertas ? CodigosApi.LojaItensFechada
                : lote == null ? CodigosApi.CamposAusentes
                : !m.ConsentItemEntrega || !m.ConsentItemRegras ? CodigosApi.ConsentimentoExigido
                : null;
            var per = a == null ? null : a.Personagens.Find(p => p.Id == m.PersonagemId);
            if (erro == null && per == null) erro = CodigosApi.PersonagemDeOutraConta;
            // Como na loja real, itens só se pagam no checkout (cartão), com ou sem pontos.
            if (erro == null)
                erro = CobrarLoja(m, a, lote.TotalCents, false, string.Format("{0}× {1}", lote.Quantidade, TabelaItens[i].Nome),
                    per.Nome, Rede.Contratos.EstadosCompra.TipoItens);
            fim?.Invoke(erro ?? "");
        }

        public void Recarregar(Modelo m, Action<string> fim)
        {
            var a = Ativa(m);
            string erro = a == null ? CodigosApi.SemSessao
                : !m.ComprasAbertas ? CodigosApi.ServicoIndisponivel
                : Array.IndexOf(ValoresRecarga, m.RecargaEscolhida) < 0 ? CodigosApi.CamposAusentes
                : null;
            // A recarga é paga com cartão.
            if (erro == null)
                erro = Checkout(m, a, new Transacao
                {
                    Data = DateTime.UtcNow, Cents = m.RecargaEscolhida * 100L, Item = "Recarga da carteira", Metodo = "Cartão",
                    Moeda = a.Moeda, Rotulo = Rede.Contratos.EstadosCompra.TipoRecarga,
                });
            fim?.Invoke(erro ?? "");
        }

        /// <summary>
        /// Cobra um preço: os pontos (se pedidos) descontam primeiro, o resto sai da carteira (se
        /// escolhida e com saldo) ou do cartão. A compra entra no histórico. Devolve o código da recusa ou null.
        /// </summary>
        private string CobrarLoja(Modelo m, ContaDemo a, long preco, bool carteira, string item, string personagem, string tipo)
        {
            // "max", como a loja real pede: todos os pontos que cabem no preço, um ponto por centavo.
            long desconto = m.UsarPontos ? Math.Min(a.Pontos, preco) : 0;
            long resto = preco - desconto;
            if (resto > 0 && carteira && a.CarteiraCents < resto) return CodigosApi.SaldoInsuficiente;
            a.Pontos -= desconto;
            if (resto > 0 && carteira) a.CarteiraCents -= resto;
            string metodo = resto == 0 ? "Pontos Quanera" : (carteira ? "Carteira" : "Cartão") + (desconto > 0 ? " + pontos" : "");
            var t = new Transacao
            {
                Data = DateTime.UtcNow, Cents = resto, Item = item, Personagem = personagem, Metodo = metodo,
                Moeda = a.Moeda, Rotulo = tipo,
            };
            if (resto > 0 && !carteira) return Checkout(m, a, t);
            a.Historico.Add(t);
            SincronizarLoja(m, a);
            return null;
        }

        /// <summary>O cartão como na loja real: abre o checkout e a compra fica pendente (nada a paga aqui).</summary>
        private string Checkout(Modelo m, ContaDemo a, Transacao t)
        {
            t.Estado = "pendente";
            a.Historico.Add(t);
            SincronizarLoja(m, a);
            AbrirLink(ServicoLoja.PrefixoCheckoutStripe + "c/pay/cs_demo_" + a.Historico.Count);
            return CodigosApi.CompraNaoEncontrada;
        }

        /// <summary>Leva ao modelo o que a loja mostra da conta: moeda, saldo, pontos, histórico e personagens.</summary>
        private static void SincronizarLoja(Modelo m, ContaDemo a)
        {
            m.Moeda = a.Moeda;
            m.CarteiraCents = a.CarteiraCents;
            m.PontosQuanera = a.Pontos;
            m.Historico = new List<Transacao>(a.Historico);
            m.Historico.Sort((x, y) => y.Data.CompareTo(x.Data));
            m.Personagens = new List<Personagem>(a.Personagens);
            // O primeiro personagem recebe, até o jogador escolher outro.
            if (m.Personagens.Find(p => p.Id == m.PersonagemId) == null)
                m.PersonagemId = m.Personagens.Count > 0 ? m.Personagens[0].Id : 0;
        }

        private static Pacote PacoteDemo(int i, string moeda)
        {
            var t = TabelaPacotes[i];
            long total = PrecoLoja(t.Brl, t.Eur, moeda);
            long imposto = ImpostoLoja(total, moeda);
            return new Pacote
            {
                Code = t.Code, Indice = i, Cristais = t.Cristais, Bonus = t.Bonus, Total = t.Cristais + t.Bonus,
                Pontos = 2 * (t.Cristais + t.Bonus), AmountCents = total, TaxCents = imposto, NetCents = total - imposto,
                Rotulo = Formato.Moeda(total, moeda),
            };
        }

        private static ItemLoja ItemDemo(int i, string moeda)
        {
            var t = TabelaItens[i];
            var item = new ItemLoja { ItemId = t.Id, Nome = t.Nome, Raridade = t.Raridade, Uso = t.Uso };
            for (int j = 0; j < t.Lotes.Length; j++)
            {
                long total = PrecoLoja(t.Lotes[j].Brl, t.Lotes[j].Eur, moeda);
                long imposto = ImpostoLoja(total, moeda);
                item.Lotes.Add(new LoteItem
                {
                    PrecoId = 100 * (i + 1) + j, Quantidade = t.Lotes[j].Qtd,
                    TotalCents = total, TaxCents = imposto, NetCents = total - imposto,
                });
            }
            return item;
        }

        private static long PrecoLoja(long brl, long eur, string moeda)
        {
            return string.Equals(moeda, "EUR", StringComparison.OrdinalIgnoreCase) ? eur : brl;
        }

        /// <summary>O IVA de 20 % vem dentro do preço em euros; em reais o preço não destaca imposto.</summary>
        private static long ImpostoLoja(long total, string moeda)
        {
            return string.Equals(moeda, "EUR", StringComparison.OrdinalIgnoreCase) ? total - total * 100 / 120 : 0;
        }
    }
}
