/*
 * Turns a rich-text document model into a virtual DOM tree for the editor. Render wraps the root
 * blocks in a div, and RenderBlocks turns each paragraph into a heading, bullet, numbered or plain
 * div. Each paragraph is first flattened into one string: one character per text character and one
 * marker character per mention or image, plus a map from each flat index back to its source node
 * and offset. That string is cut at every annotation edge and around every line break and marker.
 * Each piece is tagged with the annotations covering it and becomes a text, <br> or inline-object
 * node that carries its source position as meta.
 */
using System.Net;
using System.Text;
using ALBELOR.NUI;
using ALBELOR.RichDoc.Model;
using ALBELOR.UI.React;
using DOM = ALBELOR.UI.React.DOM;

namespace ALBELOR.RichDoc;

/// <summary>
/// Called for each inline-object chunk that has a node, with the annotations active on that chunk
/// and the style combined from them; a null result falls back to the built-in rendering.
/// </summary>
public delegate VNode? InlineObjectRenderHandler(InlineNode node, IReadOnlyList<Annotation> annotations, Style currentStyles);

public class DocumentRenderer
{
    /// <summary>
    /// Marks the place of each mention or image node in the flattened paragraph text, one character
    /// per node.
    /// </summary>
    private const char ObjectReplacementChar = '￼';
    private const char NewLineChar = '\n';

    /// <summary>
    /// No custom renderer is passed here, so inline objects only go through the built-in path, and
    /// the whole document is attached as meta to the outer div.
    /// </summary>
    public static VNode Render(Document doc, Style style) => DOM.Div(style, RenderBlocks(doc.RootNodes)).WithMeta(doc);

    /// <summary>
    /// Only ParagraphNode blocks produce output; any other block type is skipped without adding a
    /// node, so the result can be shorter than the input list.
    /// </summary>
    public static List<VNode> RenderBlocks(List<BlockNode> blocks, InlineObjectRenderHandler? customRenderer = null)
    {
        List<VNode> output = [];

        foreach (BlockNode blockNode in blocks)
        {

            if (blockNode is ParagraphNode paragraphNode)
            {
                List<VNode> childNodes = RenderChunksToVNodes(SplitParagraphIntoChunks(paragraphNode), customRenderer);

                // WICHTIG: Leere Absätze benötigen einen DOM-Anker!
                // Wenn der Browser positioniert werden soll, muss sein Parent Kinder haben.
                if (childNodes.Count == 0)
                {
                    InlineNode? firstNode = paragraphNode.Children.FirstOrDefault();
                    // A paragraph with no children has no node id to point at, so the anchor falls
                    // back to position (0, 0).
                    NodePos fallbackPos = firstNode != null ? new NodePos(firstNode.Id, 0) : new NodePos(0, 0);

                    // Fügt ein unsichtbares, leeres Span im Layout-Baum ein, das deine ID trägt
                    childNodes.Add(DOM.FlowText("\u200B", null, null).WithMeta(fallbackPos));
                }

                // Depth feeds heading level or indentation, and Order is only read for numbered
                // items; any other paragraph type becomes a plain div.
                output.Add(paragraphNode.Type switch
                {
                    ParaType.Heading => RenderHeading(childNodes, paragraphNode.Depth),
                    ParaType.Bullet => RenderBulletItem(childNodes, paragraphNode.Depth),
                    ParaType.Sequence => RenderNumberedItem(childNodes, paragraphNode.Depth, paragraphNode.Order),
                    _ => DOM.Div(Styles.MT2 & Styles.LeadingNormal, childNodes)
                });
            }
        }

        return output;
    }


