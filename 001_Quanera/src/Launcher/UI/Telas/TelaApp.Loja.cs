/*
 * Draws the store as a fixed tab row over a body that is rebuilt from the model. AtualizarLoja
 * joins every model value the tabs display into one signature. When that signature changes, it
 * clears the body, draws the title and balances, adds a notice when purchases are closed, and
 * passes the running y to the active tab's drawer. The crystal and item tabs share
 * FormularioCompra, giving it their price, tax, consent flags, callbacks and purchase action.
 * Layout flows down through y: CaixaLoja returns the height it used, and ErroLoja returns the next
 * y.
 */
using System;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>A loja: cristais, itens, carteira e histórico, uma aba por vez.</summary>
    public partial class TelaApp
    {
        private RectTransform _lojaCorpo;
        private string _lojaAssinatura;

        partial void ConstruirLoja(RectTransform raiz)
        {
            // Each tab pairs its enum value with its label.
            var abas = new[] { (AbaLoja.Cristais, "Cristais"), (AbaLoja.Itens, "Itens"), (AbaLoja.Carteira, "Carteira"), (AbaLoja.Historico, "Histórico") };
            float x = 24;
            foreach (var (aba, nome) in abas)
            {
                var b = K.BotaoFantasma(raiz, nome, x, 16);
                // The foreach variable is fresh on each iteration, so each lambda keeps its own
                // tab.
                b.AoClicar.AddListener(() => _c.IrLoja(aba));
                // Tab buttons follow one another using their laid-out width plus an 8 gap.
                x += ((RectTransform)b.transform).sizeDelta.x + 8;
            }
            _lojaCorpo = K.Esticar(K.Rect(raiz, "CorpoLoja"), 24, 64, 24, 0);
        }

        partial void AtualizarLoja()
        {
            var m = _c.M;
            // The tab is rebuilt only when something it shows changed.
            string assinatura = string.Join("|", m.AbaLoja, m.ComprasAbertas, m.Pacotes.Count, m.PacoteEscolhido, m.PersonagemId,
                m.Personagens.Count, m.ConsentEntrega, m.ConsentRegras, m.ConsentItemEntrega, m.ConsentItemRegras, m.UsarPontos,
                m.PagarComCarteira, m.PontosQuanera, m.CarteiraCents, m.Moeda, m.Itens.Count, m.ItemEscolhido, m.LoteEscolhido,
                m.Recargas.Count, m.RecargaEscolhida, string.Join(",", m.Historico.ConvertAll(t => t.Estado)), m.Erro, m.Ocupado);
            // The history enters the signature only as its comma-joined states, so a change of
            // state redraws it.
            if (assinatura == _lojaAssinatura) return;
            _lojaAssinatura = assinatura;
            var corpo = _lojaCorpo;
            K.Limpar(corpo);

            // Any tab value other than the first three reads as history, matching the default
            // branch of the switch below.
            string titulo = m.AbaLoja == AbaLoja.Cristais ? "Cristais" : m.AbaLoja == AbaLoja.Itens ? "Itens"
                : m.AbaLoja == AbaLoja.Carteira ? "Carteira" : "Histórico";
            K.Titulo(corpo, titulo, 26).rectTransform.Pos(0, 0, 400, 34);
            K.Texto(corpo, L.F("Carteira: {0}   ·   Pontos Quanera: {1}", Formato.Moeda(m.CarteiraCents, m.Moeda),
                Formato.N(m.PontosQuanera)), 14, Paleta.Texto2).rectTransform.Pos(620, 10, 612, 20);
            // Content starts at y 44 below the title, and the closed notice pushes it down 30
            // more.
            float y = 44;
            if (!m.ComprasAbertas)
            {
                K.Texto(corpo, "As compras estão fechadas no momento. Volte mais tarde.", 15, Paleta.Aviso).rectTransform.Pos(0, y, 800, 22);
                y += 30;
            }
            switch (m.AbaLoja)
            {
                case AbaLoja.Cristais: AbaCristais(corpo, y); break;
                case AbaLoja.Itens: AbaItens(corpo, y); break;
                case AbaLoja.Carteira: AbaCarteira(corpo, y); break;
                default: AbaHistorico(corpo, y); break;
            }
        }

        private void AbaCristais(RectTransform corpo, float y)
        {
            var m = _c.M;
            for (int i = 0; i < m.Pacotes.Count; i++)
            {
                var p = m.Pacotes[i];
                // Package cards are 228 wide and placed every 240, leaving a 12 gap.
                var placa = K.Placa(corpo, "Pacote").Pos(i * 240, y, 228, 150);
                K.Texto(placa, L.F("{0} cristais", Formato.N(p.Total)), 18, Paleta.Titulo, Peso.Bold).rectTransform.Pos(14, 12, 200, 24);
                // The breakdown line appears only when there is a bonus, e.g. "1.000 + 100 de
                // bônus" under a total of 1.100.
                if (p.Bonus > 0)
                    K.Texto(placa, L.F("{0} + {1} de bônus", Formato.N(p.Cristais), Formato.N(p.Bonus)), 13, Paleta.Texto2).rectTransform.Pos(14, 40, 200, 18);
                K.Texto(placa, L.F("+{0} pontos", Formato.N(p.Pontos)), 13, Paleta.PontosVerde).rectTransform.Pos(14, 60, 200, 18);
                K.Texto(placa, Formato.Moeda(p.AmountCents, m.Moeda), 18, Paleta.Texto, Peso.SemiBold).Literal().rectTransform.Pos(14, 88, 200, 24);
                if (p.Code == m.PacoteEscolhido)
                    K.Texto(placa, "Escolhido", 12, Paleta.AmetistaBrilho, Peso.Bold).rectTransform.Pos(14, 120, 200, 18);
                // A per-iteration copy for the click lambda.
                string code = p.Code;
                K.Clicavel(placa).AoClicar.AddListener(() => _c.EscolherPacote(code));
            }
            var pacote = _c.PacoteAtual();
            // A price of -1 tells the form that no package is chosen, and the tax defaults to 0.
            // The form starts 166 below the 150-tall cards. Packages pass the VAT rate and allow
            // paying from the wallet.
            FormularioCompra(corpo, y + 166, pacote == null ? -1 : pacote.AmountCents, pacote?.TaxCents ?? 0, m.TaxaIva, "Escolha um pacote.",
                m.ConsentEntrega, m.ConsentRegras, _c.ConsentEntrega, _c.ConsentRegras, true, _c.ComprarCristais);
        }

        private void AbaItens(RectTransform corpo, float y)
        {
            var m = _c.M;
            foreach (var item in m.Itens)
            {
                K.Texto(corpo, item.Nome, 17, Paleta.Titulo, Peso.Bold).Literal().rectTransform.Pos(0, y, 250, 22);
                K.Texto(corpo, RaridadeLoja(item.Raridade), 12, CorRaridadeLoja(item.Raridade), Peso.Bold).rectTransform.Pos(260, y + 4, 120, 18);
                K.Texto(corpo, item.Uso, 13, Paleta.Texto2).Literal().rectTransform.Pos(0, y + 26, 560, 20);
                // Lot buttons for each item start at x 600 and follow one another by width plus 8.
                float x = 600;
                foreach (var lote in item.Lotes)
                {
                    var b = K.BotaoFantasma(corpo, L.F("{0}× · {1}", lote.Quantidade, Formato.Moeda(lote.TotalCents, m.Moeda)), x, y + 6);
                    b.Rotulo.Literal();
                    // A lot is highlighted only when both the item id and the quantity match the
                    // chosen ones.
                    if (item.ItemId == m.ItemEscolhido && lote.Quantidade == m.LoteEscolhido) b.CorTexto(Paleta.AmetistaBrilho);
                    string id = item.ItemId;
                    int qtd = lote.Quantidade;
                    b.AoClicar.AddListener(() => _c.EscolherLote(id, qtd));
                    x += ((RectTransform)b.transform).sizeDelta.x + 8;
                }
                // Each item takes 66 of height.
                y += 66;
            }
            var escolhido = _c.ItemAtual();
            var loteAtual = _c.LoteAtual();
            if (escolhido != null && loteAtual != null)
                K.Texto(corpo, L.F("Escolhido: {0}× {1}", loteAtual.Quantidade, escolhido.Nome), 14, Paleta.AmetistaBrilho).rectTransform.Pos(0, y, 600, 20);
            // Items pass no tax rate, so only the country is shown. They also pass no wallet
            // option, so the wallet box is not drawn and the payment label is never "carteira".
            FormularioCompra(corpo, y + 28, loteAtual == null ? -1 : loteAtual.TotalCents, loteAtual?.TaxCents ?? 0, null, "Escolha um lote.",
                m.ConsentItemEntrega, m.ConsentItemRegras, _c.ConsentItemEntrega, _c.ConsentItemRegras, false, _c.ComprarItem);
        }

        /// <summary>Personagem, forma de pagamento, pontos, as duas declarações, o resumo e o botão de compra.</summary>
        private void FormularioCompra(RectTransform corpo, float y, long preco, long imposto, double? taxa, string semEscolha, bool entrega, bool regras,
            Action<bool> aoEntrega, Action<bool> aoRegras, bool comCarteira, Action comprar)
        {
            var m = _c.M;
            K.Etiqueta(corpo, "Personagem que recebe").rectTransform.Pos(0, y, 300, 16);
            var lista = m.Personagens;
            if (lista.Count == 0)
                K.Texto(corpo, "Nenhum personagem nesta conta.", 14, Paleta.Aviso).rectTransform.Pos(0, y + 24, 400, 20);
            else
            {
                // The name list keeps the same order as lista, so a dropdown index maps straight
                // back to a character.
                var nomes = lista.ConvertAll(p => L.F("{0} · nível {1}", p.Nome, p.Nivel));
                var sel = K.Selecao(corpo, 0, y + 20, 320, 34, nomes);
                // The value is set before the listener is added, so showing the selection does not
                // call EscolherPersonagem. An id that is not in the list gives -1, and the first
                // entry is shown.
                sel.value = Math.Max(0, lista.FindIndex(p => p.Id == m.PersonagemId));
                sel.onValueChanged.AddListener(i => _c.EscolherPersonagem(lista[i].Id));
            }
            // The dropdown area takes 66 whether or not the account has characters.
            y += 66;
            if (comCarteira)
                y += CaixaLoja(corpo, L.F("Pagar com o saldo da carteira ({0})", Formato.Moeda(m.CarteiraCents, m.Moeda)), y, m.PagarComCarteira, _c.UsarCarteira);
            y += CaixaLoja(corpo, L.F("Usar meus Pontos Quanera ({0} disponíveis)", Formato.N(m.PontosQuanera)), y, m.UsarPontos, _c.UsarPontosQuanera);
            y += CaixaLoja(corpo, "Quero receber a compra agora e renuncio ao direito de arrependimento.", y, entrega, aoEntrega);
            y += CaixaLoja(corpo, "Li e aceito as regras da loja e os termos de uso.", y, regras, aoRegras);
            y += 6;
            // A negative price means nothing is chosen, so only the prompt is shown in place of
            // the summary.
            if (preco < 0) K.Texto(corpo, semEscolha, 15, Paleta.Texto2).rectTransform.Pos(0, y, 600, 20);
            else
            {
                long desconto = _c.DescontoPontos(preco);
                // The form is worked out from what is left to pay. Price 1000 with a 1000 discount
                // pays with points. Otherwise the wallet is used only when allowed and ticked, and
                // the card in all other cases.
                string forma = preco - desconto == 0 ? "Pontos Quanera" : comCarteira && m.PagarComCarteira ? "carteira" : "cartão";
                string linha = L.F("Preço: {0}", Formato.Moeda(preco, m.Moeda));
                if (desconto > 0) linha += "   ·   " + L.F("Pontos Quanera: −{0}", Formato.Moeda(desconto, m.Moeda));
                linha += "   ·   " + L.F("A pagar: {0} ({1})", Formato.Moeda(preco - desconto, m.Moeda), L.T(forma));
                K.Texto(corpo, linha, 15, Paleta.Texto).Literal().rectTransform.Pos(0, y, 900, 20);
                string pais = Formato.NomePais(m.Pais);   // a taxa só onde a loja a dá (pacotes)
                // The `y += 22` inside the argument moves down before the tax line is placed, and
                // the next line adds 26 more below it.
                K.Texto(corpo, L.F("Impostos incluídos: {0} ({1})", Formato.Moeda(imposto, m.Moeda), taxa == null ? pais
                    : Formato.Taxa((float)taxa) + ", " + pais), 13, Paleta.Texto2).Literal().rectTransform.Pos(0, y += 22, 900, 18);
            }
            y += 26;
            // ErroLoja leaves y unchanged when there is no error, or adds 26 after drawing it.
            y = ErroLoja(corpo, y);
            // The purchase button exists only while purchases are open, and its label switches
            // while the controller is busy.
            if (m.ComprasAbertas)
                K.Botao(corpo, m.Ocupado ? "Aguarde…" : "Comprar", 0, y, 220, 44).AoClicar.AddListener(() => comprar());
        }

        private void AbaCarteira(RectTransform corpo, float y)
        {
            var m = _c.M;
            K.Texto(corpo, L.F("Saldo: {0}", Formato.Moeda(m.CarteiraCents, m.Moeda)), 24, Paleta.Titulo, Peso.Bold).rectTransform.Pos(0, y, 500, 30);
            K.Etiqueta(corpo, "Valor da recarga").rectTransform.Pos(0, y + 46, 300, 16);
            float x = 0;
            foreach (int v in m.Recargas)
            {
                // Recharge values are whole units turned into cents with long arithmetic: 50
                // becomes 5000.
                var b = K.BotaoFantasma(corpo, Formato.Moeda(v * 100L, m.Moeda), x, y + 68);
                b.Rotulo.Literal();
                if (v == m.RecargaEscolhida) b.CorTexto(Paleta.AmetistaBrilho);
                int valor = v;
                b.AoClicar.AddListener(() => _c.EscolherRecarga(valor));
                x += ((RectTransform)b.transform).sizeDelta.x + 8;
            }
            y += 116;
            // A value of 0 means no recharge has been chosen yet.
            if (m.RecargaEscolhida > 0)
                K.Texto(corpo, L.F("Recarga escolhida: {0}", Formato.Moeda(m.RecargaEscolhida * 100L, m.Moeda)), 15, Paleta.AmetistaBrilho).rectTransform.Pos(0, y, 500, 20);
            K.Texto(corpo, "O saldo sobe quando o pagamento com cartão é confirmado.", 13, Paleta.Texto2).rectTransform.Pos(0, y + 24, 700, 18);
            y = ErroLoja(corpo, y + 50);
            if (m.ComprasAbertas)
                K.Botao(corpo, m.Ocupado ? "Aguarde…" : "Recarregar", 0, y, 220, 44).AoClicar.AddListener(() => _c.Recarregar());
        }

        private void AbaHistorico(RectTransform corpo, float y)
        {
            var m = _c.M;
            if (m.Historico.Count == 0)
            {
                K.Texto(corpo, "Nenhuma compra ainda.", 15, Paleta.Texto2).rectTransform.Pos(0, y, 500, 20);
                return;
            }
            // The column x positions pair with the headers index by index, six of each.
            float[] colunas = { 0, 150, 420, 580, 760, 900 };
            string[] cabecalho = { "Data", "Item", "Personagem", "Método", "Valor", "Estado" };
            for (int i = 0; i < colunas.Length; i++) K.Etiqueta(corpo, cabecalho[i]).rectTransform.Pos(colunas[i], y, 150, 16);
            var linhas = K.Rolagem(corpo, out _, 2);
            // The ancestor two levels above the row content is stretched to start 24 below the
            // header row.
            K.Esticar((RectTransform)linhas.parent.parent, 0, y + 24, 0, 0);
            foreach (var t in m.Historico)
            {
                var l = K.Linha(linhas, 26);
                string[] valores = { Formato.Data(t.Data), L.T(t.Item), t.Personagem, L.T(t.Metodo), Formato.Moeda(t.Cents, t.Moeda), t.Estado };
                for (int i = 0; i < colunas.Length; i++)
                {
                    // The item column (index 1) uses the brighter colour and is 260 wide, and the
                    // others are 170.
                    var tx = K.Texto(l, valores[i], 14, i == 1 ? Paleta.Texto : Paleta.Texto2);
                    // Only the state column (index 5) is left without Literal().
                    if (i != 5) tx.Literal();
                    tx.rectTransform.Pos(colunas[i], 3, i == 1 ? 260 : 170, 20);
                }
            }
        }

        /// <summary>Uma caixa de marcar que chama a ação ao mudar; devolve a altura ocupada.</summary>
        private float CaixaLoja(RectTransform corpo, string texto, float y, bool marcada, Action<bool> aoMudar)
        {
            var t = K.Caixa(corpo, texto, 0, y, 820);
            // Set before the listener, so showing the state does not call the action.
            t.isOn = marcada;
            t.onValueChanged.AddListener(v => aoMudar(v));
            // The returned height includes an 8 spacing, which callers add straight to their y.
            return K.AlturaCaixa(t) + 8;
        }

        private float ErroLoja(RectTransform corpo, float y)
        {
            // With no error, nothing is drawn and y is returned unchanged.
            if (string.IsNullOrEmpty(_c.M.Erro)) return y;
            K.Texto(corpo, _c.M.Erro, 14, Paleta.Erro).rectTransform.Pos(0, y, 800, 20);
            return y + 26;
        }

        private static string RaridadeLoja(string r)
        {
            switch (r)
            {
                case "COMMON": return "Comum";
                case "UNCOMMON": return "Incomum";
                case "RARE": return "Raro";
                case "EPIC": return "Épico";
                case "LEGENDARY": return "Lendário";
                // An unknown rarity is shown as its raw string. In CorRaridadeLoja, both COMMON
                // and unknown values fall to Texto2.
                default: return r;
            }
        }

        private static Color CorRaridadeLoja(string r)
        {
            switch (r)
            {
                case "UNCOMMON": return Paleta.Positivo;
                case "RARE": return Paleta.AmetistaLuz;
                case "EPIC": return Paleta.AmetistaBrilho;
                case "LEGENDARY": return Paleta.Aviso;
                default: return Paleta.Texto2;
            }
        }
    }
}
