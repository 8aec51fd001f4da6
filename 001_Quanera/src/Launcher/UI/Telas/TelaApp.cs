/*
 * Builds the app screen once: a navigation bar with a tab for each Pagina value and a stacked page
 * rect for each, each handed to that page's partial Construir method. Tabs call _c.IrPara, so
 * switching pages goes through the controller, and the visible page follows m.Pagina on the next
 * Atualizar. Atualizar shows only the current page, highlights its tab and refreshes that page
 * alone. Construir must run before Atualizar, which walks the dictionaries it fills.
 */
using System.Collections.Generic;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>
    /// A tela do aplicativo: a navegação entre as cinco páginas. Cada página se monta e se atualiza
    /// em TelaApp.&lt;Pagina&gt;.cs.
    /// </summary>
    public partial class TelaApp
    {
        private readonly Controlador _c;
        private readonly Dictionary<Pagina, RectTransform> _paginas = new Dictionary<Pagina, RectTransform>();
        private readonly Dictionary<Pagina, BotaoTexto> _abas = new Dictionary<Pagina, BotaoTexto>();
        /// <summary>
        /// Indexed by the enum's integer value, so every Pagina value must be a valid index into
        /// this array.
        /// </summary>
        private static readonly string[] Nomes = { "Início", "Loja", "Comunidade", "Suporte", "Conta" };
        public RectTransform Raiz { get; private set; }

        public TelaApp(Controlador c) { _c = c; }

        public void Construir(RectTransform corpo)
        {
            Raiz = K.Esticar(K.Rect(corpo, "App"));
            // The navigation takes the top 48 units; each page gets the rest.
            var nav = K.Aplat(Raiz, "Navegacao", Paleta.Chassi).rectTransform.Pos(0, 0, LauncherApp.LarguraJanela, 48);
            // Tabs are laid left to right from x = 28, each placed after the previous one's width
            // plus a 32-unit gap.
            float x = 28;
            foreach (Pagina p in System.Enum.GetValues(typeof(Pagina)))
            {
                var pagina = p;
                var aba = K.BotaoSec(nav, Nomes[(int)p], x, 14, 15);
                aba.AoClicar.AddListener(() => _c.IrPara(pagina));
                _abas[p] = aba;
                // For example, a first tab 60 units wide puts the second at 28 + 60 + 32 = 120;
                // the width is read back from the tab's rect.
                x += ((RectTransform)aba.transform).sizeDelta.x + 32;
            }
            var conteudo = K.Esticar(K.Rect(Raiz, "Conteudo"), 0, 48, 0, 0);
            foreach (Pagina p in System.Enum.GetValues(typeof(Pagina)))
                _paginas[p] = K.Esticar(K.Rect(conteudo, p.ToString()));
            ConstruirInicio(_paginas[Pagina.Inicio]);
            ConstruirLoja(_paginas[Pagina.Loja]);
            ConstruirComunidade(_paginas[Pagina.Comunidade]);
            ConstruirSuporte(_paginas[Pagina.Suporte]);
            ConstruirConta(_paginas[Pagina.Conta]);
        }

        public void Atualizar()
        {
            var m = _c.M;
            // Every page except the current one is deactivated.
            foreach (var kv in _paginas) K.Ativo(kv.Value, kv.Key == m.Pagina);
            foreach (var kv in _abas) kv.Value.CorTexto(kv.Key == m.Pagina ? Paleta.OuroReflexo : Paleta.Texto2);
            // Only the visible page is refreshed; a hidden page catches up when it is shown again.
            switch (m.Pagina)
            {
                case Pagina.Inicio: AtualizarInicio(); break;
                case Pagina.Loja: AtualizarLoja(); break;
                case Pagina.Comunidade: AtualizarComunidade(); break;
                case Pagina.Suporte: AtualizarSuporte(); break;
                case Pagina.Conta: AtualizarConta(); break;
            }
        }

        partial void ConstruirInicio(RectTransform raiz);
        partial void AtualizarInicio();
        partial void ConstruirLoja(RectTransform raiz);
        partial void AtualizarLoja();
        partial void ConstruirComunidade(RectTransform raiz);
        partial void AtualizarComunidade();
        partial void ConstruirSuporte(RectTransform raiz);
        partial void AtualizarSuporte();
        partial void ConstruirConta(RectTransform raiz);
        partial void AtualizarConta();
    }
}
