using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>
    /// A moldura dos modais (Modelo.Modal). O conteúdo de cada modal vem da parte que o abre
    /// (Modais.&lt;Pagina&gt;.cs), que o monta na caixa quando o nome é seu. A caixa começa cobrindo a
    /// janela (posições em pixels da janela); quem a monta pode reposicioná-la.
    /// </summary>
    public partial class Modais
    {
        private readonly Controlador _c;
        private RectTransform _raiz, _caixa;
        private string _montado;

        public Modais(Controlador c) { _c = c; }

        public void Construir(RectTransform raiz)
        {
            _raiz = K.Esticar(K.Rect(raiz, "Modais"));
            // The dim backdrop catches clicks so the screen below cannot be used while a modal is open.
            K.Esticar(K.Aplat(_raiz, "Fundo", Paleta.ComAlfa(Color.black, 0.6f), true).rectTransform);
            _caixa = K.Rect(_raiz, "Caixa");
            _montado = null;
            K.Ativo(_raiz, false);
        }

        public void Atualizar()
        {
            string nome = _c.M.Modal;
            K.Ativo(_raiz, !string.IsNullOrEmpty(nome));
            // The box is emptied only when another modal opens; montar tells the owner to build it,
            // otherwise it refreshes what it built without losing what was typed.
            bool montar = nome != _montado;
            _montado = nome;
            if (string.IsNullOrEmpty(nome)) return;
            if (montar)
            {
                K.Limpar(_caixa);
                K.Esticar(_caixa);
            }
            ModalEntrada(nome, _caixa, montar);
            ModalLoja(nome, _caixa, montar);
            ModalConta(nome, _caixa, montar);
        }

        /// <summary>Os modais que a entrada e a barra de título abrem.</summary>
        private void ModalEntrada(string nome, RectTransform caixa, bool montar)
        {
            if (!montar) return;
            if (nome == "remover-conta" && _c.ContaARemover != null)
            {
                var conta = _c.ContaARemover;
                var placa = K.Placa(caixa, "RemoverConta").Pos(340, 200, 600, 260);
                K.Titulo(placa, "Remover conta", 26).rectTransform.Pos(32, 32, 536, 34);
                K.Texto(placa, L.F("Remover {0} deste computador? A senha será pedida na próxima entrada.", conta.Email), 14, Paleta.Texto2)
                    .Literal().rectTransform.Pos(32, 84, 536, 60);
                K.Botao(placa, "Remover", 32, 180, 200, 44).AoClicar.AddListener(() => _c.RemoverConta(conta));
                K.BotaoSec(placa, "Cancelar", 256, 192).AoClicar.AddListener(_c.FecharModal);
            }
        }

        partial void ModalLoja(string nome, RectTransform caixa, bool montar);
        partial void ModalConta(string nome, RectTransform caixa, bool montar);
    }
}