    /// <summary>
    /// Zerlegt einen Absatz in eine lineare Liste von Render-Fragmenten.
    /// </summary>
    public static List<RenderChunk> SplitParagraphIntoChunks(ParagraphNode paragraph)
    {
        (string flatText, Dictionary<int, CharCoordinate> charMetaMap) = FlattenParagraphContentWithMetaMapping(paragraph);

        // 1. Relevante Bruchstellen (Offsets) durch Sammeln von Annotations- und Zeilenumbruch-Grenzen ermitteln
        SortedSet<int> splitOffsets = [0, flatText.Length];

        // Annotation offsets are used directly as indices into the flattened string, so they must
        // be counted in the same units that the flattening step produces.
        foreach (Annotation annotation in paragraph.Annotations)
        {
            splitOffsets.Add(annotation.Start.Offset);
            splitOffsets.Add(annotation.End.Offset);
        }

        // Zeilenumbrüche an allen Vorkommen des NewLineChar (\n) isolieren
        for (int index = 0; index < flatText.Length; index++)
            if (flatText[index] is NewLineChar or ObjectReplacementChar)
            {
                // Cutting both before and after a line break or marker gives it a chunk of exactly
                // one character, so it never merges with neighbouring text.
                splitOffsets.Add(index);
                splitOffsets.Add(index + 1);
            }

        // 2. Geschnittene Render-Segmente erzeugen
        List<int> offsetPositions = splitOffsets.ToList();
        List<RenderChunk> chunks = new(offsetPositions.Count - 1);

        // Example: for flat text "ab\ncd" with a bold annotation 1..4, the offsets become
        // {0,1,2,3,4,5}, which gives chunks "a", "b", a line break, "c" and "d".
        for (int i = 0; i < offsetPositions.Count - 1; i++)
        {
            int offsetStart = offsetPositions[i];
            int offsetEnd = offsetPositions[i + 1];
            int length = offsetEnd - offsetStart;

            if (length <= 0)
                continue;

            // Because line breaks and markers always sit alone in their chunk, the first character
            // is enough to decide the chunk kind.
            char currentChar = flatText[offsetStart];
            // Every flat index has a map entry, set during flattening, so the start of each chunk
            // resolves to its source node and offset.
            CharCoordinate pos = charMetaMap[offsetStart];

            // Fall A: Leerer Absatz oder harter Zeilenumbruch
            if (currentChar == NewLineChar)
                chunks.Add(new RenderChunk
                {
                    Type = ChunkType.LineBreak,
                    Annotations = [],
                    SourcePos = pos.Pos
                });

            // Fall B: Objekt-Ersatzzeichen isoliert rendern
            else if (currentChar == ObjectReplacementChar)
                chunks.Add(new RenderChunk
                {
                    Type = ChunkType.InlineObject,
                    InlineNode = pos.NodeReference,
                    Annotations = GetActiveAnnotations(paragraph.Annotations, offsetStart, offsetEnd),
                    SourcePos = pos.Pos
                });

            // Fall C: Normales, formatiertes oder hervorgehobenes Textsegment
            else
                chunks.Add(new RenderChunk
                {
                    Type = ChunkType.Text,
                    Text = flatText.Substring(offsetStart, length),
                    Annotations = GetActiveAnnotations(paragraph.Annotations, offsetStart, offsetEnd),
                    SourcePos = pos.Pos
                });
        }

        return chunks;
    }

