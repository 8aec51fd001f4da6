/*
 * Shows the model's short notice in a 520-unit panel centred near the bottom of the window, and
 * keeps the panel hidden while there is no notice.
 */
using TMPro;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>O aviso curto no pé da janela (Modelo.Toast até Modelo.ToastAte).</summary>
    public class Toast
    {
        private readonly Controlador _c;
        private RectTransform _raiz;
        private TextMeshProUGUI _texto;

        public Toast(Controlador c) { _c = c; }

        public void Construir(RectTransform raiz)
        {
            // Centred horizontally, 80 units above the bottom of the window, and hidden until a
            // notice arrives.
            _raiz = K.Placa(raiz, "Toast", false).Pos((LauncherApp.LarguraJanela - 520) / 2f, LauncherApp.AlturaJanela - 80, 520, 44);
            _texto = K.Texto(_raiz, "", 14, Paleta.Texto, Peso.SemiBold, TextAlignmentOptions.Center);
            K.Esticar(_texto.rectTransform, 14, 12, 14, 8);
            K.Ativo(_raiz, false);
        }

        public void Atualizar()
        {
            string t = _c.M.Toast;
            // A null or empty notice hides the panel.
            K.Ativo(_raiz, !string.IsNullOrEmpty(t));
            if (_texto.text != L.T(t)) _texto.text = t;
        }
    }
}
