using TMPro;
using Quanera.Launcher.Nucleo;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>TextMeshProUGUI que pasa por L.T el texto en cada asignación,
    /// salvo si Traduzir es falso.</summary>
    public class TextoTraduzido : TextMeshProUGUI
    {
        // Si es falso, el texto se asigna tal cual.
        public bool Traduzir = true;
        // El texto tal como se asignó, antes de L.T.
        internal string Origem;

        public override string text
        {
            get => base.text;
            // Only assignments through this property are translated; the getter returns the
            // translated string, so reading it and assigning it back passes the text through L.T
            // again.
            set => base.text = Traduzir ? L.T(Origem = value) : value;
        }
    }
}