    /// <summary>
    /// Wandelt annotierte Render-Chunks in renderbare VDOM-Knoten um.
    /// </summary>
    private static List<VNode> RenderChunksToVNodes(List<RenderChunk> chunks, InlineObjectRenderHandler? customRenderer)
    {
        List<VNode> vNodes = new(chunks.Count);

        foreach (RenderChunk chunk in chunks)
            switch (chunk.Type)
            {
                case ChunkType.Text:
                    Style? combinedStyleText = null;
                    string? wid = null;

                    // Annotationen (Bold, Italic, WID) abarbeiten
                    foreach (Annotation annotation in chunk.Annotations)
                    {
                        // Only bold, italic and underline map to a style; other annotation types,
                        // such as wid, add null to the combined style.
                        combinedStyleText &= MapAnnotationTypeToStyle(annotation.Type);

                        // If several wid annotations cover one chunk, the one later in the list
                        // overwrites the earlier ones.
                        if (annotation.Type == "wid")
                            wid = annotation.Metadata["wid"];
                    }

                    VNode textNode = DOM.FlowText(chunk.Text!, combinedStyleText, null).WithMeta(chunk.SourcePos);

                    // The value is HTML-encoded so it stays inside the quoted data-wid attribute.
                    if (wid is not null)
                        textNode = textNode.WithCustomAttributes($@"data-wid=""{WebUtility.HtmlEncode(wid)}""");

                    vNodes.Add(textNode);
                    break;

                // Line-break chunks are built with no annotations, so no style is applied to the
                // <br>.
                case ChunkType.LineBreak:
                    // Harter Zeilenumbruch (Enter-Taste) als native HTML-Zeilenweiche abbilden
                    vNodes.Add(DOM.HtmlNode("<br>").WithMeta(chunk.SourcePos));
                    break;

                // A chunk whose InlineNode is null adds no node at all.
                case ChunkType.InlineObject:
                    // Embedded Document / Missing Reference handlen
                    if (chunk.InlineNode != null)
                    {
                        Style? combinedStyleObject = null;
                        foreach (Annotation annotation in chunk.Annotations)
                            combinedStyleObject &= MapAnnotationTypeToStyle(annotation.Type);

                        VNode? objectVNode = null;
                        if (customRenderer != null)
                            objectVNode = customRenderer(chunk.InlineNode, chunk.Annotations, combinedStyleObject); // Styles weiterreichen!

                        // The custom renderer gets the first try, and returning null passes the
                        // node to the built-in path. That path draws images and mentions and throws
                        // NotSupportedException for every other node type.
                        objectVNode ??= RenderInlineObject(chunk.InlineNode, combinedStyleObject);

                        vNodes.Add(objectVNode.WithMeta(chunk.SourcePos));
                    }

                    break;
            }

        return vNodes;
    }

    /// <summary>
    /// Extrahiert aktive Annotationen für einen Layout- bzw. Text-Chunk.
    /// </summary>
    private static List<Annotation> GetActiveAnnotations(List<Annotation> annotations, int start, int end)
    {
        // Chunks are cut at every annotation edge, so each chunk lies wholly inside or wholly
        // outside each annotation, and its midpoint never falls on an edge. Example: for chunk
        // [1,2) the centre is 1.5, which is outside an annotation 2..4 and inside 0..3.
        double chunkCenter = start + (end - start) / 2.0;
        List<Annotation> active = [];

        foreach (Annotation annotation in annotations)
            if (chunkCenter >= annotation.Start.Offset && chunkCenter <= annotation.End.Offset)
                active.Add(annotation);

        return active;
    }

    /// <summary>
    /// Zieht die Inline-Kinder eines Absatzes flach und erzeugt ein NodePos-Mapping für jeden Zeichenindex.
    /// </summary>
    private static (string FlatText, Dictionary<int, CharCoordinate> CharMetaMap) FlattenParagraphContentWithMetaMapping(
        ParagraphNode paragraph)
    {
        StringBuilder textBuilder = new();
        Dictionary<int, CharCoordinate> metaMap = new();

        // Inline node types other than text, mention and image add no characters, so they never
        // appear in any chunk.
        foreach (InlineNode child in paragraph.Children)
        {
            uint parentNodeId = child.Id;

            switch (child)
            {
                case TextNode textNode:
                    // Each character maps back to its own index within the text node, so caret
                    // positions can be rebuilt from any chunk start.
                    for (int i = 0; i < textNode.Value.Length; i++)
                    {
                        int offset = textBuilder.Length;
                        textBuilder.Append(textNode.Value[i]);

                        NodePos meta = new(parentNodeId, i);
                        metaMap[offset] = new CharCoordinate(meta, child);
                    }

                    break;

                // A mention takes up one flat character, mapped to offset 0 of its node; image
                // nodes below are handled the same way.
                case MentionNode:
                    {
                        int offset = textBuilder.Length;
                        textBuilder.Append(ObjectReplacementChar);
                        NodePos meta = new(parentNodeId, 0);
                        metaMap[offset] = new CharCoordinate(meta, child);
                    }

                    break;
                case ImageInlineNode:
                    {
                        int offset = textBuilder.Length;
                        textBuilder.Append(ObjectReplacementChar);
                        NodePos meta = new(parentNodeId, 0);
                        metaMap[offset] = new CharCoordinate(meta, child);
                    }

                    break;
            }
        }

        return (textBuilder.ToString(), metaMap);
    }

