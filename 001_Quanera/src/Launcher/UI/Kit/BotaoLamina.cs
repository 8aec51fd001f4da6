/*
 * A clickable blade-sprite button. Iniciar supplies the image, label and height, and every state
 * change (Ativo, pointer enter or exit) repaints through Pintar. Left clicks fire AoClicar only
 * while the button is active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Quanera.Launcher.UI.Kit
{
    public class BotaoLamina : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        bool _ativo = true;
        Image _img;
        int _altura;
        /// <summary>
        /// Hover is tracked even while inactive, so re-enabling a button that is under the pointer
        /// shows the hover sprite at once.
        /// </summary>
        bool _survol;
        public readonly UnityEvent AoClicar = new UnityEvent();

        public TextMeshProUGUI Rotulo { get; private set; }

        public void Iniciar(Image img, TextMeshProUGUI rotulo, int altura)
        {
            _img = img; Rotulo = rotulo; _altura = altura;
            Pintar();
        }

        public bool Ativo { get => _ativo; set { _ativo = value; Pintar(); } }
        public string Texto { set { Rotulo.text = value; } }

        void Pintar()
        {
            // Before Iniciar there is no image, so any earlier repaint does nothing.
            if (_img == null) return;
            // Disabled outranks hover: an inactive button under the pointer still shows
            // BotaoDesativado.
            _img.sprite = Sprites.Lamina(_altura, !_ativo ? Sprites.Lame.BotaoDesativado : _survol ? Sprites.Lame.BotaoSurvol : Sprites.Lame.Botao);
            if (Rotulo) Rotulo.color = _ativo ? Paleta.Texto : Paleta.Texto3;
        }

        public void OnPointerEnter(PointerEventData e) { _survol = true; Pintar(); }
        public void OnPointerExit(PointerEventData e) { _survol = false; Pintar(); }
        public void OnPointerClick(PointerEventData e) { if (_ativo && e.button == PointerEventData.InputButton.Left) AoClicar.Invoke(); }
    }
}
