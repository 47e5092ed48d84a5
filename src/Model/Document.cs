namespace ALBELOR.RichDoc.Model;

public class Document
{
    public List<BlockNode> RootNodes { get; set; } = [];
}

public abstract class BlockNode
{
}

public enum ParaType
{
    Paragraph,
    Heading,
    Bullet,
    Sequence,
    UnorderedListItem = Bullet,
    OrderedListItem = Sequence
}

public class ParagraphNode : BlockNode
{
    public ParaType Type { get; set; }
    public int Depth { get; set; }
    public int? Order { get; set; }
    public List<InlineNode> Children { get; set; } = [];

    /// <summary>Offsets in the paragraph's flat text, end exclusive.</summary>
    public List<Annotation> Annotations { get; set; } = [];

    public ParagraphNode Clone()
    {
        ParagraphNode copy = (ParagraphNode)MemberwiseClone();
        copy.Children = Children.Select(child => child.Clone()).ToList();
        copy.Annotations = [.. Annotations];
        return copy;
    }
}

public abstract class InlineNode
{
    public uint Id { get; set; }

    /// <summary>Characters in the paragraph's flat text: a text's length, one for an object.</summary>
    public virtual int Length => 1;

    public InlineNode Clone() => (InlineNode)MemberwiseClone();
}

public class TextNode : InlineNode
{
    public string Value { get; set; } = "";
    public override int Length => Value.Length;
}

public class MentionNode : InlineNode
{
    public string DisplayName { get; set; } = "";
}

public class ImageInlineNode : InlineNode
{
    public string Url { get; set; } = "";
}

public record Annotation(string Type, BlockCharPos Start, BlockCharPos End, Dictionary<string, string>? Metadata = null);

public record struct BlockCharPos(int Offset);

public record struct NodePos(uint NodeId, int Offset);

public record struct Selection(NodePos Anchor, NodePos Focus)
{
    public readonly bool IsCollapsed => Anchor == Focus;

    public static Selection Cursor(NodePos pos) => new(pos, pos);
}

public record DocumentState(Document Document)
{
    public static DocumentState FromDocument(Document document) => new(document);
}

public record EditorState(DocumentState DocumentState, Selection Selection);

/// <summary>Hands out node ids from next up.</summary>
public class DocumentIdProvider(uint next)
{
    public uint NextId() => next++;
}

public static class DocumentIdAnalyzer
{
    /// <summary>The highest inline node id in the document, 0 when it has none.</summary>
    public static uint FindHighestId(Document document) =>
        document.RootNodes.OfType<ParagraphNode>().SelectMany(p => p.Children).Select(n => n.Id).DefaultIfEmpty(0u).Max();
}

/// <summary>
/// InsertText is first, so it is default(InputType); the editing types carry the page's beforeinput
/// names, the rest are the toolbar's formats.
/// </summary>
public enum InputType
{
    InsertText,
    InsertParagraph,
    InsertLineBreak,
    DeleteContentBackward,
    DeleteContentForward,
    Heading1,
    Heading2,
    Heading3,
    Bold,
    Italic,
    Underline,
    ListBullet,
    ListNumbered
}
