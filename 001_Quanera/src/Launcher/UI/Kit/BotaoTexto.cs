/*
 * A text button with two modes. Iniciar recolors the label and an optional underline image on
 * hover. IniciarFantasma instead swaps the background sprite between two border colors and leaves
 * the text color fixed. Ativo greys the label with Texto3 and blocks hover effects and left
 * clicks.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Quanera.Launcher.UI.Kit
{
    public class BotaoTexto : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        bool _ativo = true;
        bool _fantasma;
        TextMeshProUGUI _t;
        Image _linha;
        Image _fond;
        Color _normal, _survol, _linhaNormal, _linhaSurvol;
        public readonly UnityEvent AoClicar = new UnityEvent();

        public TextMeshProUGUI Rotulo => _t;

        public void Iniciar(TextMeshProUGUI t, Image linha, Color normal, Color survol, Color linhaNormal, Color linhaSurvol)
        {
            _t = t; _linha = linha;
            _normal = normal; _survol = survol; _linhaNormal = linhaNormal; _linhaSurvol = linhaSurvol;
        }

        public void IniciarFantasma(TextMeshProUGUI t, Image fond)
        {
            _t = t; _fond = fond;
            _fantasma = true;
            // Both colors are set to Texto, so setting Ativo back to true restores the default
            // text color.
            _normal = _survol = Paleta.Texto;
        }

        public bool Ativo { get => _ativo; set { _ativo = value; if (_t) _t.color = value ? _normal : Paleta.Texto3; } }

        /// <summary>
        /// Normal and hover get the same color, so hover no longer changes the text tint; the
        /// underline colors are left as they were.
        /// </summary>
        public void CorTexto(Color c) { _normal = _survol = c; if (_t) _t.color = c; }

        public void OnPointerEnter(PointerEventData e)
        {
            if (!_ativo) return;
            if (_fantasma) { _fond.sprite = Sprites.Bordure(Paleta.Aba, Paleta.OuroClaro, 1); return; }
            _t.color = _survol;
            if (_linha) _linha.color = _linhaSurvol;
        }

        public void OnPointerExit(PointerEventData e)
        {
            // Exit runs whether or not Ativo is set, so a highlight applied before deactivation is
            // still undone.
            if (_fantasma) { _fond.sprite = Sprites.Bordure(Paleta.Aba, Paleta.OuroSombra, 1); return; }
            _t.color = _ativo ? _normal : Paleta.Texto3;
            if (_linha) _linha.color = _linhaNormal;
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (_ativo && e.button == PointerEventData.InputButton.Left) AoClicar.Invoke();
        }
    }
}
