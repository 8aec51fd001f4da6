/*
 * Tests the L translation tables and Formato's numbers, currency and relative times per language.
 * L holds one current language shared across the Unity collection, so each test sets it first and
 * Dispose resets it to pt_BR.
 */
using System;
using Quanera.Launcher.Nucleo;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>As regras de L (tabelas, padrões, F, Disponiveis) e de Formato por idioma.</summary>
    [Collection("Unity")]
    public class Passo6Idiomas : IDisposable
    {
        public void Dispose() { L.Definir("pt_BR"); }

        [Fact]
        public void Tabelas_padroes_e_F()
        {
            // Language codes are normalised, so 'EN_us' selects 'en'.
            L.Definir("EN_us");
            Assert.Equal("en", L.Atual);
            Assert.Equal("My account", L.T("Minha conta"));
            // Carregar reads tab-separated lines. '#' lines are comments, an empty translation
            // keeps the Portuguese text, and {n} markers make patterns that may reorder values.
            // Escaped quotes and \n are unescaped.
            L.Carregar("# comentário\nOlá\tHello\nSó\t\n{0} de {1}\t{1} by {0}\nEstágio {0} de {1}\tStage {0} of {1}\n" +
                       "{1} e {0}\t{0} and {1}\nDiz \\\"oi\\\"\tSays \\\"hi\\\"\\nnow\r\n");
            Assert.Equal("Hello", L.T("Olá"));
            Assert.Equal("Só", L.T("Só"));                      // tradução vazia fica em português
            Assert.Equal("Stage 2 of 5", L.T("Estágio 2 de 5"));  // o padrão mais preciso vence
            Assert.Equal("5 by 2", L.T("2 de 5"));
            Assert.Equal("a and b", L.T("b e a"));               // marcadores em outra ordem
            Assert.Equal("Says \"hi\"\nnow", L.T("Diz \"oi\""));
            Assert.Equal("Stage 2 of 5", L.F("Estágio {0} de {1}", 2, 5));
            Assert.Equal("Passo 2", L.F("Passo {0}", 2));         // F sem entrada exata fica em português

            // An unknown code falls back to pt_BR, where T returns the key unchanged.
            L.Definir("xx");
            Assert.Equal("pt_BR", L.Atual);
            Assert.Equal("Minha conta", L.T("Minha conta"));
        }

        [Fact]
        public void Disponiveis_vem_das_tabelas_entregues()
        {
            // The order of Disponiveis fixes the indices, so Español is at 3 and an unknown code
            // maps to 0.
            Assert.Equal(new[] { "pt_BR", "en", "fr", "es", "it", "de" }, L.Disponiveis());
            Assert.Equal("Español", L.NomesDisponiveis()[3]);
            Assert.Equal(3, L.IndiceDisponivel("es_ES"));
            Assert.Equal(0, L.IndiceDisponivel("zz"));
            // Each of the other languages must translate at least this key.
            foreach (var idioma in new[] { "fr", "es", "it", "de" })
            {
                L.Definir(idioma);
                Assert.NotEqual("Minha conta", L.T("Minha conta"));
            }
        }

        [Fact]
        public void Formato_separadores_moeda_e_quando()
        {
            L.Definir("pt_BR");
            // Amounts are in cents, so 123456 is 1234.56, and the currency code's case does not
            // matter. pt_BR and es group digits with dots, en uses commas and puts the symbol
            // first, and fr groups with a no-break space.
            Assert.Equal("1.234.567", Formato.N(1234567));
            Assert.Equal("R$ 1.234,56", Formato.Moeda(123456, "BRL"));
            Assert.Equal("1.234,56 €", Formato.Moeda(123456, "eur"));
            Assert.Equal("agora", Formato.Quando(DateTime.UtcNow));
            // Minutes and hours are cut to whole units, so 5.5 minutes reads 'há 5 min' and 3.2
            // hours reads 'há 3 h'. Thirty hours reads 'ontem', and five days shows the local day
            // and month.
            Assert.Equal("há 5 min", Formato.Quando(DateTime.UtcNow.AddMinutes(-5.5)));
            Assert.Equal("há 3 h", Formato.Quando(DateTime.UtcNow.AddHours(-3.2)));
            Assert.Equal("ontem", Formato.Quando(DateTime.UtcNow.AddHours(-30)));
            var antigo = DateTime.UtcNow.AddDays(-5);
            Assert.Equal(antigo.ToLocalTime().ToString("dd/MM"), Formato.Quando(antigo));
            L.Definir("es");
            Assert.Equal("1.234.567", Formato.N(1234567));
            Assert.Equal("1.234,56 €", Formato.Moeda(123456, "EUR"));
            L.Definir("en");
            Assert.Equal("1,234,567", Formato.N(1234567));
            Assert.Equal("€1,234.56", Formato.Moeda(123456, "EUR"));
            L.Definir("fr");
            Assert.Equal("1\u00A0234,56 €", Formato.Moeda(123456, "EUR"));
        }
    }
}
