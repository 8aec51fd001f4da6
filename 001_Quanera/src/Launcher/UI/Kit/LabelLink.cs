using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Libellé d'une case à cocher : un clic sur un lien ouvre le lien,
    /// ailleurs il bascule la case.</summary>
    public class LabelLink : MonoBehaviour, IPointerClickHandler
    {
        Toggle _caixa;
        TMP_Text _texto;
        System.Action _aoAbrir;

        public void Setup(Toggle caixa, TMP_Text texto, System.Action aoAbrir)
        {
            _caixa = caixa; _texto = texto; _aoAbrir = aoAbrir;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Right and middle clicks neither open the link nor toggle the box.
            if (e.button != PointerEventData.InputButton.Left) return;
            // A hit index of 0 or above means the click landed on a TMP link tag.
            if (_texto != null && TMP_TextUtilities.FindIntersectingLink(_texto, e.position, e.pressEventCamera) >= 0)
                _aoAbrir?.Invoke();
            else if (_caixa != null && _caixa.interactable)
                _caixa.isOn = !_caixa.isOn;
        }
    }
}
