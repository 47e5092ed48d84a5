namespace ALBELOR.RichDoc.Model;

/// <summary>One change the engine made; it moves a position of the document before it to the document after it.</summary>
public interface IDocumentOperation
{
    NodePos Transform(NodePos pos);
}

/// <summary>Text inserted at Offset moves the positions at or after it in that node.</summary>
public record InsertTextOperation(uint NodeId, int Offset, int Length) : IDocumentOperation
{
    public NodePos Transform(NodePos pos) =>
        pos.NodeId == NodeId && pos.Offset >= Offset ? pos with { Offset = pos.Offset + Length } : pos;
}

/// <summary>Deleted text pulls the later positions in that node back, those inside it to its start.</summary>
public record DeleteTextOperation(uint NodeId, int Offset, int Length) : IDocumentOperation
{
    public NodePos Transform(NodePos pos) =>
        pos.NodeId == NodeId && pos.Offset > Offset ? pos with { Offset = Math.Max(Offset, pos.Offset - Length) } : pos;
}

/// <summary>A text node split at Offset: the positions at or after it go to the new node.</summary>
public record SplitNodeOperation(uint NodeId, int Offset, uint NewNodeId) : IDocumentOperation
{
    public NodePos Transform(NodePos pos) =>
        pos.NodeId == NodeId && pos.Offset >= Offset ? new(NewNodeId, pos.Offset - Offset) : pos;
}

/// <summary>A removed node sends its positions to where the deletion happened.</summary>
public record RemoveNodeOperation(uint NodeId, NodePos To) : IDocumentOperation
{
    public NodePos Transform(NodePos pos) => pos.NodeId == NodeId ? To : pos;
}

public static class SelectionTransformer
{
    public static Selection TransformSelection(Selection selection, IDocumentOperation operation) =>
        new(operation.Transform(selection.Anchor), operation.Transform(selection.Focus));
}

/// <summary>
/// Run after every transaction: adjacent text nodes merge into the first, an empty text node beside
/// other nodes goes, a paragraph left with no child gets an empty text node, and each run of
/// consecutive Sequence paragraphs is numbered 1, 2, 3….
/// </summary>
public static class PostOperationNormalizer
{
    /// <summary>Returns the mapping of each node that went: old id to (new id, offset added).</summary>
    public static Dictionary<uint, (uint, int)> Normalize(Document document, DocumentIdProvider ids)
    {
        Dictionary<uint, (uint, int)> mapping = [];
        int order = 0;
        foreach (ParagraphNode paragraph in document.RootNodes.OfType<ParagraphNode>())
        {
            List<InlineNode> children = [];
            foreach (InlineNode child in paragraph.Children)
            {
                if (child is TextNode text && children.LastOrDefault() is TextNode previous)
                {
                    mapping[text.Id] = (previous.Id, previous.Value.Length);
                    previous.Value += text.Value;
                }
                else
                {
                    children.Add(child);
                }
            }
            for (int i = children.Count - 1; i >= 0 && children.Count > 1; i--)
            {
                if (children[i] is TextNode { Value: "" } empty)
                {
                    InlineNode neighbour = i > 0 ? children[i - 1] : children[i + 1];
                    mapping[empty.Id] = (neighbour.Id, i > 0 ? neighbour.Length : 0);
                    children.RemoveAt(i);
                }
            }
            if (children.Count == 0) children.Add(new TextNode { Id = ids.NextId() });
            paragraph.Children = children;

            order = paragraph.Type == ParaType.Sequence ? order + 1 : 0;
            if (order > 0) paragraph.Order = order;
        }
        return mapping;
    }

    public static Selection NormalizeSelection(Selection selection, IReadOnlyDictionary<uint, (uint, int)> mapping)
    {
        NodePos Map(NodePos pos)
        {
            while (mapping.TryGetValue(pos.NodeId, out (uint Id, int Offset) to))
                pos = new(to.Id, pos.Offset + to.Offset);
            return pos;
        }
        return new(Map(selection.Anchor), Map(selection.Focus));
    }
}
