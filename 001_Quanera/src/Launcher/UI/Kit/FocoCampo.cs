using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Suit le focus d'un champ de saisie : la bordure s'eclaire en violet quand il
    /// est selectionne.</summary>
    public class FocoCampo : MonoBehaviour
    {
        Image _fond;
        TMP_InputField _input;
        bool _foco;

        public void Iniciar(Image fond, TMP_InputField input) { _fond = fond; _input = input; }

        /// <summary>
        /// Polls focus each frame and only swaps the sprite on a change, so no new sprite is
        /// requested every frame.
        /// </summary>
        void Update()
        {
            if (_input == null) return;
            var a = _input.isFocused;
            if (a == _foco) return;
            _foco = a;
            _fond.sprite = Sprites.Campo(a ? Paleta.AmetistaBrilho : Paleta.OuroSombra);
        }
    }
}