    private static VNode RenderHeading(List<VNode> children, int depth)
    {
        // Depth is clamped, so depth 0 renders as h1 and depth 9 as h6, and the level picks both
        // the style and the tag name.
        int level = Math.Clamp(depth, 1, 6);

        Style headingStyle = level switch
        {
            1 => EditorStyles.Heading1,
            2 => EditorStyles.Heading2,
            3 => EditorStyles.Heading3,
            4 => Styles.TextXl & Styles.FontBold & Styles.MT2 & Styles.LeadingNormal,
            5 => Styles.TextLg & Styles.FontBold & Styles.MT2 & Styles.LeadingNormal,
            _ => Styles.TextBase & Styles.FontBold & Styles.MT2 & Styles.LeadingNormal
        };

        return DOM.Div(headingStyle, children).WithCustomTag($"h{level}");
    }

    /// <summary>
    /// Indentation is one step deeper than the depth: depth 0 gets PL4.
    /// </summary>
    private static VNode RenderBulletItem(List<VNode> children, int depth) =>
        DOM.Div(EditorStyles.BulletItem & DepthPaddingLeft(depth + 1), children);

    private static VNode RenderNumberedItem(List<VNode> children, int depth, int? order)
    {
        // A missing order is shown as 1; indentation is two steps deeper than the depth, so depth
        // 0 gets PL8.
        int number = order ?? 1;
        return DOM.Div(EditorStyles.NumberedItem & DepthPaddingLeft(depth + 2), children)
            .WithCustomAttributes($@"data-order=""{number}""");
    }

    /// <summary>
    /// The depth is clamped to 0..6, so a bullet at depth 5 (step 6) and anything deeper all get
    /// PL24.
    /// </summary>
    private static Style DepthPaddingLeft(int depth) => Math.Clamp(depth, 0, 6) switch
    {
        0 => Styles.PL0,
        1 => Styles.PL4,
        2 => Styles.PL8,
        3 => Styles.PL12,
        4 => Styles.PL16,
        5 => Styles.PL20,
        _ => Styles.PL24
    };

    /// <summary>
    /// Images become a non-editable img tag with an encoded src and an empty alt; mentions become
    /// non-editable "@" text. Any other node type throws NotSupportedException.
    /// </summary>
    private static VNode RenderInlineObject(InlineNode node, Style? currentStyles) => node switch
    {
        ImageInlineNode image => DOM.Div(currentStyles).WithCustomTag("img")
            .WithCustomAttributes($@"src=""{WebUtility.HtmlEncode(image.Url)}"" alt="""" {Editor.NotContentEditable}"),
        MentionNode mention => DOM.FlowText($"@{mention.DisplayName}", currentStyles).WithCustomAttributes(Editor.NotContentEditable),
        _ => throw new NotSupportedException($"InlineNode-Typ {node.GetType().Name} kann nicht gerendert werden.")
    };

    /// <summary>
    /// Matching ignores case, so "Bold" and "bold" give the same style; unknown types return null.
    /// </summary>
    private static Style? MapAnnotationTypeToStyle(string type) => type.ToLower() switch
    {
        "bold" => Styles.FontBold,
        "italic" => Styles.Italic,
        "underline" => EditorStyles.Underline,
        _ => null
    };

    /// <summary>
    /// Keeps the source position of a flat character together with the node it came from, so that
    /// inline-object chunks can hand that node to the renderer.
    /// </summary>
    private readonly record struct CharCoordinate(NodePos Pos, InlineNode NodeReference);
}
