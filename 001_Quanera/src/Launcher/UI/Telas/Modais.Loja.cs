/*
 * Builds the shop's purchase-success modal and keeps its two texts in step with the model. The
 * montar pass creates the panel and records the title and text it showed. Later passes compare
 * against that record and rewrite the two labels only when either one changed.
 */
using TMPro;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>O modal "sucesso" da loja: o que foi comprado e a quem chega.</summary>
    public partial class Modais
    {
        private TextMeshProUGUI _sucessoTitulo, _sucessoTexto;
        /// <summary>
        /// Title and text joined by a newline, as they were last shown.
        /// </summary>
        private string _sucessoMostrado;

        partial void ModalLoja(string nome, RectTransform caixa, bool montar)
        {
            if (nome != "sucesso") return;
            var m = _c.M;
            if (montar)
            {
                var placa = K.Placa(caixa, "Sucesso").Pos(390, 220, 500, 260);
                K.Etiqueta(placa, "Compra concluída").rectTransform.Pos(28, 24, 440, 16);
                _sucessoTitulo = K.Titulo(placa, m.SucessoTitulo, 30);
                _sucessoTitulo.rectTransform.Pos(28, 50, 444, 40);
                _sucessoTexto = K.Texto(placa, m.SucessoTexto, 15, Paleta.Texto2);
                _sucessoTexto.rectTransform.Pos(28, 102, 444, 70);
                // Closes the modal before switching the shop to its history tab.
                K.Botao(placa, "Ver histórico", 28, 190, 210, 44).AoClicar.AddListener(() =>
                {
                    _c.FecharModal();
                    _c.IrLoja(AbaLoja.Historico);
                });
                K.BotaoFantasma(placa, "Fechar", 258, 195).AoClicar.AddListener(() => _c.FecharModal());
                _sucessoMostrado = m.SucessoTitulo + "\n" + m.SucessoTexto;
                // The rest of the method is skipped here, since the record was just set and would
                // match.
                return;
            }
            // Refreshes in place when the texts change while the modal is open.
            if (_sucessoMostrado == m.SucessoTitulo + "\n" + m.SucessoTexto) return;
            _sucessoMostrado = m.SucessoTitulo + "\n" + m.SucessoTexto;
            _sucessoTitulo.text = m.SucessoTitulo;
            _sucessoTexto.text = m.SucessoTexto;
        }
    }
}
