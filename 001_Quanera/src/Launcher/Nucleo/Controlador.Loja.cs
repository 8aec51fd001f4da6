/*
 * Store actions of the controller. Each setter writes one choice into the shared Modelo M and ends
 * in MudouLoja, which clears the page error and notifies so the view redraws. The lookup helpers
 * find the current package, item, lot and character by matching the stored codes and ids against
 * the lists in M, and return null when nothing matches. Purchases go through CompraLoja: it marks
 * M busy and hands M and a callback to the data source. An empty code runs the success texts,
 * turns points off and opens the "sucesso" modal; any other code becomes a page message through
 * MensagemLoja.
 */
using System;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>As ações da loja: abas, escolhas, consentimentos, pontos e compras.</summary>
    public partial class Controlador
    {
        public void IrLoja(AbaLoja aba)
        {
            // The tab is stored before the page check, so IrPara opens the store already on the
            // requested tab when it loads the packages and notifies.
            M.AbaLoja = aba;
            // When the store is already showing, the packages are not reloaded; only the error is
            // cleared and the view redrawn.
            if (M.Pagina != Pagina.Loja) { IrPara(Pagina.Loja); return; }
            M.Erro = "";
            M.Notificar();
        }

        /// <summary>
        /// Null is stored as "", the same value Entrou uses for "no package chosen".
        /// </summary>
        public void EscolherPacote(string code) { M.PacoteEscolhido = code ?? ""; MudouLoja(); }
        public void EscolherPersonagem(long id) { M.PersonagemId = id; MudouLoja(); }
        public void ConsentEntrega(bool v) { M.ConsentEntrega = v; MudouLoja(); }
        public void ConsentRegras(bool v) { M.ConsentRegras = v; MudouLoja(); }
        public void ConsentItemEntrega(bool v) { M.ConsentItemEntrega = v; MudouLoja(); }
        public void ConsentItemRegras(bool v) { M.ConsentItemRegras = v; MudouLoja(); }
        public void UsarPontosQuanera(bool v) { M.UsarPontos = v; MudouLoja(); }
        public void UsarCarteira(bool v) { M.PagarComCarteira = v; MudouLoja(); }
        public void EscolherRecarga(int valor) { M.RecargaEscolhida = valor; MudouLoja(); }

        /// <summary>Escolhe o lote do item pela quantidade (o "lote" de LoteItem).</summary>
        public void EscolherLote(string itemId, int quantidade)
        {
            // Null becomes "", the value Entrou uses for "no item chosen".
            M.ItemEscolhido = itemId ?? "";
            // A lot is identified by its quantity: LoteAtual matches this number against
            // LoteItem.Quantidade, and 0 is the value Entrou resets it to.
            M.LoteEscolhido = quantidade;
            MudouLoja();
        }

        /// <summary>
        /// This is the shared tail of every store setter: a new choice drops the previous error
        /// message before the redraw.
        /// </summary>
        private void MudouLoja()
        {
            M.Erro = "";
            M.Notificar();
        }

        public Pacote PacoteAtual() { return M.Pacotes.Find(p => p.Code == M.PacoteEscolhido); }
        public ItemLoja ItemAtual() { return M.Itens.Find(i => i.ItemId == M.ItemEscolhido); }
        /// <summary>
        /// The result is null when no item is chosen or when the chosen item has no lot with the
        /// stored quantity. For example, choosing 10 on an item whose lots are 1 and 5 gives null.
        /// </summary>
        public LoteItem LoteAtual() { var i = ItemAtual(); return i == null ? null : i.Lotes.Find(l => l.Quantidade == M.LoteEscolhido); }
        public Personagem PersonagemAtual() { return M.Personagens.Find(p => p.Id == M.PersonagemId); }

        /// <summary>O que os pontos descontam de um preço (um centavo por ponto), com a escolha e o saldo atuais.</summary>
        public long DescontoPontos(long precoCents)
        {
            // The discount is capped by both the balance and the price. With 300 points and a
            // 250-cent price it is 250; with UsarPontos off it is 0 whatever the balance.
            return M.UsarPontos ? Math.Min(M.PontosQuanera, precoCents) : 0;
        }

        public void ComprarCristais()
        {
            // The package and character are resolved before the call, so the success text names
            // what was chosen when the purchase started.
            var p = PacoteAtual();
            var per = PersonagemAtual();
            CompraLoja(Fonte.ComprarCristais, () =>
            {
                // The null checks keep the text buildable when the package or character no longer
                // resolves: the title then shows 0 and the recipient "—".
                M.SucessoTitulo = string.Format("{0} cristais", Formato.N(p != null ? p.Total : 0));
                M.SucessoTexto = string.Format("Os cristais e {0} pontos chegam a {1} em alguns instantes. Os pontos valem por 1 mês.",
                    Formato.N(p != null ? p.Pontos : 0), per != null ? per.Nome : "—");
                // Only the crystal consents are reset, so the next crystal purchase needs both
                // boxes again; the item consents are left as they were.
                M.ConsentEntrega = M.ConsentRegras = false;
            });
        }

        public void ComprarItem()
        {
            var i = ItemAtual();
            var per = PersonagemAtual();
            CompraLoja(Fonte.ComprarItem, () =>
            {
                // The quantity is read from M.LoteEscolhido when success arrives, unlike the item
                // and character, which were resolved before the call.
                M.SucessoTitulo = string.Format("{0}× {1}", M.LoteEscolhido, i != null ? i.Nome : "");
                M.SucessoTexto = string.Format("Os itens chegam a {0} em alguns instantes.", per != null ? per.Nome : "—");
                M.ConsentItemEntrega = M.ConsentItemRegras = false;
            });
        }

        public void Recarregar()
        {
            // The amount is copied before the call, so the toast shows the amount that was sent
            // even if RecargaEscolhida changes meanwhile.
            int valor = M.RecargaEscolhida;
            M.Erro = "";
            M.Ocupado = true;
            M.Notificar();
            Fonte.Recarregar(M, erro =>
            {
                M.Ocupado = false;
                // The chosen amount is multiplied by 100 before formatting, so 25 is passed as
                // 2500. Success only shows a toast: no modal opens and the points choice is kept.
                if (string.IsNullOrEmpty(erro)) Toast(L.F("Carteira recarregada: +{0}", Formato.Moeda(valor * 100L, M.Moeda)));
                else { M.Erro = MensagemLoja(erro); M.Notificar(); }
            });
        }

        /// <summary>
        /// Uma compra pela fonte: o sucesso abre o modal "sucesso" (textos em português, traduzidos ao
        /// mostrar, como a cena "sucesso"), a recusa vira a mensagem da página.
        /// </summary>
        private void CompraLoja(Action<Modelo, Action<string>> compra, Action sucesso)
        {
            M.Erro = "";
            M.Ocupado = true;
            M.Notificar();
            // The source gets the Modelo and reports back with a single code, where an empty code
            // means success.
            compra(M, erro =>
            {
                M.Ocupado = false;
                if (string.IsNullOrEmpty(erro))
                {
                    // The success texts are set before AbrirModal, whose Notificar then shows them
                    // in the same redraw as the reset consents.
                    sucesso();
                    // Points are switched off after each successful purchase, so the next purchase
                    // starts without points until they are chosen again.
                    M.UsarPontos = false;
                    AbrirModal("sucesso");
                }
                else { M.Erro = MensagemLoja(erro); M.Notificar(); }
            });
        }

        private static string MensagemLoja(string codigo)
        {
            // CamposAusentes and ServicoIndisponivel also appear in Mensagem, but here they get
            // store wording. Any other code falls through to Mensagem, whose default message
            // includes the code.
            switch (codigo)
            {
                case CodigosApi.ConsentimentoExigido: return "Marque as duas declarações para comprar.";
                case CodigosApi.SaldoInsuficiente: return "Saldo insuficiente na carteira.";
                case CodigosApi.CompraNaoEncontrada: return "Pagamento pendente: conclua-o no navegador.";
                case CodigosApi.PersonagemDeOutraConta: return "Escolha o personagem que recebe a compra.";
                case CodigosApi.CamposAusentes: return "Escolha o que quer comprar.";
                case CodigosApi.ServicoIndisponivel:
                case CodigosApi.LojaItensFechada: return "As compras estão fechadas no momento.";
                default: return Mensagem(codigo);
            }
        }
    }
}
