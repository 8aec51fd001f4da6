// Stand-in for the shop and marketing API (api.gamehub.example/shop/*.php, /marketing/*.php): packs,
// items, wallet, history, checkout, wallet spend, code redeeming and the Quanera points balance,
// computed from each request and the in-memory state of the account. Billing stand-in: a card
// checkout answers a checkout URL and stays pending (unpaid); only MarcarPago, called by a test
// in-process, pays it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        /// <summary>The shop's state for one account (keyed by account id).</summary>
        private sealed class ContaLoja
        {
            public string Moeda = "BRL";
            public long CarteiraCents, Pontos;
            public List<PersonagemConta> Personagens = new List<PersonagemConta>();
            public List<MovimentoCarteira> Movimentos = new List<MovimentoCarteira>();
            public HashSet<string> Resgatados = new HashSet<string>();
        }

        /// <summary>One purchase: card (stripe), wallet or points; newest last.</summary>
        private sealed class CompraLoja
        {
            public long Id, ContaId, PersonagemId, TotalCents, Cristais, Bonus;
            public string Tipo, Origem, Estado, Moeda, CodigoPacote = "";
            public DateTime Data;
        }

        public const string VersaoConsentimento = "2025-01";
        public const string PrefixoCheckout = "https://checkout.stripe.com/c/pay/cs_quanera_";
        /// <summary>Shop and purchases open (status.php's shop_open and compras_abertas); a test or `--fechado` closes them.</summary>
        public bool ComprasAbertas = true;

        private static readonly (string Code, long Cristais, long Bonus, long Brl, long Eur)[] Pacotes =
        {
            ("tier0", 100, 0, 490, 99), ("tier1", 500, 25, 2490, 499), ("tier2", 1000, 100, 4990, 999),
            ("tier3", 2500, 400, 9990, 1999), ("tier4", 6500, 1500, 19990, 3999),
        };

        private static readonly (string Id, string Nome, string Raridade, (long PrecoId, int Qtd, long Brl, long Eur)[] Lotes)[] Itens =
        {
            ("seiva_celeste", "Seiva Celeste", "RARE", new[] { (101L, 1, 990L, 199L), (102L, 5, 4490L, 899L) }),
            ("pergaminho_retorno", "Pergaminho de Retorno", "UNCOMMON", new[] { (201L, 1, 290L, 59L), (202L, 10, 2490L, 499L) }),
            ("elixir_ancestral", "Elixir Ancestral", "EPIC", new[] { (301L, 1, 1990L, 399L) }),
        };

        /// <summary>Marketing codes and the Quanera points each one credits (once per account).</summary>
        private static readonly Dictionary<string, long> CodigosPromo = new Dictionary<string, long> { ["BEMVINDO"] = 500, ["QUANERA2025"] = 1000 };

        private readonly Dictionary<long, ContaLoja> _lojas = new Dictionary<long, ContaLoja>();
        private readonly List<CompraLoja> _compras = new List<CompraLoja>();
        private long _proximaCompra = 9000;
        /// <summary>Marketing events received by track.php.</summary>
        public readonly List<string> Eventos = new List<string>();

        /// <summary>Pays a pending card checkout, as the payment provider would: the test's own call.</summary>
        public bool MarcarPago(string urlCheckout)
        {
            lock (_trava)
            {
                var c = _compras.Find(x => x.Origem == "stripe" && x.Estado == EstadosCompra.Pendente && PrefixoCheckout + x.Id == urlCheckout);
                if (c == null) return false;
                c.Estado = EstadosCompra.Pago;
                if (c.Tipo == EstadosCompra.TipoRecarga) Movimento(Loja(c.ContaId), "topup", c.TotalCents, c.Id);
                return true;
            }
        }

        private ContaLoja Loja(long contaId)
        {
            if (!_lojas.TryGetValue(contaId, out var l)) _lojas[contaId] = l = SemearLoja(contaId);
            return l;
        }

        private static void Movimento(ContaLoja l, string tipo, long delta, long compraId)
        {
            l.CarteiraCents += delta;
            l.Movimentos.Add(new MovimentoCarteira { Tipo = tipo, Moeda = l.Moeda, DeltaCentavos = delta, Referencia = "purchase:" + compraId, CriadoEm = Agora() });
        }

        private static string Agora() => Data(DateTime.UtcNow);
        private static string Data(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        private static long Preco(long brl, long eur, string moeda) => moeda == "EUR" ? eur : brl;
        private static long Imposto(long total, string moeda) => moeda == "EUR" ? total - total * 100 / 120 : 0;
        private static bool MoedaValida(string moeda) => moeda == "BRL" || moeda == "EUR";
        private static string Pais(string moeda) => moeda == "EUR" ? "FR" : "BR";

        private static PacoteCristais Pacote(int i, string moeda)
        {
            var t = Pacotes[i];
            long total = Preco(t.Brl, t.Eur, moeda), imposto = Imposto(total, moeda);
            return new PacoteCristais
            {
                Codigo = t.Code, Moeda = moeda, TotalCentavos = total, ImpostoCentavos = imposto, LiquidoCentavos = total - imposto,
                RotuloPreco = CorrespondenciaCompra.RotuloPrecoPhp(total, moeda), Cristais = t.Cristais, Bonus = t.Bonus,
                TotalCristais = t.Cristais + t.Bonus, Pontos = 2 * (t.Cristais + t.Bonus),
            };
        }

        /// <summary>"max" uses every point that fits in the price (one point, one cent); 0 uses none.</summary>
        private static long Desconto(Chamada c, ContaLoja l, long preco)
            => (string)c.Corpo["points"] == "max" ? Math.Min(l.Pontos, preco) : 0;

        /// <summary>Consent: terms and waiver both given, at the shop's current version.</summary>
        private static object Consentimento(Chamada c)
        {
            var k = c.Corpo["consent"] as JObject;
            if (k == null || !(bool)(k["terms"] ?? false) || !(bool)(k["waiver"] ?? false))
                return Recusar(c, 400, CodigosApi.ConsentimentoExigido);
            if ((string)k["version"] != VersaoConsentimento) return Recusar(c, 409, CodigosApi.ConsentimentoDesatualizado);
            return null;
        }

        private CompraLoja NovaCompra(long contaId, string tipo, string origem, string moeda, long total, long personagem)
        {
            var p = new CompraLoja
            {
                Id = ++_proximaCompra, ContaId = contaId, Tipo = tipo, Origem = origem, Moeda = moeda, TotalCents = total,
                PersonagemId = personagem, Data = DateTime.UtcNow, Estado = origem == "stripe" ? EstadosCompra.Pendente : EstadosCompra.Pago,
            };
            _compras.Add(p);
            return p;
        }

        private IEnumerable<CompraLoja> ComprasDe(long contaId)
            => _compras.Where(x => x.ContaId == contaId).OrderByDescending(x => x.Id);

        partial void RotasLoja()
        {
            Rota("/shop/status.php", c => ComConta(c, (id, l) => new RespostaStatusLoja
            {
                Ok = true, LojaAberta = ComprasAbertas, VersaoConsentimento = VersaoConsentimento, ComprasAbertas = ComprasAbertas,
            }));
            Rota("/shop/characters.php", c => ComConta(c, (id, l) => new RespostaPersonagens { Ok = true, Personagens = l.Personagens }));
            Rota("/shop/packs.php", c =>
            {
                string moeda = (c.Texto("currency") ?? "").ToUpperInvariant();
                if (!MoedaValida(moeda)) return Recusar(c, 400, CodigosApi.PaisDesconhecido);
                return new RespostaPacotes
                {
                    Ok = true, Moeda = moeda, Pais = Pais(moeda), TaxaIva = moeda == "EUR" ? 0.2 : 0,
                    Pacotes = Enumerable.Range(0, Pacotes.Length).Select(i => Pacote(i, moeda)).ToList(),
                };
            });
            Rota("/shop/items.php", c =>
            {
                string moeda = (c.Texto("currency") ?? "").ToUpperInvariant();
                if (!MoedaValida(moeda)) return Recusar(c, 400, CodigosApi.PaisDesconhecido);
                return new RespostaItensLoja
                {
                    Ok = true, Aberta = ComprasAbertas, Moeda = moeda, Pais = Pais(moeda),
                    Itens = Itens.Select(t => new ItemLoja
                    {
                        ItemId = t.Id, Nome = t.Nome, Raridade = t.Raridade,
                        Lotes = t.Lotes.Select(x =>
                        {
                            long total = Preco(x.Brl, x.Eur, moeda), imposto = Imposto(total, moeda);
                            return new LoteItem
                            {
                                PrecoId = x.PrecoId, Quantidade = x.Qtd, TotalCentavos = total, ImpostoCentavos = imposto,
                                PrecoCentavos = total - imposto, RotuloPreco = CorrespondenciaCompra.RotuloPrecoPhp(total, moeda),
                            };
                        }).ToList(),
                    }).ToList(),
                };
            });
            Rota("/shop/wallet.php", c => ComConta(c, (id, l) => new RespostaCarteira
            {
                Ok = true, Saldos = new Dictionary<string, long> { [l.Moeda] = l.CarteiraCents },
                Movimentos = Enumerable.Reverse(l.Movimentos).ToList(),
                Compras = ComprasDe(id).Select(x => new CompraConta
                {
                    CodigoPacote = x.CodigoPacote, Moeda = x.Moeda, TotalCentavos = x.TotalCents, Cristais = x.Cristais, Bonus = x.Bonus,
                    Origem = x.Origem, Tipo = x.Tipo, Estado = x.Estado, PersonagemId = x.PersonagemId, CriadoEm = Data(x.Data),
                }).ToList(),
            }));
            Rota("/shop/history.php", c => ComConta(c, (id, l) => new RespostaHistorico
            {
                Ok = true, Saldos = new Dictionary<string, long> { [l.Moeda] = l.CarteiraCents },
                Itens = ComprasDe(id).Select(x => new ItemHistorico
                {
                    Id = x.Id, Cristais = x.Cristais + x.Bonus, Data = Data(x.Data), Estado = x.Estado, Tipo = x.Tipo, Origem = x.Origem,
                    RotuloPreco = CorrespondenciaCompra.RotuloPrecoPhp(x.TotalCents, x.Moeda),
                }).ToList(),
            }));
            Rota("/shop/checkout.php", c => ComConta(c, (id, l) => Checkout(c, id, l)));
            Rota("/shop/spend.php", c => ComConta(c, (id, l) => Gastar(c, id, l)));
            Rota("/marketing/redeem.php", c => ComConta(c, (id, l) =>
            {
                string codigo = (c.Texto("code") ?? "").Trim().ToUpperInvariant();
                if (!CodigosPromo.TryGetValue(codigo, out long pontos) || !l.Resgatados.Add(codigo))
                    return Recusar(c, 400, null, CodigosApi.CodigoInvalido);
                l.Pontos += pontos;
                return new RespostaResgate { Ok = true, Tipo = "points", Criador = "quanera", Reino = c.Texto("realm_id") };
            }, true));
            Rota("/marketing/me.php", c => ComConta(c, (id, l) => new RespostaMarketingEu
            {
                Ok = true,
                Pontos = new PontosQuaneraConta { Saldo = l.Pontos, Valor = new Dictionary<string, long> { [l.Moeda] = l.Pontos } },
            }));
            Rota("/marketing/track.php", c => { Eventos.Add(c.Texto("event")); return new RespostaSimples { Ok = true }; });
        }

        private object Checkout(Chamada c, long id, ContaLoja l)
        {
            if (!ComprasAbertas) return Recusar(c, 403, CodigosApi.ServicoIndisponivel);
            string tipo = c.Texto("kind"), moeda = (c.Texto("currency") ?? "").ToUpperInvariant();
            if (!MoedaValida(moeda)) return Recusar(c, 400, CodigosApi.PaisDesconhecido);
            long total, cristais = 0, bonus = 0, personagem = (long?)c.Corpo["character_id"] ?? 0;
            string codigo = "";
            if (tipo == EstadosCompra.TipoRecarga)
            {
                total = ((long?)c.Corpo["amount"] ?? 0) * 100;
                if (total <= 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                personagem = 0;
            }
            else
            {
                if (Consentimento(c) is object recusa) return recusa;
                if (!l.Personagens.Exists(p => p.Id == personagem)) return Recusar(c, 403, CodigosApi.PersonagemDeOutraConta);
                if (tipo == EstadosCompra.TipoCristais)
                {
                    int i = Array.FindIndex(Pacotes, t => t.Code == c.Texto("pack_code"));
                    if (i < 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                    var p = Pacote(i, moeda);
                    (total, cristais, bonus, codigo) = (p.TotalCentavos, p.Cristais, p.Bonus, p.Codigo);
                }
                else if (tipo == EstadosCompra.TipoItens)
                {
                    long precoId = (long?)c.Corpo["preco_id"] ?? 0;
                    var lote = Itens.SelectMany(t => t.Lotes.Select(x => (t.Id, x))).FirstOrDefault(t => t.x.PrecoId == precoId);
                    if (lote.Id == null) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
                    (total, codigo) = (Preco(lote.x.Brl, lote.x.Eur, moeda), lote.Id);
                }
                else return Recusar(c, 400, null, CodigosApi.CamposAusentes);
            }
            long desconto = tipo == EstadosCompra.TipoRecarga ? 0 : Desconto(c, l, total);
            l.Pontos -= desconto;
            long resto = total - desconto;
            var compra = NovaCompra(id, tipo, resto == 0 ? "points" : "stripe", moeda, resto, personagem);
            (compra.Cristais, compra.Bonus, compra.CodigoPacote) = (cristais, bonus, codigo);
            long imposto = Imposto(resto, moeda);
            return new RespostaCheckout
            {
                Ok = true, CompraId = compra.Id, TotalCentavos = resto, ImpostoCentavos = imposto, LiquidoCentavos = resto - imposto,
                Pais = Pais(moeda), PagoComPontos = resto == 0, PontosQuaneraUsados = desconto, DescontoCentavos = desconto,
                SaldoPontosQuanera = l.Pontos, UrlCheckout = resto == 0 ? null : PrefixoCheckout + compra.Id,
            };
        }

        /// <summary>Pays a crystal pack from the wallet: points first (if asked), the rest from the balance or refused.</summary>
        private object Gastar(Chamada c, long id, ContaLoja l)
        {
            if (!ComprasAbertas) return Recusar(c, 403, CodigosApi.ServicoIndisponivel);
            if (Consentimento(c) is object recusa) return recusa;
            string moeda = (c.Texto("currency") ?? "").ToUpperInvariant();
            int i = Array.FindIndex(Pacotes, t => t.Code == c.Texto("pack_code"));
            if (i < 0 || !MoedaValida(moeda)) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
            long personagem = (long?)c.Corpo["character_id"] ?? 0;
            if (!l.Personagens.Exists(p => p.Id == personagem)) return Recusar(c, 403, CodigosApi.PersonagemDeOutraConta);
            var p = Pacote(i, moeda);
            long desconto = Desconto(c, l, p.TotalCentavos), resto = p.TotalCentavos - desconto;
            // Only the wallet of the account's own currency pays.
            if (resto > 0 && (moeda != l.Moeda || l.CarteiraCents < resto)) return Recusar(c, 402, CodigosApi.SaldoInsuficiente);
            l.Pontos -= desconto;
            var compra = NovaCompra(id, EstadosCompra.TipoCristais, resto == 0 ? "points" : "wallet", moeda, resto, personagem);
            (compra.Cristais, compra.Bonus, compra.CodigoPacote) = (p.Cristais, p.Bonus, p.Codigo);
            if (resto > 0) Movimento(l, "spend", -resto, compra.Id);
            return new RespostaGasto
            {
                Ok = true, SaldoCentavos = l.CarteiraCents, Cristais = p.TotalCristais, Pontos = p.Pontos, ConcessaoId = compra.Id,
                PontosQuaneraUsados = desconto, DescontoCentavos = desconto, SaldoPontosQuanera = l.Pontos,
            };
        }
    }
}
