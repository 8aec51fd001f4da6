/*
 * Tests ForumMarkup.Parse, which turns forum BBCode into a ForumDocument of blocks plus a Links
 * map, and ForumImageHeader.TryReadSize. Most cases parse one string and compare the joined rich
 * text of its text blocks, built by Texto, with the expected output. The others check the block
 * list, the link entries and the image counts. Recognised tags become rich-text tags. Unknown
 * tags, bad parameters, tags past MaxDepth and refused URLs stay as literal text.
 */
using System.Linq;
using Quanera.UI.Forum;
using Xunit;

namespace Quanera.Testes
{
    /// <summary>Passo 5: as regras do BBCode do fórum (ForumMarkup) e a leitura do tamanho das imagens.</summary>
    public class Passo5Forum
    {
        /// <summary>
        /// Joins only Text blocks with '|', so image and rule blocks drop out and text split around
        /// an image shows as two pieces.
        /// </summary>
        private static string Texto(ForumDocument d) => string.Join("|", d.Blocks.Where(b => b.Kind == ForumBlockKind.Text).Select(b => b.RichText));

        /// <summary>
        /// Covers case-insensitive opening tags, named and short hex colours turned into full hex,
        /// and numeric and percentage sizes turned into percentages (250% comes out as 200%). It
        /// also covers an unclosed tag closed at the end, and unknown tag names, unexpected
        /// parameters, stray closers and unparseable colours kept verbatim.
        /// </summary>
        [Theory]
        [InlineData("[b]a[/b] [I]b[/i] [u]c[/u] [s]d[/s]", "<b>a</b> <i>b</i> <u>c</u> <s>d</s>")]
        [InlineData("[color=red]a[/color][color=#abc]b[/color]", "<color=#FF5C5C>a</color><color=#AABBCC>b</color>")]
        [InlineData("[size=5]a[/size][size=250%]b[/size]", "<size=135%>a</size><size=200%>b</size>")]
        [InlineData("[b]aberto", "<b>aberto</b>")]
        [InlineData("[foo]a[/foo] [b=1]x[/b] [/i]", "[foo]a[/foo] [b=1]x[/b] [/i]")]
        [InlineData("[color=rgba(1)]a[/color][color= ]b[/color]", "[color=rgba(1)]a[/color][color= ]b[/color]")]
        public void Tags_viramRichText_eAsDesconhecidasFicamComoTexto(string bb, string rich)
        {
            Assert.Equal(rich, Texto(ForumMarkup.Parse(bb)));
        }

        [Fact]
        public void Aninhamento_alemDoLimiteFicaLiteral()
        {
            // Opens MaxDepth + 3 italic tags and never closes them. The first MaxDepth become <i>
            // and the three beyond the limit stay literal, which the two counts check.
            string bb = string.Concat(Enumerable.Repeat("[i]", ForumMarkup.MaxDepth + 3)) + "x";
            string rich = Texto(ForumMarkup.Parse(bb));
            Assert.Equal(ForumMarkup.MaxDepth, Regex("<i>", rich));
            Assert.Equal(3, Regex("[i]", rich));
        }

        /// <summary>
        /// Counts occurrences of s in em by how much shorter em gets when they are removed, divided
        /// by s.Length. For example, '&lt;i&gt;' in '&lt;i&gt;&lt;i&gt;x' gives (7 - 1) / 3 = 2. No
        /// regular expression is involved, so '[i]' is matched literally.
        /// </summary>
        private static int Regex(string s, string em) => (em.Length - em.Replace(s, "").Length) / s.Length;

        [Fact]
        public void Listas_marcadorNumeroENivel_eParametroInvalidoFicaLiteral()
        {
            // A bullet list holds a numbered list. The two outer items each get a '•', the inner
            // items get '1.' and '2.' followed by an indent tag, and the text after the closing
            // tags starts on a new line.
            string rich = Texto(ForumMarkup.Parse("[list]\n[*]a\n[*]b[list=1][*]c[*]d[/list][/list]fim"));
            Assert.Equal(2, Regex("•", rich));
            Assert.Contains("1.<indent=2.8em>c", rich);
            Assert.Contains("2.<indent=2.8em>d", rich);
            Assert.EndsWith("\nfim", rich);
            // A list parameter of 2 is not accepted, so the opening tag stays literal.
            Assert.StartsWith("[list=2]", Texto(ForumMarkup.Parse("[list=2][*]a[/list]")));
        }

        [Fact]
        public void Url_soHttp_comOHostDeFora_eSemLinkDentroDeLink()
        {
            // The first link names a target off the site's host, and the second uses its body as a
            // URL on the site's host. Links are keyed l0, l1 in order of appearance.
            var d = ForumMarkup.Parse("[url=https://outro.example/a]x[/url] [url]https://gamesite.example/r[/url]");
            Assert.Equal("https://outro.example/a", d.Links["l0"].Url);
            Assert.Equal("https://gamesite.example/r", d.Links["l1"].Url);
            string rich = Texto(d);
            Assert.Contains("<link=\"l0\"><color=#9CC2FF><u>x</u></color></link>", rich);
            // The host is appended in parentheses only for the off-site link.
            Assert.Contains("(outro.example)", rich);
            Assert.DoesNotContain("(gamesite.example)", rich);

            // A non-http scheme and a URL containing a double quote each leave Links empty.
            Assert.Empty(ForumMarkup.Parse("[url=javascript:alert(1)]x[/url]").Links);
            Assert.Empty(ForumMarkup.Parse("[url=https://a.example/\"x]x[/url]").Links);
            // A topic tag inside a url tag does not become a second link, and its tag stays as
            // text.
            var dentro = ForumMarkup.Parse("[url=https://a.example/]a [topico=3]b[/topico][/url]");
            Assert.Single(dentro.Links);
            Assert.Contains("[topico=3]", Texto(dentro));
        }

