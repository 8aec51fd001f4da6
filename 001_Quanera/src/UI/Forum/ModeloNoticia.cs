/*
 * Enums for the kind of a forum content block and its horizontal alignment.
 */
namespace Quanera.UI.Forum
{
    public enum ForumBlockKind { Text, Image, Rule }
    public enum ForumAlign { Left, Center, Right }
}
