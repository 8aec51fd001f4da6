using System.Collections;
using UnityEngine;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// A execução roteirizada de <c>--roteiro EMAIL SENHA ARQUIVO</c>: espera a tela de entrada,
    /// entra com EMAIL e SENHA, espera a tela do aplicativo (ou o erro), grava a tela em ARQUIVO
    /// como a captura faz e fecha.
    /// </summary>
    public static class RoteiroTeste
    {
        /// <summary>Segundos de espera por cada etapa antes de gravar o que estiver na tela.</summary>
        public const float Limite = 30;

        public static IEnumerator Rodar(Controlador c, string email, string senha, string arquivo)
        {
            var m = c.M;
            float ate = Time.unscaledTime + Limite;
            while (m.Tela != Tela.Login && Time.unscaledTime < ate) yield return null;
            c.MostrarVista(VistaLogin.Nova, null);
            c.Entrar(email, senha, false);
            // Ends on the app screen, on an error shown by the view, or on a device-code request.
            ate = Time.unscaledTime + Limite;
            while (m.Tela != Tela.App && (m.Ocupado || string.IsNullOrEmpty(m.Erro))
                   && m.Vista != VistaLogin.Dispositivo && Time.unscaledTime < ate)
                yield return null;
            Debug.Log(m.Tela == Tela.App ? "[roteiro] entrou como " + email : "[roteiro] não entrou: " + m.Erro);
            // A few frames let the screen settle before it is written, as the capture does.
            for (int i = 0; i < 5; i++) yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(arquivo);
            yield return new WaitForSecondsRealtime(0.6f);
            Application.Quit();
        }
    }
}