        [Theory]
        [InlineData("https://gamesite.example/assets/mapa.png", true)]
        [InlineData("https://www.gamesite.example/assets/g/a-b_1.JPEG", true)]
        [InlineData("http://gamesite.example/assets/mapa.png", false)]
        [InlineData("https://outro.example/assets/mapa.png", false)]
        [InlineData("https://gamesite.example:8443/assets/mapa.png", false)]
        [InlineData("https://gamesite.example/assets/../mapa.png", false)]
        [InlineData("https://gamesite.example/assets/mapa.png?x=1", false)]
        [InlineData("https://gamesite.example/assets/mapa.gif", false)]
        [InlineData("https://gamesite.example/outros/mapa.png", false)]
        public void Imagem_soHttpsNosHostsDoSiteEmAssets(string url, bool aceita)
        {
            // An accepted image splits the text into text, image and text blocks, giving three. A
            // refused one leaves the whole string as one text block.
            var d = ForumMarkup.Parse("a[img]" + url + "[/img]b");
            Assert.Equal(aceita, d.Blocks.Any(b => b.Kind == ForumBlockKind.Image));
            Assert.Equal(aceita ? 3 : 1, d.Blocks.Count);
        }

        [Fact]
        public void Imagem_blocoComAlinhamento_eNoMaximoMaxImages()
        {
            // Bold and center are open across the image. The text before it gets closing tags
            // appended, the text after reopens them, and the image block carries Center alignment.
            var d = ForumMarkup.Parse("[center][b]t[img]https://gamesite.example/assets/a.png[/img]u[/b][/center]");
            Assert.Equal(ForumAlign.Center, d.Blocks[1].Align);
            Assert.EndsWith("</b></align>", d.Blocks[0].RichText);
            Assert.StartsWith("<align=center><b>u", d.Blocks[2].RichText);
            string muitas = string.Concat(Enumerable.Repeat("[img]https://gamesite.example/assets/a.png[/img]", ForumMarkup.MaxImages + 1));
            // The input has one image more than MaxImages, and only MaxImages image blocks come
            // out.
            Assert.Equal(ForumMarkup.MaxImages, ForumMarkup.Parse(muitas).Blocks.Count(b => b.Kind == ForumBlockKind.Image));
        }

        /// <summary>
        /// A positive id is kept, while zero, negative, mixed and 13-digit values are all expected
        /// to read as 0.
        /// </summary>
        [Theory]
        [InlineData("[topico=42]t[/topico]", 42)]
        [InlineData("[topico=0]t[/topico]", 0)]
        [InlineData("[topico=-3]t[/topico]", 0)]
        [InlineData("[topico=4a]t[/topico]", 0)]
        [InlineData("[topico=1234567890123]t[/topico]", 0)]
        public void Topico_soIdPositivo(string bb, long id)
        {
            var d = ForumMarkup.Parse(bb);
            // An empty Links map is read as id 0, so a refused case passes whether the parser
            // makes no link or stores a zero id.
            Assert.Equal(id, d.Links.Count == 0 ? 0 : d.Links["l0"].TopicId);
        }

        [Fact]
        public void Escape_oTextoDoAutorNaoViraMarcacao()
        {
            // Author text that looks like a rich-text tag or an escape sequence has its '<' and
            // '\' wrapped in noparse, so it renders literally.
            Assert.Equal("<noparse><</noparse>b>x<noparse>\\</noparse>n", Texto(ForumMarkup.Parse("<b>x\\n")));
            // EscapeText drops the U+0001 control character but keeps the newline and the tab. The
            // carriage return is removed before the call.
            Assert.Equal("ab\n\tc", ForumMarkup.EscapeText("a\u0001b\r\n\tc".Replace("\r", "")));
            // [hr] becomes its own Rule block.
            Assert.Single(ForumMarkup.Parse("a[hr]b").Blocks, b => b.Kind == ForumBlockKind.Rule);
        }

        [Fact]
        public void CabecalhoDaImagem_pngEJpeg_eTruncadoFalha()
        {
            // The test expects this header to read as 300 by 200. Cut to 20 of its 24 bytes, the
            // same header must fail to read.
            var png = new byte[24] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 1, 0x2C, 0, 0, 0, 0xC8 };
            Assert.True(ForumImageHeader.TryReadSize(png, out int w, out int h));
            Assert.Equal((300, 200), (w, h));
            Assert.False(ForumImageHeader.TryReadSize(png.Take(20).ToArray(), out _, out _));

            // After this header reads as 320 by 120, overwriting byte 8 must make the read fail,
            // and 30 zero bytes must fail too.
            var jpg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0, 0xFF, 0xC0, 0, 11, 8, 0, 0x78, 0x01, 0x40, 3, 0, 0, 0, 0, 0, 0 };
            Assert.True(ForumImageHeader.TryReadSize(jpg, out w, out h));
            Assert.Equal((320, 120), (w, h));
            jpg[8] = 0x00;
            Assert.False(ForumImageHeader.TryReadSize(jpg, out _, out _));
            Assert.False(ForumImageHeader.TryReadSize(new byte[30], out _, out _));
        }
    }
}
