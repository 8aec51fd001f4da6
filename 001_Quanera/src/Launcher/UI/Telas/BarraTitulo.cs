/*
 * Builds and refreshes the launcher's title bar and the account menu that hangs below it.
 * Construir lays out the fixed parts once, with x positions counted back from
 * LauncherApp.LarguraJanela. Atualizar is called again and again, but it rebuilds the account
 * button and the menu only when a signature string taken from the model changes. Controlador
 * supplies the model (M) and every action the buttons trigger. The menu is parented to the outer
 * root, not to the bar, so it can extend below the bar's height.
 */
using System.Text;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>
    /// A barra de título: o nome, o botão da conta com o seu menu (AlternarMenuConta), as
    /// configurações, minimizar e fechar.
    /// </summary>
    public class BarraTitulo
    {
        /// <summary>
        /// Shared height of the bar and its command buttons; the menu is placed 4 px below it.
        /// </summary>
        public const float Altura = 34;
        private readonly Controlador _c;
        private RectTransform _raiz, _conta, _menu, _itens;
        /// <summary>
        /// Signatures of what was last built; null forces the next Atualizar to rebuild.
        /// </summary>
        private string _assinaturaConta, _assinaturaMenu;

        public BarraTitulo(Controlador c) { _c = c; }

        public void Construir(RectTransform raiz)
        {
            float w = LauncherApp.LarguraJanela;
            _raiz = K.Aplat(raiz, "BarraTitulo", Paleta.FundoBarraTitulo, true).rectTransform.Pos(0, 0, w, Altura);
            K.Titulo(_raiz, "Quanera", 16, true).Literal().rectTransform.Pos(14, 8, 160, 20);
            // The account area stops short of the three 36-wide commands at w-108, w-72 and w-36.
            _conta = K.Rect(_raiz, "Conta").Pos(0, 0, w - 120, Altura);
            Comando("Configurações", Sprites.Icone.Engrenagem, w - 108, () => _c.AbrirModal("config"));
            Comando("Minimizar", Sprites.Icone.Minimizar, w - 72, _c.Minimizar);
            Comando("Fechar", Sprites.Icone.Fechar, w - 36, _c.Fechar);
            // The menu hangs below the bar, over the screens.
            _menu = K.Placa(raiz, "MenuConta").Pos(w - 480, Altura + 4, 360, 100);
            _itens = K.Esticar(K.Rect(_menu, "Itens"));
            K.Ativo(_menu, false);
            // Resetting both signatures makes the first Atualizar after a rebuild redraw into the
            // new rects: even the empty signature differs from null.
            _assinaturaConta = _assinaturaMenu = null;
        }

        private void Comando(string nome, Sprites.Icone icone, float x, UnityEngine.Events.UnityAction acao)
        {
            var r = K.Rect(_raiz, nome).Pos(x, 0, 36, Altura);
            K.Icone(r, icone, 10, 9, 16, Paleta.OuroClaro);
            K.Clicavel(r).AoClicar.AddListener(acao);
        }

        public void Atualizar()
        {
            var m = _c.M;
            // An account appears only on the App screen; elsewhere the signature is empty and the
            // button area is just cleared.
            var ativa = m.Tela == Tela.App ? m.ContaAtiva : null;
            string sig = ativa == null ? "" : Nome(ativa);
            if (sig != _assinaturaConta)
            {
                _assinaturaConta = sig;
                K.Limpar(_conta);
                if (ativa != null)
                {
                    var b = K.BotaoFantasma(_conta, sig + "  ▾", 0, 3, 28, 13);
                    b.Rotulo.Literal();
                    var rt = (RectTransform)b.transform;
                    // Right-aligns the button so its right edge sits 130 px from the window's
                    // right edge, using the width it got at creation.
                    rt.anchoredPosition = new Vector2(LauncherApp.LarguraJanela - 130 - rt.sizeDelta.x, -3);
                    b.AoClicar.AddListener(_c.AlternarMenuConta);
                }
            }
            // The menu shows only when the model asks for it and an account is active; closing it
            // drops the signature so reopening rebuilds.
            bool aberto = m.MenuConta && ativa != null;
            K.Ativo(_menu, aberto);
            if (!aberto) { _assinaturaMenu = null; return; }
            // Active email plus each account's email and state text, so any account connecting or
            // disconnecting rebuilds the menu.
            var sb = new StringBuilder(m.ContaAtiva.Email);
            foreach (var c in m.Contas) sb.Append('|').Append(c.Email).Append(TelaLogin.Estado(c));
            if (sb.ToString() == _assinaturaMenu) return;
            _assinaturaMenu = sb.ToString();
            MontarMenu(m);
        }

        private static string Nome(ContaSalva c)
        {
            return c.Principal != null ? c.Principal.Nome : c.Email;
        }

        private void MontarMenu(Modelo m)
        {
            K.Limpar(_itens);
            // y accumulates row heights and becomes the menu height; with one other account:
            // 14+22+30+22+42+10+34 = 174.
            float y = 14;
            K.Etiqueta(_itens, "Conta atual").rectTransform.Pos(16, y, 328, 14);
            y += 22;
            K.Texto(_itens, m.ContaAtiva.Email, 14, Paleta.Texto, Peso.SemiBold).Literal().rectTransform.Pos(16, y, 328, 20);
            y += 30;
            bool outras = false;
            foreach (var conta in m.Contas)
            {
                // The active account is shown above, not repeated among the others.
                if (conta == m.ContaAtiva) continue;
                if (!outras)
                {
                    K.Etiqueta(_itens, "Outras contas").rectTransform.Pos(16, y, 328, 14);
                    y += 22;
                    outras = true;
                }
                // c is captured by the Trocar and Remover listeners below.
                var c = conta;
                K.Texto(_itens, c.Email, 13, Paleta.Texto).Literal().rectTransform.Pos(16, y, 200, 18);
                K.Texto(_itens, TelaLogin.Estado(c), 11, c.Conectada ? Paleta.Positivo : Paleta.Texto3).rectTransform.Pos(16, y + 18, 200, 14);
                K.BotaoSec(_itens, "Trocar", 222, y + 4, 13).AoClicar.AddListener(() => _c.TrocarConta(c));
                K.BotaoSec(_itens, "Remover", 280, y + 4, 13).AoClicar.AddListener(() => _c.PedirRemocao(c));
                y += 42;
            }
            K.Separador(_itens, 16, y, 328);
            y += 10;
            K.BotaoSec(_itens, "Sair", 16, y, 14).AoClicar.AddListener(_c.Sair);
            y += 34;
            _menu.sizeDelta = new Vector2(360, y);
        }
    }
}
