/*
 * Checks that every phrase the launcher's scenes show for translation has a key in each of the
 * five language tables. Each scene is built in Portuguese, and its active object tree is walked to
 * collect the texts into one sorted set. Each table's keys are turned into anchored,
 * case-insensitive regular expressions. Every collected phrase with no matching key in a table is
 * reported together with that table's language.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>Passo 11: cada frase que as cenas mostram traduzida tem entrada nas cinco tabelas.</summary>
    [Collection("Unity")]
    public class Passo11Idiomas
    {
        /// <summary>
        /// An inactive object is skipped along with all its children. Only TextoTraduzido texts
        /// marked for translation and containing at least one letter are collected, so numbers and
        /// symbols are never looked up.
        /// </summary>
        static void Coletar(Transform t, ISet<string> frases)
        {
            if (!t.gameObject.activeSelf) return;
            var tt = t.GetComponent<TextoTraduzido>();
            if (tt != null && tt.Traduzir && tt.text.Any(char.IsLetter)) frases.Add(tt.text);
            for (int i = 0; i < t.childCount; i++) Coletar(t.GetChild(i), frases);
        }

        [Fact]
        public void CadaFraseDasCenasTemEntradaEmCadaTabela()
        {
            var frases = new SortedSet<string>();
            foreach (var cena in ("splash login login-senha login-dispositivo login-esqueci-codigo loja-itens loja-carteira loja-historico " +
                "comunidade suporte novo-topico suporte-pedido senha fechado-inicio fechado-loja desinstalar config servidores-pbe menu-contas baixando sucesso").Split(' '))
            {
                // Each scene starts from a reset Player with real time switched off.
                Player.Reiniciar();
                Player.TempoReal = false;
                var app = new GameObject("L").AddComponent<LauncherApp>();
                app.MontarParaTeste(cena, null);   // em português: o texto é a frase de origem
                Coletar(app.transform, frases);
            }
            Player.Reiniciar();
            // A chave vale pela frase ou pelo padrão ({N} casa qualquer texto); uma etiqueta mostra a frase em maiúsculas.
            var faltam = from idioma in new[] { "en", "fr", "es", "it", "de" }
                let chaves = RecursosLauncher.Carregar<TextAsset>("Idiomas/" + idioma).text.Split('\n').Where(l => l.Contains('\t'))
                    .Select(l => new Regex("^" + Regex.Replace(Regex.Escape(l.Remove(l.IndexOf('\t'))), @"\\\{\d}", ".+") + "$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList()
                from f in frases where !chaves.Any(k => k.IsMatch(f)) select idioma + ": " + f;
            // Comparing against an empty string makes a failure print every missing language and
            // phrase at once.
            Assert.Equal("", string.Join("\n", faltam));
        }
    }
}
