/*
 * Builds the home page's six areas and refreshes each of them on its own. AtualizarInicio builds a
 * separate signature string for the highlight carousel, for cards plus notes, for the play panel,
 * for servers and for social links. It rebuilds only an area whose signature differs from the one
 * kept in its field. Most signatures start with L.Atual, so switching language redraws them, while
 * the social links key on m.Idioma alone. The download percentage sits outside the signatures:
 * IniJogo keeps a reference to its text, and AtualizarInicio rewrites it on every call.
 */
using TMPro;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>A página inicial: vitrine, cartões, notas de versão, o botão Jogar, os servidores e as redes.</summary>
    public partial class TelaApp
    {
        /// <summary>
        /// The containers are created once by ConstruirInicio, and each Ini* method clears and
        /// refills one of them.
        /// </summary>
        private RectTransform _iniVitrine, _iniCartoes, _iniNotas, _iniJogo, _iniServidores, _iniRedes;
        /// <summary>
        /// There is one last-drawn signature per area. They start as null, so the first update
        /// draws every area.
        /// </summary>
        private string _iniAssVitrine, _iniAssConteudo, _iniAssJogo, _iniAssServidores, _iniAssRedes;
        /// <summary>
        /// This is set only while the game is verifying, downloading or paused. IniJogo resets it
        /// to null on every rebuild, so it never points at text that has been cleared.
        /// </summary>
        private TextMeshProUGUI _iniProgresso;

        partial void ConstruirInicio(RectTransform raiz)
        {
            _iniVitrine = K.Placa(raiz, "Vitrine").Pos(32, 20, 800, 220);
            _iniCartoes = K.Rect(raiz, "Cartoes").Pos(32, 256, 800, 130);
            var notas = K.Rect(raiz, "Notas").Pos(32, 402, 800, 260);
            // Note rows go into the content that K.Rolagem returns, while the scroll object itself
            // is stretched to fill the Notas rect.
            _iniNotas = K.Rolagem(notas, out var rolagem, 8);
            K.Esticar((RectTransform)rolagem.transform);
            _iniJogo = K.Placa(raiz, "Jogo").Pos(864, 20, 384, 250);
            _iniServidores = K.Placa(raiz, "Servidores").Pos(864, 284, 384, 250);
            _iniRedes = K.Rect(raiz, "Redes").Pos(864, 590, 384, 70);
        }

        partial void AtualizarInicio()
        {
            var m = _c.M;
            // The Count > 0 guard keeps the modulo from dividing by zero. With 3 highlights and
            // DestaqueAtual 5, the title of index 2 is used.
            string ass = L.Atual + "|" + m.DestaqueAtual + "|" + m.Destaques.Count
                + (m.Destaques.Count > 0 ? m.Destaques[m.DestaqueAtual % m.Destaques.Count].Titulo : "");
            if (ass != _iniAssVitrine) { _iniAssVitrine = ass; IniVitrine(); }

            // The notes add only their version and line count to this signature, and the cards add
            // title and text.
            ass = L.Atual + "|" + m.Cartoes.Count + "|" + m.Notas.Count;
            foreach (var c in m.Cartoes) ass += "|" + c.Titulo + c.Texto;
            foreach (var n in m.Notas) ass += "|" + n.Versao + n.Linhas.Count;
            if (ass != _iniAssConteudo) { _iniAssConteudo = ass; IniConteudo(); }

            var s = _c.ServidorAtual();
            // Progresso is left out of this signature on purpose, so a changing percentage does
            // not rebuild the panel. It is written directly two lines below instead.
            ass = L.Atual + "|" + m.EstadoJogo + "|" + (s == null ? "" : s.Id + s.Estado) + "|" + m.Ocupado + "|" + m.Erro
                + "|" + m.DetalheProgresso;
            if (ass != _iniAssJogo) { _iniAssJogo = ass; IniJogo(s); }
            // This text exists only in the in-progress states, so it is null at all other times.
            if (_iniProgresso != null)
                _iniProgresso.text = L.F("{0}% concluído", (int)m.Progresso);

            // The server panel is shown or hidden on every call, following m.Servidores.
            K.Ativo(_iniServidores, m.Servidores);
            ass = L.Atual + "|" + m.ServidorId + "|" + m.Ocupado;
            foreach (var v in _c.ServidoresVisiveis()) ass += "|" + v.Id + v.Estado + v.Ms;
            // While the panel is hidden, its signature is not updated. If the data changes while
            // hidden, the old signature no longer matches, so the panel rebuilds as soon as it is
            // shown again.
            if (m.Servidores && ass != _iniAssServidores) { _iniAssServidores = ass; IniServidores(); }

            // The social buttons depend only on the language, since the Redes list is not part of
            // this check.
            if (m.Idioma != _iniAssRedes) { _iniAssRedes = m.Idioma; IniRedes(); }
        }

        private static TextMeshProUGUI IniTexto(Transform pai, string texto, float tamanho, Color cor, float x, float y, float w, float h)
        {
            var t = K.Texto(pai, texto, tamanho, cor);
            t.rectTransform.Pos(x, y, w, h);
            return t;
        }

        private void IniVitrine()
        {
            // The panel is cleared first, so with no highlights it is left empty.
            K.Limpar(_iniVitrine);
            var m = _c.M;
            if (m.Destaques.Count == 0) return;
            var d = m.Destaques[m.DestaqueAtual % m.Destaques.Count];
            K.Etiqueta(_iniVitrine, d.Etiqueta).rectTransform.Pos(24, 20, 400, 16);
            K.Titulo(_iniVitrine, d.Titulo, 30).Literal().rectTransform.Pos(24, 42, 752, 40);
            IniTexto(_iniVitrine, d.Texto, 15, Paleta.Texto2, 24, 92, 560, 56).Literal();
            // The action button appears only when the highlight leads somewhere, either a
            // destination or a topic id above zero.
            if (d.Destino.HasValue || d.Topico > 0)
            {
                var acao = K.Botao(_iniVitrine, L.T(string.IsNullOrEmpty(d.Acao) ? "Abrir" : d.Acao), 24, 158, 220, 42);
                acao.Rotulo.Literal();
                acao.AoClicar.AddListener(() => _c.AbrirDestaque());
            }
            for (int i = 0; i < m.Destaques.Count; i++)
            {
                // A per-iteration copy, so each button's lambda captures its own index rather than
                // the shared loop counter.
                int j = i;
                // The numbered dots sit 40 apart from x 620: with 3 highlights they are at 620,
                // 660 and 700, and the "›" arrow follows at 740.
                var b = K.BotaoFantasma(_iniVitrine, (i + 1).ToString(), 620 + i * 40, 166, 30);
                b.CorTexto(i == m.DestaqueAtual ? Paleta.OuroClaro : Paleta.Texto3);
                b.AoClicar.AddListener(() => _c.EscolherDestaque(j));
            }
            K.BotaoFantasma(_iniVitrine, "›", 620 + m.Destaques.Count * 40, 166, 30).AoClicar.AddListener(() => _c.CarrosselProximo());
        }

        private void IniConteudo()
        {
            var m = _c.M;
            K.Limpar(_iniCartoes);
            // At most three cards are shown, at x 0, 272 and 544, each 256 wide with a 16 gap.
            for (int i = 0; i < m.Cartoes.Count && i < 3; i++)
            {
                int j = i;
                var c = m.Cartoes[i];
                var placa = K.Placa(_iniCartoes, "Cartao").Pos(i * 272, 0, 256, 130);
                K.Etiqueta(placa, c.Etiqueta, 10).rectTransform.Pos(16, 14, 224, 14);
                IniTexto(placa, c.Titulo, 17, Paleta.Titulo, 16, 34, 224, 24).Literal();
                IniTexto(placa, c.Texto, 13, Paleta.Texto2, 16, 62, 224, 56).Literal();
                if (c.Destino.HasValue || c.Topico > 0) K.Clicavel(placa).AoClicar.AddListener(() => _c.AbrirCartao(j));
            }

            K.Limpar(_iniNotas);
            // Each K.Linha call adds a row of the given height to the scroll content: 20 for the
            // heading and for each entry, 26 for each version title.
            K.Etiqueta(K.Linha(_iniNotas, 20), "Notas de versão");
            foreach (var n in m.Notas)
            {
                IniTexto(K.Linha(_iniNotas, 26), L.F("Versão {0} — {1}", n.Versao, n.Data), 17, Paleta.Titulo, 0, 0, 780, 24).Literal();
                foreach (var (tipo, texto) in n.Linhas)
                {
                    var linha = K.Linha(_iniNotas, 20);
                    // "novo" is green and "correcao" is a warning colour. "ajuste" and any unknown
                    // type use OuroClaro.
                    IniTexto(linha, IniTipoNota(tipo), 13, tipo == "novo" ? Paleta.Positivo : tipo == "correcao" ? Paleta.Aviso : Paleta.OuroClaro, 8, 0, 100, 20);
                    IniTexto(linha, texto, 14, Paleta.Texto, 112, 0, 668, 20).Literal();
                }
            }
        }

        private static string IniTipoNota(string tipo)
        {
            switch (tipo)
            {
                case "novo": return "Novo";
                case "ajuste": return "Ajuste";
                case "correcao": return "Correção";
                // Unknown note types are shown as their raw string.
                default: return tipo;
            }
        }

        /// <summary>O que a linha de estado diz em cada estado do jogo.</summary>
        private static string IniEstado(EstadoJogo e)
        {
            switch (e)
            {
                case EstadoJogo.Verificando: return "Verificando os arquivos…";
                case EstadoJogo.Baixando: return "Baixando a atualização…";
                case EstadoJogo.Pausado: return "Download pausado.";
                case EstadoJogo.Pronto: return "Pronto para jogar.";
                case EstadoJogo.Jogando: return "Em jogo.";
                case EstadoJogo.Erro: return "A atualização falhou.";
                case EstadoJogo.Instalar: return "Quanera ainda não está instalado.";
                // Every state not listed here shows the game as closed.
                default: return "O jogo está fechado no momento.";
            }
        }

        private void IniJogo(Servidor s)
        {
            var m = _c.M;
            K.Limpar(_iniJogo);
            // The old reference points at text that K.Limpar has just cleared, so it is reset
            // here.
            _iniProgresso = null;
            K.Etiqueta(_iniJogo, "Servidor").rectTransform.Pos(20, 18, 200, 16);
            // A missing server shows "—" and an unavailable one adds "(indisponível)". Otherwise a
            // positive ping is appended, e.g. "Nome · 45 ms", and a ping of 0 shows just the name.
            IniTexto(_iniJogo, s == null ? "—" : s.Fora ? L.F("{0} (indisponível)", L.T(s.Nome))
                : s.Ms > 0 ? L.F("{0} · {1} ms", L.T(s.Nome), s.Ms) : L.T(s.Nome),
                16, Paleta.Texto, 20, 40, 220, 22).Literal();
            K.BotaoSec(_iniJogo, "Trocar", 300, 40).AoClicar.AddListener(() => _c.AlternarServidores());

            IniTexto(_iniJogo, IniEstado(m.EstadoJogo), 15, m.EstadoJogo == EstadoJogo.Erro ? Paleta.Erro : Paleta.Texto2, 20, 76, 344, 22);
            // Pausado counts as in progress, so a paused download still shows its percentage and
            // detail.
            bool andamento = m.EstadoJogo == EstadoJogo.Baixando || m.EstadoJogo == EstadoJogo.Verificando || m.EstadoJogo == EstadoJogo.Pausado;
            if (andamento)
            {
                _iniProgresso = IniTexto(_iniJogo, "", 14, Paleta.OuroClaro, 20, 100, 160, 20).Literal();
                IniTexto(_iniJogo, m.DetalheProgresso, 13, Paleta.Texto3, 180, 100, 184, 20);
            }
            else if (!string.IsNullOrEmpty(m.DetalheProgresso) && m.EstadoJogo == EstadoJogo.Erro)
                IniTexto(_iniJogo, m.DetalheProgresso, 13, Paleta.Texto3, 20, 100, 344, 20);
            if (!string.IsNullOrEmpty(m.Erro)) IniTexto(_iniJogo, m.Erro, 13, Paleta.Erro, 20, 124, 344, 20);

            // An empty action means there is nothing to do. The button then reads "Em jogo" or
            // "Fechado" and is disabled by the next line.
            string acao = Controlador.AcaoJogar(m.EstadoJogo);
            var botao = K.Botao(_iniJogo, acao.Length > 0 ? acao : m.EstadoJogo == EstadoJogo.Jogando ? "Em jogo" : "Fechado", 20, 150, 344, 56, 24);
            // The button is also disabled while the controller is busy, even when an action
            // exists.
            botao.Ativo = acao.Length > 0 && !m.Ocupado;
            botao.AoClicar.AddListener(() => _c.BotaoJogar());
            // A full verification is offered only when the game is ready or the last update
            // failed.
            if (m.EstadoJogo == EstadoJogo.Pronto || m.EstadoJogo == EstadoJogo.Erro)
                K.BotaoSec(_iniJogo, "Verificar todos os arquivos", 20, 216, 13).AoClicar.AddListener(() => _c.VerificarArquivos());
        }

        private static string IniEstadoServidor(Servidor s)
        {
            switch (s.Estado)
            {
                case "manutencao": return "Em manutenção";
                case "soon": return "Em breve";
                case "fechado": return "Fechado";
                // Any other state string, not just unknown ones, reads as unavailable.
                default: return "Indisponível";
            }
        }

        private void IniServidores()
        {
            var m = _c.M;
            K.Limpar(_iniServidores);
            K.Etiqueta(_iniServidores, "Escolha o servidor").rectTransform.Pos(20, 18, 300, 16);
            // Each server row takes 34. An unavailable server with a message takes 20 more, so
            // after a first server that is down with a message, the second sits at 44 + 34 + 20 =
            // 98.
            float y = 44;
            foreach (var s in _c.ServidoresVisiveis())
            {
                // A per-iteration copy for the click lambda.
                string id = s.Id;
                var b = K.BotaoFantasma(_iniServidores, s.Nome, 20, y, 30);
                b.Rotulo.Literal();
                // Unavailable servers cannot be chosen, and no server can be chosen while busy.
                b.Ativo = !s.Fora && !m.Ocupado;
                if (s.Id == m.ServidorId) b.CorTexto(Paleta.OuroClaro);
                b.AoClicar.AddListener(() => _c.EscolherServidor(id));
                string info = s.Fora
                    ? L.T(IniEstadoServidor(s)) + (string.IsNullOrEmpty(s.VoltaEm) ? "" : " · " + L.F("volta às {0}", s.VoltaEm))
                    : s.Ms > 0 ? L.F("{0} ms", s.Ms) : "";
                if (s.SoStaff) info += " · " + L.T("Equipe");
                if (s.Pbe) info += " · PBE";
                // TrimStart removes a leading separator when the base info is empty: "" followed
                // by " · PBE" becomes "PBE".
                IniTexto(_iniServidores, info.TrimStart(' ', '·'), 13, s.Fora ? Paleta.Aviso : Paleta.Texto2, 170, y + 7, 194, 18).Literal();
                y += 34;
                if (s.Fora && !string.IsNullOrEmpty(s.Mensagem))
                {
                    IniTexto(_iniServidores, s.Mensagem, 12, Paleta.Texto3, 28, y, 336, 18).Literal();
                    y += 20;
                }
            }
        }

        private void IniRedes()
        {
            K.Limpar(_iniRedes);
            K.Etiqueta(_iniRedes, "Comunidade").rectTransform.Pos(0, 0, 300, 16);
            float x = 0;
            foreach (var r in _c.Redes())
            {
                string id = r.Id;
                var b = K.BotaoFantasma(_iniRedes, r.Nome, x, 24, 34);
                b.Rotulo.Literal();
                b.AoClicar.AddListener(() => _c.AbrirRede(id));
                // Buttons are placed left to right using each one's laid-out width plus a 10 gap.
                x += ((RectTransform)b.transform).sizeDelta.x + 10;
            }
        }
    }
}
