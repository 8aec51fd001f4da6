using UnityEngine;
using TMPro;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>
    /// O splash: o nome, a barra de andamento e o texto da etapa. Na demonstração o LauncherApp
    /// anda a barra; com outra fonte o Controlador.Iniciar faz a verificação do launcher.
    /// </summary>
    public class TelaSplash
    {
        public const float Largura = 420;
        private readonly Controlador _c;
        private TextMeshProUGUI _texto;
        private RectTransform _barra;
        public RectTransform Raiz { get; private set; }

        public TelaSplash(Controlador c) { _c = c; }

        public void Construir(RectTransform corpo)
        {
            Raiz = K.Esticar(K.Rect(corpo, "Splash"));
            float x = (LauncherApp.LarguraJanela - Largura) / 2;
            K.Titulo(Raiz, "Quanera", 56, true, TextAlignmentOptions.Center, 8).Literal().rectTransform.Pos(x, 220, Largura, 70);
            K.Aplat(Raiz, "Trilho", Paleta.FundoCampo).rectTransform.Pos(x, 340, Largura, 6);
            _barra = K.Aplat(Raiz, "Barra", Paleta.AmetistaLuz).rectTransform.Pos(x, 340, 0, 6);
            _texto = K.Texto(Raiz, "", 14, Paleta.Texto2, Peso.Regular, TextAlignmentOptions.Center);
            _texto.rectTransform.Pos(x, 356, Largura, 24);
        }

        public void Atualizar()
        {
            var m = _c.M;
            // The progress runs to 110 so the bar stays full for a moment before the login screen.
            _barra.sizeDelta = new Vector2(Largura * Mathf.Clamp01(m.SplashProgresso / 100f), 6);
            _texto.text = m.SplashTexto;
        }
    }
}
