using System.Collections.Generic;

namespace Quanera.UI.Forum
{
/// <summary>A parsed post: its blocks in order, and the links its text refers to by key ("l0", "l1", …).</summary>
public sealed class ForumDocument
{
    public readonly List<ForumBlock> Blocks = new List<ForumBlock>();
    public readonly Dictionary<string, ForumLink> Links = new Dictionary<string, ForumLink>();
}

/// <summary>A text block (TextMeshPro rich text), an image block (validated URL and alignment) or a rule.</summary>
public sealed class ForumBlock
{
    public ForumBlockKind Kind;
    public string RichText;
    public string ImageUrl;
    public ForumAlign Align;
}

/// <summary>Where a link goes: a validated URL for [url], or a topic id for [topico].</summary>
public sealed class ForumLink
{
    public string Url;
    public long TopicId;
}
}
