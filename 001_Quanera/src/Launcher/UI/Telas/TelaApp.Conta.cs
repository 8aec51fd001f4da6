/*
 * Builds the account page once and then refreshes it from the controller's model `_c.M` on every
 * update call. ConstruirConta creates the labels, buttons, code field and character list
 * container, and keeps them in fields. AtualizarConta fills those fields, so it needs
 * ConstruirConta to have run first. It sets the error line on every call. The rest is redrawn only
 * when a joined signature of the shown values differs from the last one. NomePapel turns a role
 * string into a display word, and NomeCargo combines a team flag with a role the same way.
 */
using System.Text;
using TMPro;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    public partial class TelaApp
    {
        /// <summary>
        /// These fields are written by ConstruirConta and read by AtualizarConta with no null
        /// checks, so the build must happen before any update.
        /// </summary>
        private TextMeshProUGUI _contaEmail, _contaPapel, _contaPbe, _contaPontos, _contaErro;
        private TMP_InputField _contaCodigo;
        private RectTransform _contaLista;
        /// <summary>
        /// The last signature that was drawn. It starts as null, so the first AtualizarConta never
        /// matches it and always fills the page.
        /// </summary>
        private string _contaAssinatura;

        partial void ConstruirConta(RectTransform raiz)
        {
            K.Titulo(raiz, "Minha conta", 30).rectTransform.Pos(40, 24, 600, 40);
            _contaEmail = K.Texto(raiz, "", 16, Paleta.Texto).Literal();
            _contaEmail.rectTransform.Pos(40, 76, 560, 22);
            _contaPapel = K.Texto(raiz, "", 14, Paleta.Texto2);
            _contaPapel.rectTransform.Pos(40, 104, 560, 20);
            _contaPbe = K.Texto(raiz, "", 14, Paleta.Texto2);
            _contaPbe.rectTransform.Pos(40, 128, 560, 20);
            _contaPontos = K.Texto(raiz, "", 14, Paleta.PontosVerde);
            _contaPontos.rectTransform.Pos(40, 152, 560, 20);

            K.Botao(raiz, "Trocar senha", 40, 190, 200, 40, 16).AoClicar.AddListener(() => _c.AbrirTrocarSenha());
            K.Botao(raiz, "Configurações", 256, 190, 200, 40, 16).AoClicar.AddListener(() => _c.AbrirModal("config"));

            K.Etiqueta(raiz, "Resgatar código").rectTransform.Pos(40, 256, 400, 18);
            _contaCodigo = K.Campo(raiz, 40, 280, 260, 40, "Código");
            // The field's text is read when the button is clicked, not when the page is built.
            K.Botao(raiz, "Resgatar", 312, 280, 144, 40, 16).AoClicar.AddListener(() => _c.ResgatarCodigo(_contaCodigo.text));
            _contaErro = K.Texto(raiz, "", 13, Paleta.Erro);
            _contaErro.rectTransform.Pos(40, 328, 560, 20);

            K.Etiqueta(raiz, "Personagens").rectTransform.Pos(640, 30, 400, 18);
            _contaLista = K.Rect(raiz, "Personagens").Pos(640, 56, 600, 560);
        }

        partial void AtualizarConta()
        {
            var m = _c.M;
            var conta = m.ContaAtiva;
            // The error line belongs to the page only while no modal is open.
            string erro = string.IsNullOrEmpty(m.Modal) ? m.Erro : "";
            // The error is handled before the signature check, so it changes even on calls where
            // the rest of the page is skipped.
            if (_contaErro.text != erro) _contaErro.text = erro;
            var s = new StringBuilder();
            // With no active account, only points, language and characters go into the signature.
            // AcessoPbe, when it has a value, takes the place of Pbe.
            if (conta != null) s.Append(conta.Email).Append('|').Append(conta.Papel).Append('|').Append(conta.AcessoPbe ?? conta.Pbe);
            s.Append('|').Append(m.PontosQuanera).Append('|').Append(m.Idioma);
            // Fields are appended without separators between name and level, e.g. "Ana12/0True"
            // for Ana, level 12, no rebirths, online.
            foreach (var p in m.Personagens) s.Append('|').Append(p.Nome).Append(p.Nivel).Append('/').Append(p.Renascimento).Append(p.Online);
            // Idioma is part of the signature, so a language change redraws the translated labels
            // even when no value changed.
            if (s.ToString() == _contaAssinatura) return;
            _contaAssinatura = s.ToString();

            _contaEmail.text = conta?.Email ?? "";
            _contaPapel.text = L.F("Função: {0}", L.T(NomePapel(conta?.Papel)));
            // AcessoPbe wins over Pbe whenever it is set: AcessoPbe false with Pbe true shows
            // "não".
            _contaPbe.text = L.F("Acesso ao PBE: {0}", L.T(conta != null && (conta.AcessoPbe ?? conta.Pbe) ? "sim" : "não"));
            _contaPontos.text = L.F("Pontos Quanera: {0}", Formato.N(m.PontosQuanera));

            // The list container is cleared and every character row is created again, so rows
            // never pile up across redraws.
            K.Limpar(_contaLista);
            if (m.Personagens.Count == 0)
                K.Texto(_contaLista, "Nenhum personagem ainda.", 14, Paleta.Texto3).rectTransform.Pos(0, 0, 600, 20);
            for (int i = 0; i < m.Personagens.Count; i++)
            {
                var p = m.Personagens[i];
                // Rows are 64 tall and spaced 72 apart: the third character (i = 2) starts at y
                // 144.
                var linha = K.Rect(_contaLista, "Personagem").Pos(0, i * 72, 600, 64);
                K.Avatar(linha, 0, 4, 56, RecursosLauncher.Carregar<Texture2D>("Artes/" + p.Arte));
                K.Texto(linha, p.Nome, 17, Paleta.Titulo, Peso.SemiBold).Literal().rectTransform.Pos(72, 6, 300, 24);
                // The rebirth part appears only above zero: level 40 with 2 rebirths gives "Nível
                // 40 · Renascimento 2", and with 0 rebirths just "Nível 40".
                string nivel = L.F("Nível {0}", p.Nivel) + (p.Renascimento > 0 ? " · " + L.F("Renascimento {0}", p.Renascimento) : "");
                K.Texto(linha, nivel, 13, Paleta.Texto2).Literal().rectTransform.Pos(72, 34, 360, 20);
                K.Texto(linha, p.Online ? "Online" : "Offline", 13, p.Online ? Paleta.Positivo : Paleta.Texto3)
                    .rectTransform.Pos(460, 20, 140, 20);
            }
        }

        private static string NomePapel(string papel)
        {
            switch (papel)
            {
                // null, empty and "player" all read as a player. "admin" is the only other named
                // case, and any other string, e.g. "staff", falls to "Equipe".
                case null: case "": case "player": return "Jogador";
                case "admin": return "Administrador";
                default: return "Equipe";
            }
        }

        /// <summary>"Equipe" e o cargo ao lado do autor: um papel com a palavra da linha "Função"; nada para um jogador.</summary>
        private static string NomeCargo(bool equipe, string cargo)
        {
            // "staff" and "admin" go through NomePapel. Any other non-player role is translated as
            // it stands, and null, empty or "player" give "".
            string c = string.IsNullOrEmpty(cargo) || cargo == "player" ? "" : L.T(cargo == "staff" || cargo == "admin" ? NomePapel(cargo) : cargo);
            string e = equipe ? L.T("Equipe") : "";
            // Duplicates are dropped: team flag with "staff" gives a single "Equipe". Team flag
            // with "admin" gives "Equipe · Administrador". Without the flag, only the role part is
            // returned.
            return e.Length == 0 || c == e ? c : c.Length == 0 ? e : e + " · " + c;
        }
    }
}
