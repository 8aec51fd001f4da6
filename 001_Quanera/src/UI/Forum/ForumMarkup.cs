using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Quanera.UI.Forum
{
/// <summary>
/// Converts forum BBCode into a list of blocks rendered as TextMeshPro rich text.
/// The tags [b] [i] [u] [s] [size=N] [color=C] map straight onto TextMeshPro tags.
/// User text has its &lt; and \ wrapped in noparse, so authored text cannot compose rich-text tags.
/// [img] yields an image block holding a validated URL on the site's own hosts.
/// </summary>
public static class ForumMarkup
{
    /// <summary>Most [img] blocks per post.</summary>
    public const int MaxImages = 12;

    /// <summary>Open-tag nesting depth. Nesting beyond this renders literally rather than throwing.</summary>
    public const int MaxDepth = 24;

    /// <summary>List items per post.</summary>
    public const int MaxListItems = 300;

    /// <summary>Longest accepted URL (either shape).</summary>
    public const int MaxUrlLength = 512;

    /// <summary>Color of [url] links.</summary>
    public const string LinkColor = "#9CC2FF";

    /// <summary>Color of [topico] links.</summary>
    public const string TopicLinkColor = "#F0C878";

    /// <summary>The host suffix shown after external links: faint, never the link blue.</summary>
    public const string LinkHostColor = "#8A8298";

    /// <summary>
    /// Own host; ExternalHost treats it and any subdomain of it as internal, so no host label is
    /// shown for those links.
    /// </summary>
    public const string SiteHost = "gamesite.example";

    /// <summary>Hosts accepted for [img] URLs.</summary>
    public static readonly string[] ImageHosts = { SiteHost, "www.gamesite.example" };

    /// <summary>Path prefix every [img] URL must start with.</summary>
    public const string ImagePathPrefix = "/assets/";

    /// <summary>
    /// Keys match case-insensitively, so [color=RED] works. Every value is already upper-case
    /// #RRGGBB, the same form TryColor returns for hex input.
    /// </summary>
    static readonly Dictionary<string, string> NamedColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF5C5C",
        ["green"] = "#7FD98A",
        ["blue"] = "#6FA8FF",
        ["yellow"] = "#FFE066",
        ["orange"] = "#FFA552",
        ["purple"] = "#C08BFF",
        ["pink"] = "#FF8FC8",
        ["cyan"] = "#6FE3E8",
        ["white"] = "#FFFFFF",
        ["gray"] = "#A8A3B0",
        ["grey"] = "#A8A3B0",
        ["gold"] = TopicLinkColor,
        ["black"] = "#000000",
    };

    /// <summary>[size=1..7] (phpBB scale) as percent; [size=N%] takes N directly, clamped.</summary>
    static readonly int[] LegacySizes = { 0, 70, 85, 100, 115, 135, 160, 190 };

    /// <summary>Closed set: an unknown tag name stays literal body text.</summary>
    static readonly HashSet<string> KnownTags = new HashSet<string>(StringComparer.Ordinal)
    {
        "b", "i", "u", "s", "color", "size",
        "center", "left", "right",
        "list", "*", "hr", "url", "topico", "img",
    };

    /// <summary>
    /// How far back TagStart looks for a '&lt;'. Generated tags such as the
    /// &lt;link="lN"&gt;&lt;color=#RRGGBB&gt;&lt;u&gt; parts each stay well under this.
    /// </summary>
    const int MaxTagLength = 48;

    /// <summary>Escapes text so TextMeshPro shows it literally.</summary>
    public static string EscapeText(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 16);
        AppendEscaped(sb, s, 0, s.Length);
        return sb.ToString();
    }

    /// <summary>
    /// Drops control characters other than newline and tab, and wraps less-than (which opens a tag
    /// and would let authored text fake markup, including link colors and links) and backslash in noparse.
    /// </summary>
    static void AppendEscaped(StringBuilder sb, string s, int start, int end)
    {
        for (int i = start; i < end; i++)
        {
            char c = s[i];
            // Wrapping in noparse, rather than dropping the character, keeps the author's text
            // visible while stopping TextMeshPro from reading it as a tag.
            if (c == '<') sb.Append("<noparse><</noparse>");
            else if (c == '\\') sb.Append("<noparse>\\</noparse>");
            else if (c >= 0x20 || c == '\n' || c == '\t') sb.Append(c);
        }
    }

    static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Lone CR becomes LF too, so every later scan only needs to check for '\n'.
        return s.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>http/https URL of bounded length, no whitespace, quotes, or control characters.</summary>
    public static bool TryLinkUrl(string raw, out string url)
    {
        url = null;
        if (!TryAbsolute(raw, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        url = u.AbsoluteUri;
        return true;
    }

    /// <summary>Only https links to a static image on the site's own hosts.</summary>
    public static bool TryImageUrl(string raw, out string url)
    {
        url = null;
        if (!TryAbsolute(raw, out var u)) return false;
        // Rejects http, explicit ports and user:pass@ forms, so only the plain https origin of a
        // listed host passes.
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || !string.IsNullOrEmpty(u.UserInfo)) return false;
        // Uri.Host may keep the author's casing; ImageHosts holds lower-case entries only.
        if (Array.IndexOf(ImageHosts, u.Host.ToLowerInvariant()) < 0) return false;

        // Query, fragment and percent-escapes could disguise the path; valid image links never need them.
        string trimmedRaw = raw.Trim();
        // Checks the raw text as well as the parsed Uri, because Uri may unescape or normalize
        // characters before the checks below see them.
        if (trimmedRaw.IndexOf('?') >= 0 || trimmedRaw.IndexOf('#') >= 0 || trimmedRaw.IndexOf('%') >= 0) return false;
        if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return false;
        if (!IsStaticImagePath(u.AbsolutePath)) return false;

        url = u.AbsoluteUri;
        return true;
    }

    static bool IsStaticImagePath(string path)
    {
        if (path == null || !path.StartsWith(ImagePathPrefix, StringComparison.Ordinal)) return false;

        // Plain path characters only; no segment may be empty or start with a dot,
        // and the last one must be a .png, .jpg or .jpeg file.
        string[] parts = path.Substring(ImagePathPrefix.Length).Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            bool isLast = i == parts.Length - 1;
            // An empty segment means a doubled or trailing slash. A leading dot blocks "." and
            // ".." as well as hidden files.
            if (part.Length == 0 || part[0] == '.') return false;
            foreach (char ch in part)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') ||
                          ch == '_' || ch == '-' || (isLast && ch == '.');
                if (!ok) return false;
            }

            // The loop always returns on the last segment, so only an empty split can reach the
            // false below.
            if (isLast) return part.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                               part.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                               part.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// The lower-case ASCII (IDN) host of an external link, or null when the link is not
    /// absolute or is on the site's own hosts. Showing the ASCII form lets the reader tell
    /// a look-alike domain from the real one.
    /// </summary>
    public static string ExternalHost(string url)
    {
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        string host = u.Host.ToLowerInvariant();
        // Suffix match on "." + SiteHost, so "evilgamesite.example" does not count as internal.
        if (host == SiteHost || host.EndsWith("." + SiteHost, StringComparison.Ordinal)) return null;
        // IdnHost can throw on malformed IDN input; when it does, the lower-case Host is kept.
        try { host = u.IdnHost; } catch (Exception) { }
        return string.IsNullOrEmpty(host) ? u.Host.ToLowerInvariant() : host.ToLowerInvariant();
    }

    static bool TryAbsolute(string raw, out Uri u)
    {
        u = null;
        if (raw == null) return false;
        string t = raw.Trim();
        if (t.Length == 0 || t.Length > MaxUrlLength) return false;
        foreach (char c in t)
        {
            // c <= 0x20 covers spaces and all C0 controls. Quotes and angle brackets could break
            // out of the <link="..."> attribute.
            if (c <= 0x20 || c == '"' || c == '<' || c == '>' || c == '\\' || c == '`' || c == 0x7F) return false;
        }

        return Uri.TryCreate(t, UriKind.Absolute, out u) && !string.IsNullOrEmpty(u.Host);
    }

    static bool TryColor(string p, out string hex)
    {
        hex = null;
        if (string.IsNullOrEmpty(p)) return false;
        p = p.Trim();
        if (NamedColors.TryGetValue(p, out hex)) return true;
        // Only #RGB or #RRGGBB are accepted. Alpha forms and bare hex without '#' are refused.
        if (p.Length == 0 || p[0] != '#' || (p.Length != 4 && p.Length != 7)) return false;
        for (int i = 1; i < p.Length; i++) if (!Uri.IsHexDigit(p[i])) return false;
        hex = p.Length == 7
            ? p.ToUpperInvariant()
            : ("#" + p[1] + p[1] + p[2] + p[2] + p[3] + p[3]).ToUpperInvariant();
        return true;
    }

    static bool TrySize(string p, out int percent)
    {
        percent = 0;
        if (string.IsNullOrEmpty(p)) return false;
        p = p.Trim();
        bool pct = p.EndsWith("%", StringComparison.Ordinal);
        string digits = pct ? p.Substring(0, p.Length - 1) : p;
        // At most three digits, so int.Parse cannot overflow and 999 is the largest value before
        // clamping.
        if (digits.Length == 0 || digits.Length > 3) return false;
        foreach (char c in digits) if (c < '0' || c > '9') return false;
        int n = int.Parse(digits, CultureInfo.InvariantCulture);
        // Plain 1..7 uses the legacy scale (3 → 100%). Anything else, or any value ending in %, is
        // clamped to 50..200, e.g. "0" → 50 and "250%" → 200.
        if (!pct && n >= 1 && n <= 7) percent = LegacySizes[n];
        else percent = Math.Max(50, Math.Min(200, n));
        return true;
    }

    /// <summary>Positive decimal topic id, digits only.</summary>
    static bool TryTopicId(string p, out long id)
    {
        id = 0;
        if (string.IsNullOrEmpty(p)) return false;
        p = p.Trim();
        // Caps the id at twelve digits, which always fits in a long.
        if (p.Length > MaxImages) return false;
        foreach (char c in p) if (c < '0' || c > '9') return false;
        return long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
    }

    /// <summary>
    /// Scan left to right. A recognized opening/closing tag becomes a span or block;
    /// anything else (unknown [, stray ], unbalanced, overlong) is body text.
    /// </summary>
    public static ForumDocument Parse(string bbcode)
    {
        string s = Normalize(bbcode);
        var st = new State();
        int i = 0;
        int textStart = 0;
        while (i < s.Length)
        {
            // Ordinary characters are not copied one by one. They stay in the pending range
            // textStart..i and are emitted together by Literal.
            if (s[i] != '[' || !TryReadTag(s, i, out int end, out bool closing, out string name, out string param))
            {
                i++;
                continue;
            }

            Literal(st, s, textStart, i);
            int next = end;
            // A closing tag with no matching open tag returns false and is emitted as text.
            bool handled = closing ? CloseTag(st, name) : OpenTagAt(st, s, end, name, param, out next);
            if (!handled)
            {
                // A rejected tag is written back as escaped literal text, so the author sees
                // exactly what they typed.
                Literal(st, s, i, end);
                next = end;
            }

            i = textStart = next;
        }

        Literal(st, s, textStart, s.Length);
        while (st.Stack.Count > 0) CloseTop(st);
        FlushText(st);
        return st.Doc;
    }

    /// <summary>[tag], [/tag] or [tag=param]; end is the index after the closing bracket.</summary>
    static bool TryReadTag(string s, int at, out int end, out bool closing, out string name, out string param)
    {
        end = at;
        closing = false;
        name = null;
        param = null;
        int i = at + 1;
        if (i < s.Length && s[i] == '/')
        {
            closing = true;
            i++;
        }

        int nameStart = i;
        // Names longer than 8 letters stop the scan, which then usually fails on the next
        // character and leaves the text literal.
        while (i < s.Length && i - nameStart < 8 &&
               ((s[i] >= 'a' && s[i] <= 'z') || (s[i] >= 'A' && s[i] <= 'Z') || s[i] == '*')) i++;
        if (i == nameStart || i >= s.Length) return false;
        name = s.Substring(nameStart, i - nameStart).ToLowerInvariant();
        if (!KnownTags.Contains(name)) return false;

        if (s[i] == '=' && !closing)
        {
            int p = ++i;
            while (i < s.Length && s[i] != ']' && s[i] != '[' && s[i] != '\n' && i - p <= MaxUrlLength) i++;
            if (i >= s.Length || s[i] != ']') return false;
            param = s.Substring(p, i - p);
        }

        if (s[i] != ']') return false;
        end = i + 1;
        return true;
    }

    /// <summary>Escapes s[start..end) into the current text; blank text directly inside a [list] is dropped, and blank text never makes the text visible.</summary>
    static void Literal(State st, string s, int start, int end)
    {
        if (end <= start) return;
        // Whitespace between [list] and [*] would otherwise render as empty lines inside the list.
        if (st.Stack.Count > 0 && st.Stack[st.Stack.Count - 1].Name == "list" && IsBlank(s, start, end)) return;
        if (st.SwallowNewline)
        {
            st.SwallowNewline = false;
            // Only one newline is swallowed, the one directly after an alignment tag, a list end
            // or a block.
            if (s[start] == '\n') start++;
            if (end <= start) return;
        }

        AppendEscaped(st.Cur, s, start, end);
        if (!IsBlank(s, start, end)) st.CurVisible = true;
    }

    static bool IsBlank(string s, int start, int end)
    {
        for (int i = start; i < end; i++) if (!char.IsWhiteSpace(s[i])) return false;
        return true;
    }

    static bool InLink(State st)
    {
        // Links cannot nest, because TextMeshPro link tags inside link tags would leave it unclear
        // which link a click hits.
        foreach (var t in st.Stack) if (t.Name == "url" || t.Name == "topico") return true;
        return false;
    }

    /// <summary>The alignment of the innermost open alignment tag, or Left.</summary>
    static ForumAlign CurrentAlign(State st)
    {
        for (int i = st.Stack.Count - 1; i >= 0; i--)
            if (st.Stack[i].Name == "center" || st.Stack[i].Name == "left" || st.Stack[i].Name == "right") return st.Stack[i].Align;
        return ForumAlign.Left;
    }

    static int ListLevel(State st)
    {
        int n = 0;
        foreach (var t in st.Stack) if (t.Name == "list") n++;
        return n;
    }

    static void Push(State st, OpenTag t, string open)
    {
        st.Stack.Add(t);
        st.Cur.Append(open);
        st.SwallowNewline = false;
    }

    /// <summary>Start of the current line ignoring markup (so an already open [center] still counts).</summary>
    static bool AtLineStart(State st)
    {
        var t = st.Cur;
        for (int i = t.Length - 1; i >= 0; i--)
        {
            char c = t[i];
            if (c == '\n') return true;
            // Any character other than '\n' or a tag end means visible text sits before this point
            // on the line.
            if (c != '>') return false;
            int lt = TagStart(t, i);
            if (lt < 0) return false;
            i = lt;
        }

        return true;
    }

    /// <summary>The '&lt;' of the rich tag ending at '&gt;' (index gt), or -1 when there is none or it is a noparse wrapper.</summary>
    static int TagStart(StringBuilder t, int gt)
    {
        int lt = -1;
        for (int i = gt - 1; i >= 0 && gt - i <= MaxTagLength; i--)
        {
            char c = t[i];
            if (c == '<')
            {
                lt = i;
                break;
            }

            if (c == '>' || c == '\n' || c == ' ') return -1;
        }

        if (lt < 0) return -1;
        // A noparse wrapper encloses real author text, so it does not count as invisible markup.
        return IsAt(t, lt, gt, "<noparse>") || IsAt(t, lt, gt, "</noparse>") ? -1 : lt;
    }

    static bool IsAt(StringBuilder t, int lt, int gt, string tag)
    {
        if (gt - lt + 1 != tag.Length) return false;
        for (int i = 0; i < tag.Length; i++) if (t[lt + i] != tag[i]) return false;
        return true;
    }

    /// <summary>Closes the innermost open tag; a list item first drops its trailing blank lines.</summary>
    static void CloseTop(State st)
    {
        var tag = st.Stack[st.Stack.Count - 1];
        if (tag.Name == "*") TrimTrailingNewlines(st.Cur);
        st.Cur.Append(tag.Close);
        if (tag.Suffix.Length > 0) st.Cur.Append(tag.Suffix);
        st.Stack.RemoveAt(st.Stack.Count - 1);
    }

    /// <summary>
    /// True when the tag was consumed; next is where scanning continues.
    /// False leaves the tag as visible text.
    /// </summary>
    static bool OpenTagAt(State st, string s, int afterTag, string name, string param, out int next)
    {
        next = afterTag;
        // Once MaxDepth tags are open, every further opening tag stays literal. Closing tags still
        // work.
        if (st.Stack.Count >= MaxDepth) return false;
        switch (name)
        {
            case "b": case "i": case "s": case "u":
            {
                if (param != null) return false;
                Push(st, new OpenTag { Name = name, Close = "</" + name + ">", Reopen = "<" + name + ">" }, "<" + name + ">");
                return true;
            }
            case "color":
            {
                if (!TryColor(param, out string hex)) return false;
                string open = "<color=" + hex + ">";
                Push(st, new OpenTag { Name = name, Close = "</color>", Reopen = open }, open);
                return true;
            }
            case "size":
            {
                if (!TrySize(param, out int pct)) return false;
                string open = "<size=" + pct.ToString(CultureInfo.InvariantCulture) + "%>";
                Push(st, new OpenTag { Name = name, Close = "</size>", Reopen = open }, open);
                return true;
            }
            case "right": case "left": case "center":
            {
                if (param != null) return false;
                string open = "<align=" + name + ">";
                var align = name == "center" ? ForumAlign.Center : name == "right" ? ForumAlign.Right : ForumAlign.Left;
                // Inserts a newline only when the line already holds visible text.
                string lead = AtLineStart(st) ? "" : "\n";
                // Align applies per line, so the tag itself must start a line or the paragraph stays put.
                Push(st, new OpenTag { Name = name, Close = "</align>", Reopen = open, Align = align }, lead + open);
                // The newline the author typed after [center] would otherwise make a blank line.
                st.SwallowNewline = true;
                return true;
            }
            case "list":
            {
                // Only [list] or [list=1] is accepted. Any other parameter leaves the tag as text.
                bool ordered = param != null && param.Trim() == "1";
                if (param != null && !ordered) return false;
                Push(st, new OpenTag { Name = name, Ordered = ordered, Level = ListLevel(st) + 1 }, "");
                return true;
            }
            case "*":
            {
                if (param != null || st.ListItems >= MaxListItems) return false;
                int listIdx = -1;
                for (int i = st.Stack.Count - 1; i >= 0; i--)
                    if (st.Stack[i].Name == "list") { listIdx = i; break; }
                if (listIdx < 0) return false;
                st.ListItems++;
                while (st.Stack.Count - 1 > listIdx) CloseTop(st);
                var list = st.Stack[listIdx];
                list.Counter++;
                string marker = list.Ordered
                    ? list.Counter.ToString(CultureInfo.InvariantCulture) + "."
                    : list.Level % 2 == 1 ? "•" : "◦";
                // The hanging indent keeps wrapped lines under the text rather than the bullet.
                string indent = "<indent=" + (list.Level * 1.4f).ToString("0.0", CultureInfo.InvariantCulture) + "em>";
                string marked = "<pos=" + ((list.Level - 1) * 1.4f).ToString("0.0", CultureInfo.InvariantCulture) + "em>";
                string lead = AtLineStart(st) ? "" : "\n";
                Push(st, new OpenTag { Name = "*", Close = "</indent>", Reopen = indent }, lead + marked + marker + indent);
                // A marker alone is enough to emit the text block, even when the item is empty.
                st.CurVisible = true;
                return true;
            }
            case "hr":
            {
                if (param != null) return false;
                Split(st, new ForumBlock { Kind = ForumBlockKind.Rule });
                return true;
            }
            case "img":
            {
                if (param != null || st.ImageCount >= MaxImages) return false;
                // The image URL is the raw text up to [/img], so tags inside it never get parsed.
                if (!TryRawContent(s, afterTag, name, out string raw, out int assetEnd)) return false;
                if (!TryImageUrl(raw, out string imageUrl)) return false;
                st.ImageCount++;
                Split(st, new ForumBlock
                {
                    Kind = ForumBlockKind.Image,
                    ImageUrl = imageUrl,
                    Align = CurrentAlign(st),
                });
                // Scanning resumes after [/img], so the URL text is never output as body text.
                next = assetEnd;
                return true;
            }
            case "url":
            {
                if (InLink(st)) return false;
                if (param != null)
                {
                    if (!TryLinkUrl(param, out string u)) return false;
                    OpenLink(st, name, new ForumLink { Url = u }, LinkColor, HostSuffix(u));
                    return true;
                }

                if (!TryRawContent(s, afterTag, name, out string content, out int after)) return false;
                if (!TryLinkUrl(content, out string url)) return false;
                OpenLink(st, name, new ForumLink { Url = url }, LinkColor, HostSuffix(url));
                // The URL is shown as it was written. The stored link keeps the normalized
                // AbsoluteUri.
                AppendEscaped(st.Cur, content, 0, content.Length);
                st.CurVisible = true;
                CloseTag(st, name);
                next = after;
                return true;
            }
            case "topico":
            {
                if (InLink(st) || !TryTopicId(param, out long id)) return false;
                OpenLink(st, name, new ForumLink { TopicId = id }, TopicLinkColor);
                return true;
            }
            default:
                return false; // closed set: anything else is body text
        }
    }

    static void OpenLink(State st, string name, ForumLink link, string color, string suffix = "")
    {
        // Keys "l0", "l1", … are unique per document and map link clicks back to Doc.Links.
        string key = "l" + st.LinkCount.ToString(CultureInfo.InvariantCulture);
        st.LinkCount++;
        st.Doc.Links[key] = link;
        string open = "<link=\"" + key + "\"><color=" + color + "><u>";
        Push(st, new OpenTag
        {
            Name = name,
            Close = "</u></color></link>",
            Reopen = open,
            Suffix = suffix ?? "",
        }, open);
    }

    /// <summary>
    /// Small host label after an external link, so the reader sees where it leads;
    /// empty for links on the site's own hosts.
    /// </summary>
    static string HostSuffix(string url)
    {
        string host = ExternalHost(url);
        if (host == null) return "";
        // The host is escaped before use, and Uri hosts contain no spaces, brackets or quotes.
        var sb = new StringBuilder(" <color=" + LinkHostColor + "><size=85%>(");
        AppendEscaped(sb, host, 0, host.Length);
        return sb.Append(")</size></color>").ToString();
    }

    /// <summary>
    /// Trimmed text up to the next [/name] (case-insensitive).
    /// False when unclosed, too long, or containing '['.
    /// </summary>
    static bool TryRawContent(string s, int from, string name, out string content, out int after)
    {
        content = null;
        after = from;
        string close = "[/" + name + "]";
        int idx = s.IndexOf(close, from, StringComparison.OrdinalIgnoreCase);
        // The length limit is applied before trimming, so surrounding whitespace counts toward
        // MaxUrlLength.
        if (idx < 0 || idx - from > MaxUrlLength) return false;
        content = s.Substring(from, idx - from).Trim();
        if (content.IndexOf('[') >= 0) return false; // no tags inside raw content
        after = idx + close.Length;
        return true;
    }

    /// <summary>
    /// Closes the innermost open tag of that name and everything opened after it.
    /// For [list], also ends the line and swallows the next newline.
    /// </summary>
    static bool CloseTag(State st, string name)
    {
        int idx = -1;
        for (int i = st.Stack.Count - 1; i >= 0; i--)
            if (st.Stack[i].Name == name) { idx = i; break; }
        if (idx < 0) return false;
        while (st.Stack.Count > idx) CloseTop(st);
        if (name == "list")
        {
            if (!AtLineStart(st)) st.Cur.Append('\n');
            st.SwallowNewline = true;
        }
        else if (name == "center" || name == "left" || name == "right")
        {
            st.SwallowNewline = false;
        }

        return true;
    }

    /// <summary>Order matters for a block item: flushed text before it, everything still open reopened after it.</summary>
    static void Split(State st, ForumBlock block)
    {
        // Closes every open tag in reverse order, so each text block holds balanced markup on its
        // own.
        for (int i = st.Stack.Count - 1; i >= 0; i--) st.Cur.Append(st.Stack[i].Close);
        FlushText(st);
        st.Doc.Blocks.Add(block);
        // Reopens the open tags in their original order, so text after the block keeps its
        // styling.
        foreach (var tag in st.Stack) st.Cur.Append(tag.Reopen);
        st.SwallowNewline = true;
    }

    static void FlushText(State st)
    {
        if (st.CurVisible)
        {
            // Trailing newlines before a block would add extra space between the text and the
            // block.
            TrimTrailingNewlines(st.Cur);
            st.Doc.Blocks.Add(new ForumBlock { Kind = ForumBlockKind.Text, RichText = st.Cur.ToString() });
        }

        st.Cur = new StringBuilder();
        st.CurVisible = false;
    }

    static void TrimTrailingNewlines(StringBuilder t)
    {
        int i = t.Length;
        while (i > 0)
        {
            char c = t[i - 1];
            if (c == '\n' || c == ' ') // no paragraph spacing after a block
            {
                t.Remove(i - 1, 1);
                i--;
            }
            else if (c == '>')
            {
                int lt = TagStart(t, i - 1);
                // Closing tags are stepped over, so newlines just before them are trimmed too.
                if (lt < 0 || t[lt + 1] != '/') break; // opening tags keep their line
                i = lt;
            }
            else break;
        }
    }

    sealed class OpenTag
    {
        public string Name;
        public string Close = "";
        public string Reopen = "";
        public string Suffix = ""; // after the close: plain text outside the link
        public ForumAlign Align;
        public bool Ordered;
        public int Counter;
        public int Level;
    }

    sealed class State
    {
        public readonly ForumDocument Doc = new ForumDocument();
        public readonly List<OpenTag> Stack = new List<OpenTag>();
        public StringBuilder Cur = new StringBuilder();
        public bool CurVisible;
        public bool SwallowNewline;
        public int ImageCount;
        public int LinkCount;
        public int ListItems;
    }
}

}
