/*
 * Supplies the account modals to the Modais frame: password change, settings with two tabs, and
 * uninstall confirmation. ModalConta runs on each refresh of the frame. montar is true only right
 * after the modal opens; then it builds the panel and keeps references to its controls. Later
 * calls only copy the model's error text and, for settings, push the model's values into the
 * controls. Each control listener calls Controlador only when its value differs from the model, so
 * that sync causes no redundant changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>Os modais da conta: "senha", "config" (abas geral e jogo) e "desinstalar".</summary>
    public partial class Modais
    {
        /// <summary>
        /// Same order as the three options of the "Ao jogar" dropdown, so a dropdown index maps to
        /// an action and back.
        /// </summary>
        private static readonly AcaoAoJogar[] AcoesAoJogar = { AcaoAoJogar.Minimizar, AcaoAoJogar.Fechar, AcaoAoJogar.ContinuarAberto };

        private TextMeshProUGUI _contaErro, _cfgPasta;
        private RectTransform _cfgGeral, _cfgJogo;
        private BotaoTexto _cfgAbaGeral, _cfgAbaJogo;
        private TMP_Dropdown _cfgIdioma, _cfgAcao, _cfgLimite;
        private Toggle _cfgWindows, _cfgAuto;

        partial void ModalConta(string nome, RectTransform caixa, bool montar)
        {
            // Other modal names belong to the other parts of Modais.
            if (nome != "senha" && nome != "config" && nome != "desinstalar") return;
            var m = _c.M;
            if (montar)
            {
                // The settings panel is taller (470 versus 300), and the error label moves with it
                // to y 380 instead of 196.
                var placa = K.Placa(caixa, "Conta").Pos(340, 130, 600, nome == "config" ? 470 : 300);
                if (nome == "senha") MontarSenha(placa);
                else if (nome == "config") MontarConfig(placa);
                else MontarDesinstalar(placa);
                _contaErro = K.Texto(placa, "", 13, Paleta.Erro);
                _contaErro.rectTransform.Pos(32, nome == "config" ? 380 : 196, 536, 36);
            }
            // _contaErro is created in the montar pass; comparing first avoids reassigning
            // unchanged text on every refresh.
            if (_contaErro.text != m.Erro) _contaErro.text = m.Erro;
            if (nome == "config") AtualizarConfig(m);
        }

        private void MontarSenha(RectTransform placa)
        {
            K.Titulo(placa, "Trocar senha", 24).rectTransform.Pos(32, 24, 536, 32);
            var atual = K.Campo(placa, 32, 76, 536, 42, "Senha atual", true);
            var nova = K.Campo(placa, 32, 132, 536, 42, "Nova senha", true);
            // Both fields are read at click time, so the listener sends whatever is typed then.
            K.Botao(placa, "Salvar", 32, 236, 200, 42, 16).AoClicar.AddListener(() => _c.TrocarSenha(atual.text, nova.text));
            K.BotaoSec(placa, "Cancelar", 256, 248).AoClicar.AddListener(() => _c.FecharModal());
        }

        private void MontarDesinstalar(RectTransform placa)
        {
            K.Titulo(placa, "Desinstalar o Quanera?", 24).rectTransform.Pos(32, 24, 536, 32);
            K.Texto(placa, "Os arquivos do jogo serão apagados desta pasta:", 14, Paleta.Texto2).rectTransform.Pos(32, 76, 536, 20);
            // The folder text is resolved once when the modal is built and is not refreshed while
            // it stays open.
            K.Texto(placa, PastaJogo(_c.M), 14, Paleta.Texto).Literal().rectTransform.Pos(32, 104, 536, 40);
            K.Botao(placa, "Desinstalar", 32, 236, 200, 42, 16).AoClicar.AddListener(() => _c.DesinstalarJogo());
            K.BotaoSec(placa, "Cancelar", 256, 248).AoClicar.AddListener(() => _c.CancelarDesinstalacao());
        }

        private void MontarConfig(RectTransform placa)
        {
            K.Titulo(placa, "Configurações", 24).rectTransform.Pos(32, 24, 400, 32);
            K.BotaoSec(placa, "Fechar", 510, 30).AoClicar.AddListener(() => _c.FecharModal());
            _cfgAbaGeral = K.BotaoFantasma(placa, "Geral", 32, 70);
            _cfgAbaGeral.AoClicar.AddListener(() => _c.AbaConfig("geral"));
            _cfgAbaJogo = K.BotaoFantasma(placa, "Jogo", 150, 70);
            _cfgAbaJogo.AoClicar.AddListener(() => _c.AbaConfig("jogo"));

            _cfgGeral = K.Rect(placa, "Geral").Pos(32, 124, 536, 250);
            K.Etiqueta(_cfgGeral, "Idioma").rectTransform.Pos(0, 0, 300, 18);
            // The listener indexes L.Disponiveis() with the option index, so the two lists are
            // read in the same order.
            _cfgIdioma = K.Selecao(_cfgGeral, 0, 22, 300, 36, L.NomesDisponiveis());
            _cfgIdioma.onValueChanged.AddListener(i =>
            {
                string idioma = L.Disponiveis()[i];
                if (idioma != _c.M.Idioma) _c.MudarIdioma(idioma);
            });
            K.Etiqueta(_cfgGeral, "Ao jogar").rectTransform.Pos(0, 74, 300, 18);
            _cfgAcao = K.Selecao(_cfgGeral, 0, 96, 300, 36, new List<string>
                { L.T("Minimizar o launcher"), L.T("Fechar o launcher"), L.T("Manter o launcher aberto") });
            _cfgAcao.onValueChanged.AddListener(i =>
            {
                if (AcoesAoJogar[i] != _c.M.Preferencias.AcaoAoJogar) _c.DefinirAcaoAoJogar(AcoesAoJogar[i]);
            });
            _cfgWindows = K.Caixa(_cfgGeral, "Iniciar com o Windows", 0, 156, 400);
            _cfgWindows.onValueChanged.AddListener(v =>
            {
                if (v != _c.M.Preferencias.IniciarComWindows) _c.DefinirIniciarComWindows(v);
            });

            _cfgJogo = K.Rect(placa, "Jogo").Pos(32, 124, 536, 250);
            K.Etiqueta(_cfgJogo, "Pasta de instalação").rectTransform.Pos(0, 0, 400, 18);
            _cfgPasta = K.Texto(_cfgJogo, "", 13, Paleta.Texto).Literal();
            _cfgPasta.rectTransform.Pos(0, 24, 380, 36);
            K.BotaoFantasma(_cfgJogo, "Alterar pasta", 396, 18).AoClicar.AddListener(() => _c.EscolherPastaJogo());
            K.Etiqueta(_cfgJogo, "Limite de download").rectTransform.Pos(0, 74, 300, 18);
            var limites = new List<string>();
            // A limit of 0 is shown as no limit; any other is the byte value divided by
            // PreferenciasLauncher.MiB, shown as MB/s.
            foreach (long l in PreferenciasLauncher.LimitesPropostos)
                limites.Add(l == 0 ? L.T("Sem limite") : L.F("{0} MB/s", Formato.N(l / PreferenciasLauncher.MiB)));
            _cfgLimite = K.Selecao(_cfgJogo, 0, 96, 300, 36, limites);
            _cfgLimite.onValueChanged.AddListener(i =>
            {
                // DefinirLimite receives the option index, not the byte value.
                if (PreferenciasLauncher.LimitesPropostos[i] != _c.M.Preferencias.LimiteBytesPorSegundo) _c.DefinirLimite(i);
            });
            _cfgAuto = K.Caixa(_cfgJogo, "Atualizar o jogo automaticamente", 0, 150, 400);
            _cfgAuto.onValueChanged.AddListener(v =>
            {
                if (v != _c.M.Preferencias.AtualizarAutomaticamente) _c.DefinirAtualizarAutomaticamente(v);
            });
            K.BotaoFantasma(_cfgJogo, "Desinstalar o jogo", 0, 190).AoClicar.AddListener(() => _c.ConfirmarDesinstalacao());
        }

        private void AtualizarConfig(Modelo m)
        {
            var p = m.Preferencias;
            // Any tab other than "jogo", null included, shows the general tab.
            bool geral = m.AbaConfig != "jogo";
            K.Ativo(_cfgGeral, geral);
            K.Ativo(_cfgJogo, !geral);
            _cfgAbaGeral.CorTexto(geral ? Paleta.Titulo : Paleta.Texto3);
            _cfgAbaJogo.CorTexto(geral ? Paleta.Texto3 : Paleta.Titulo);
            // Setting a control fires its listener; each listener ignores a value the model already has.
            int idioma = L.IndiceDisponivel(m.Idioma);
            if (_cfgIdioma.value != idioma) _cfgIdioma.value = idioma;
            // An action missing from AcoesAoJogar gives IndexOf -1, which is clamped to option 0.
            int acao = Math.Max(0, Array.IndexOf(AcoesAoJogar, p.AcaoAoJogar));
            if (_cfgAcao.value != acao) _cfgAcao.value = acao;
            // A byte limit not among LimitesPropostos also falls back to option 0 in the dropdown,
            // without changing the stored preference.
            int limite = Math.Max(0, Array.IndexOf(PreferenciasLauncher.LimitesPropostos, p.LimiteBytesPorSegundo));
            if (_cfgLimite.value != limite) _cfgLimite.value = limite;
            if (_cfgWindows.isOn != p.IniciarComWindows) _cfgWindows.isOn = p.IniciarComWindows;
            if (_cfgAuto.isOn != p.AtualizarAutomaticamente) _cfgAuto.isOn = p.AtualizarAutomaticamente;
            string pasta = PastaJogo(m);
            if (_cfgPasta.text != pasta) _cfgPasta.text = pasta;
        }

        /// <summary>
        /// An empty or null stored folder falls back to PreferenciasLauncher.PastaInstalacaoPadrao.
        /// </summary>
        private static string PastaJogo(Modelo m)
        {
            string p = m.Preferencias.PastaInstalacao;
            return string.IsNullOrEmpty(p) ? PreferenciasLauncher.PastaInstalacaoPadrao() : p;
        }
    }
}
