using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Integrations
{
    /// <summary>
    /// A loja pelo ServicoLoja: status e compras abertas, personagens, pacotes e itens na moeda da
    /// conta (a da carteira), carteira, histórico e pontos. O cartão abre o checkout no navegador e
    /// espera a compra paga (AguardarCompra) com a página em "Aguarde…"; a carteira paga na hora
    /// (GastarCarteira); os pontos descontam primeiro. fim recebe "" ou o código da recusa.
    /// </summary>
    public partial class FonteServidor
    {
        /// <summary>Valores de recarga propostos, na moeda da conta.</summary>
        public static readonly int[] ValoresRecarga = { 10, 25, 50, 100, 200 };
        /// <summary>A versão dos consentimentos que o último status.php pediu.</summary>
        private string _versaoConsentimento = "";
        /// <summary>Os ids das compras de m.Historico, na mesma ordem.</summary>
        private List<long> _idsHistorico = new List<long>();
        /// <summary>A espera do pagamento no cartão; sair ou trocar de conta a cancela.</summary>
        private CancellationTokenSource _espera;

        public async void CarregarPacotes(Modelo m, Action pronto)
        {
            var loja = _servicos.Loja;
            var s = await Sessao(m);
            string falha = s.Ok ? null : s.Codigo;
            if (s.Ok)
            {
                var st = await loja.Status();
                if (st.Ok)
                {
                    m.ComprasAbertas = st.Dados.LojaAberta && st.Dados.ComprasAbertas != false;
                    _versaoConsentimento = st.Dados.VersaoConsentimento ?? "";
                }
                falha = !st.Ok ? st.Codigo : await SincronizarLoja(m);
            }
            var pacotes = await loja.Pacotes(m.Moeda);
            if (pacotes.Ok)
            {
                m.Pacotes = new List<Pacote>();
                m.Pais = pacotes.Dados.Pais ?? "";
                m.TaxaIva = pacotes.Dados.TaxaIva;
                foreach (var p in pacotes.Dados.Pacotes)
                    m.Pacotes.Add(new Pacote
                    {
                        Code = p.Codigo ?? "", Indice = m.Pacotes.Count, Cristais = p.Cristais, Bonus = p.Bonus, Total = p.TotalCristais,
                        Pontos = p.Pontos, AmountCents = p.TotalCentavos, TaxCents = p.ImpostoCentavos, NetCents = p.LiquidoCentavos,
                        Rotulo = Formato.Moeda(p.TotalCentavos, m.Moeda),
                    });
            }
            var itens = await loja.Itens(m.Moeda);
            if (itens.Ok)
                m.Itens = itens.Dados.Itens.ConvertAll(i => new Nucleo.ItemLoja
                {
                    ItemId = i.ItemId ?? "", Nome = i.Nome ?? "", Raridade = i.Raridade ?? "COMMON",
                    Lotes = i.Lotes.ConvertAll(l => new Nucleo.LoteItem
                    {
                        PrecoId = l.PrecoId, Quantidade = l.Quantidade, TotalCents = l.TotalCentavos, TaxCents = l.ImpostoCentavos,
                        NetCents = l.PrecoCentavos,
                    }),
                });
            m.Recargas = new List<int>(ValoresRecarga);
            falha = falha ?? (!pacotes.Ok ? pacotes.Codigo : !itens.Ok ? itens.Codigo : null);
            if (falha != null) m.Erro = Controlador.Mensagem(falha);
            pronto?.Invoke();
        }

        /// <summary>
        /// Leva ao modelo o que a loja mostra da conta: carteira (moeda e saldo), histórico,
        /// personagens e pontos. Devolve o código da primeira falha, ou null.
        /// </summary>
        private async Task<string> SincronizarLoja(Modelo m)
        {
            var loja = _servicos.Loja;
            var carteira = await loja.Carteira();
            if (carteira.Ok)
            {
                // A moeda da conta é a da sua carteira.
                foreach (var kv in carteira.Dados.Saldos) { m.Moeda = kv.Key; break; }
                m.CarteiraCents = carteira.Dados.Saldo(m.Moeda);
            }
            var historico = await loja.Historico();
            if (historico.Ok)
            {
                var itens = historico.Dados.Itens.OrderByDescending(h => DataServidor(h.Data)).ToList();
                m.Historico = itens.ConvertAll(TransacaoDe);
                // O pedido de suporte escolhe a compra pela posição em m.Historico; o servidor, pelo id.
                _idsHistorico = itens.ConvertAll(h => h.Id ?? 0);
            }
            string falha = !carteira.Ok ? carteira.Codigo : !historico.Ok ? historico.Codigo : null;
            return await Personagens(m) ?? await Pontos(m) ?? falha;
        }

        private async Task<string> Personagens(Modelo m)
        {
            var r = await _servicos.Loja.Personagens();
            if (!r.Ok) return r.Codigo;
            m.Personagens = r.Dados.Personagens.ConvertAll(p => new Personagem
            {
                Id = p.Id, Nome = p.Nome ?? "", ClasseId = p.Classe ?? "", Nivel = p.Nivel, Online = p.Online,
            });
            // O primeiro personagem recebe, até o jogador escolher outro.
            if (m.Personagens.Find(p => p.Id == m.PersonagemId) == null)
                m.PersonagemId = m.Personagens.Count > 0 ? m.Personagens[0].Id : 0;
            if (m.ContaAtiva != null && m.Personagens.Count > 0)
            {
                var p = m.ContaAtiva.Principal = m.Personagens[0];
                // As contas salvas mostram este personagem na próxima partida.
                _contas.AtualizarUltimoPersonagem(m.ContaAtiva.Email, false, p.Nome, p.ClasseId, p.Nivel, p.Arte);
            }
            return null;
        }

        private async Task<string> Pontos(Modelo m)
        {
            var r = await _servicos.Marketing.Eu();
            if (r.Ok && r.Dados.Pontos != null) m.PontosQuanera = r.Dados.Pontos.Saldo;
            return r.Ok ? null : r.Codigo;
        }

        /// <summary>
        /// Uma linha do histórico: o valor vem do rótulo do preço (CorrespondenciaCompra.RotuloPrecoPhp):
        /// "R$ 1.234,56" → 123456 BRL; "€ -22,01" → -2201 EUR.
        /// </summary>
        internal static Transacao TransacaoDe(ItemHistorico h)
        {
            var rotulo = (h.RotuloPreco ?? "").Trim();
            var numero = rotulo.Replace("R$", "").Replace("€", "").Replace(" ", "").Replace(".", "").Replace(",", ".");
            return new Transacao
            {
                Data = DataServidor(h.Data), Moeda = rotulo.StartsWith("R$") ? "BRL" : "EUR", Rotulo = h.Tipo ?? "",
                Item = h.Tipo == EstadosCompra.TipoRecarga ? "Recarga da carteira"
                    : h.Tipo == EstadosCompra.TipoItens ? "Itens" : string.Format("{0} cristais", Formato.N(h.Cristais)),
                Cents = decimal.TryParse(numero, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? (long)Math.Round(v * 100m) : 0,
                Metodo = h.Origem == "wallet" ? "Carteira" : h.Origem == "points" ? "Pontos Quanera" : "Cartão",
                Estado = h.Estado == EstadosCompra.Pago ? "entregue" : h.Estado == EstadosCompra.Pendente ? "pendente"
                    : h.Estado == EstadosCompra.Falhou ? "falhou" : h.Estado == EstadosCompra.Contestado ? "contestado" : h.Estado ?? "",
            };
        }

        /// <summary>As datas do servidor ("2025-01-31 18:00:00") são UTC; a ilegível vira DateTime.MinValue.</summary>
        internal static DateTime DataServidor(string texto)
        {
            DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d);
            return d;
        }

        private Consentimento Consentimento(bool entrega, bool regras)
        {
            return new Consentimento { Termos = regras, Renuncia = entrega, Versao = _versaoConsentimento };
        }

        private string ServidorCompra(Modelo m)
        {
            return string.IsNullOrEmpty(m.ServidorId) || m.ServidorId == ServidoresJogo.Pbe.Id ? ServidoresJogo.Brasil.Id : m.ServidorId;
        }

        /// <summary>Cristais: pela carteira (GastarCarteira) ou pelo cartão (checkout), com ou sem pontos.</summary>
        public async void ComprarCristais(Modelo m, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            string erro = m.PacoteEscolhido.Length == 0 ? CodigosApi.CamposAusentes
                : !m.ConsentEntrega || !m.ConsentRegras ? CodigosApi.ConsentimentoExigido : null;
            if (erro != null) { fim?.Invoke(erro); return; }
            var consentimento = Consentimento(m.ConsentEntrega, m.ConsentRegras);
            if (m.PagarComCarteira)
            {
                var r = await _servicos.Loja.GastarCarteira(m.PacoteEscolhido, m.Moeda, m.PersonagemId, consentimento,
                    ServidorCompra(m), m.UsarPontos);
                await SincronizarLoja(m);
                fim?.Invoke(r.Ok ? "" : CodigoLoja(r.Codigo));
                return;
            }
            var c = await _servicos.Loja.PagarComCartao(m.PacoteEscolhido, m.Moeda, m.PersonagemId, consentimento, true,
                ServidorCompra(m), m.UsarPontos);
            await Aguardar(m, c, fim);
        }

        /// <summary>Itens só se pagam no checkout (cartão), com ou sem pontos.</summary>
        public async void ComprarItem(Modelo m, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            var item = m.Itens.Find(i => i.ItemId == m.ItemEscolhido);
            var lote = item == null ? null : item.Lotes.Find(l => l.Quantidade == m.LoteEscolhido);
            string erro = lote == null ? CodigosApi.CamposAusentes
                : !m.ConsentItemEntrega || !m.ConsentItemRegras ? CodigosApi.ConsentimentoExigido : null;
            if (erro != null) { fim?.Invoke(erro); return; }
            var c = await _servicos.Loja.ComprarItens(lote.PrecoId, m.Moeda, m.PersonagemId,
                Consentimento(m.ConsentItemEntrega, m.ConsentItemRegras), true, m.UsarPontos);
            await Aguardar(m, c, fim);
        }

        /// <summary>A recarga é paga com cartão; o saldo muda quando a compra é paga.</summary>
        public async void Recarregar(Modelo m, Action<string> fim)
        {
            var s = await Sessao(m);
            if (!s.Ok) { fim?.Invoke(s.Codigo); return; }
            if (m.RecargaEscolhida <= 0) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            var c = await _servicos.Loja.RecarregarCarteira(m.RecargaEscolhida, m.Moeda, Consentimento(false, false), true);
            await Aguardar(m, c, fim);
        }

        /// <summary>
        /// Depois do checkout: pago com pontos termina aqui; senão o checkout abriu no navegador, a compra
        /// pendente aparece no histórico, um aviso diz que o launcher espera o pagamento, e fim só vem
        /// quando AguardarCompra vê a compra paga (ou recusada, ou o prazo acabar); sair ou trocar de conta
        /// encerra a espera sem chamar fim.
        /// </summary>
        private async Task Aguardar(Modelo m, Resultado<CompraIniciada> c, Action<string> fim)
        {
            var espera = _espera = new CancellationTokenSource();
            if (!c.Ok) { await SincronizarLoja(m); fim?.Invoke(CodigoLoja(c.Codigo)); return; }
            if (!c.Dados.PagoComPontos)
            {
                m.Toast = "Conclua o pagamento no navegador. Aguardando a confirmação…";
                m.ToastAte = Time.unscaledTime + 8;
                await SincronizarLoja(m);
                m.Notificar();
                var r = await _servicos.Loja.AguardarCompra(c.Dados, ct: espera.Token);
                if (r.Codigo == CodigosApi.Cancelado) return;
                if (!r.Ok) { await SincronizarLoja(m); fim?.Invoke(CodigoLoja(r.Codigo)); return; }
            }
            await SincronizarLoja(m);
            fim?.Invoke("");
        }

        /// <summary>As recusas da loja como a página as mostra: a versão antiga dos termos pede as declarações de novo.</summary>
        internal static string CodigoLoja(string codigo)
        {
            if (string.IsNullOrEmpty(codigo)) return CodigosApi.RespostaInvalida;
            return codigo == CodigosApi.ConsentimentoDesatualizado ? CodigosApi.ConsentimentoExigido : codigo;
        }
    }
}
