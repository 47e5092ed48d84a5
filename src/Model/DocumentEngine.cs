/*
 * Applies one editing or formatting transaction to a copy of an editor state's document and
 * returns the new state, the operations recorded on the way and a node-id mapping.
 * ExecuteTransaction clones the paragraphs into the working document, resolves the selection to
 * flat (paragraph, offset) pairs and hands the transaction to the helper for its input type. The
 * helpers change the copy in place and append to the shared operations list. Afterwards
 * PostOperationNormalizer merges and renumbers nodes, and its mapping redirects the returned
 * selection. The two fields are per-call state reset at each transaction, so calls on one engine
 * must not overlap.
 */
namespace ALBELOR.RichDoc.Model;

public record Transaction(InputType Type, Selection Selection, string? Data);

public record TransactionResult(
    EditorState NewState,
    IReadOnlyList<IDocumentOperation> ForwardOperations,
    IReadOnlyDictionary<uint, (uint, int)> NormalizationMapping);

/// <summary>
/// Applies edits and formats to a copy of the document: the given state is never changed, and a
/// changed document is a new instance. Positions are worked out in each paragraph's flat text,
/// where a text node gives its value and a mention or image one character.
/// </summary>
public class DocumentEngine(DocumentIdProvider ids)
{
    /// <summary>
    /// The working copy of the current transaction; each ExecuteTransaction replaces it.
    /// </summary>
    Document document = new();
    /// <summary>
    /// Operations in the order they were made, so a position can be carried through them one after
    /// another.
    /// </summary>
    List<IDocumentOperation> operations = [];

    /// <summary>
    /// Builds a new list on every read, so an index read after a Join or paragraph removal reflects
    /// the shorter document.
    /// </summary>
    List<ParagraphNode> Paragraphs => document.RootNodes.OfType<ParagraphNode>().ToList();

    /// <summary>
    /// Only moves the selection: the document is not copied, no operation is recorded and the
    /// mapping is empty.
    /// </summary>
    public TransactionResult ExecuteSelectionChange(EditorState state, Selection selection) =>
        new(state with { Selection = selection }, [], new Dictionary<uint, (uint, int)>());

    public TransactionResult ExecuteTransaction(EditorState state, Transaction transaction)
    {
        // Paragraphs are cloned with their children and annotation lists; other block types are
        // shared by reference.
        document = new() { RootNodes = state.DocumentState.Document.RootNodes.Select(b => b is ParagraphNode p ? p.Clone() : b).ToList() };
        operations = [];
        // With no paragraph, or when Apply finds nothing to do, the given state itself comes back
        // with no operations.
        if (Paragraphs.Count == 0 || Apply(transaction) is not Selection selection)
            return new(state, [], new Dictionary<uint, (uint, int)>());

        // Normalizing after the edit lets the helpers leave adjacent or empty text nodes behind; a
        // selection pointing into a merged node is then redirected through the mapping.
        Dictionary<uint, (uint, int)> mapping = PostOperationNormalizer.Normalize(document, ids);
        selection = PostOperationNormalizer.NormalizeSelection(selection, mapping);
        return new(new EditorState(DocumentState.FromDocument(document), selection), operations, mapping);
    }

    /// <summary>Changes the copy; returns the new selection, or null when nothing changes.</summary>
    Selection? Apply(Transaction transaction)
    {
        (int Para, int Offset) anchor = Resolve(transaction.Selection.Anchor), focus = Resolve(transaction.Selection.Focus);
        // Example: anchor (1,3) and focus (0,5) give forwards false, so start is (0,5) and end is
        // (1,3).
        bool forwards = anchor.Para < focus.Para || anchor.Para == focus.Para && anchor.Offset <= focus.Offset;
        var (start, end) = forwards ? (anchor, focus) : (focus, anchor);
        bool collapsed = start == end;
        // Still the start's paragraph after DeleteSelection, because Join keeps the first
        // paragraph and appends the rest to it.
        ParagraphNode paragraph = Paragraphs[start.Para];

        switch (transaction.Type)
        {
            case InputType.InsertText or InputType.InsertLineBreak:
                // A line break is a "\n" character inside the text, not a new paragraph.
                string text = transaction.Type == InputType.InsertLineBreak ? "\n" : transaction.Data ?? "";
                DeleteSelection(start, end);
                // The deletion ends at start, so start.Offset is still valid for the insert.
                InsertText(paragraph, start.Offset, text);
                // Example: inserting "ab" at flat offset 4 puts the caret at flat offset 6.
                return Selection.Cursor(ToNodePos(paragraph, start.Offset + text.Length));
            case InputType.InsertParagraph:
                DeleteSelection(start, end);
                return Selection.Cursor(Split(paragraph, start.Offset));
            case InputType.DeleteContentBackward or InputType.DeleteContentForward:
                bool backwards = transaction.Type == InputType.DeleteContentBackward;
                // A collapsed backspace at offset 3 removes [2,3) and leaves the caret at 2. At
                // the paragraph start it joins into the previous paragraph; a forward delete at
                // the end joins the next one in. At either edge of the document null leaves the
                // state unchanged.
                if (!collapsed)
                    DeleteSelection(start, end);
                else if (backwards ? start.Offset > 0 : start.Offset < LengthOf(paragraph))
                    DeleteRange(paragraph, backwards ? --start.Offset : start.Offset, start.Offset + 1);
                else if (backwards ? start.Para > 0 : start.Para < Paragraphs.Count - 1)
                {
                    if (backwards) paragraph = Paragraphs[--start.Para];
                    // Read before Join, while it is still the length of the first paragraph alone,
                    // so the caret lands at the seam.
                    start.Offset = LengthOf(paragraph);
                    Join(paragraph, Paragraphs[start.Para + 1]);
                }
                else
                    return null;
                return Selection.Cursor(ToNodePos(paragraph, start.Offset));
            case InputType.Bold or InputType.Italic or InputType.Underline:
                // Bold, Italic and Underline lower-case to "bold", "italic" and "underline", the
                // annotation types the markdown serializer writes; the selection is returned as it
                // was.
                ToggleAnnotation(transaction.Type.ToString().ToLowerInvariant(), start, end);
                return transaction.Selection;
            case InputType.Heading1 or InputType.Heading2 or InputType.Heading3 or InputType.ListBullet or InputType.ListNumbered:
                // Covers every paragraph from the start's to the end's, inclusive.
                SetParagraphType(transaction.Type, Paragraphs[start.Para..(end.Para + 1)]);
                return transaction.Selection;
        }
        return null;
    }

    /// <summary>A position's paragraph and flat offset; a node not in the document means the start.</summary>
    (int Para, int Offset) Resolve(NodePos pos)
    {
        List<ParagraphNode> paragraphs = Paragraphs;
        for (int p = 0; p < paragraphs.Count; p++)
        {
            int start = 0;
            foreach (InlineNode child in paragraphs[p].Children)
            {
                // The offset is clamped into the node: offset 9 in a text node of length 5 that
                // starts at flat 10 resolves to 15. The first node with the id wins.
                if (child.Id == pos.NodeId) return (p, start + Math.Clamp(pos.Offset, 0, child.Length));
                start += child.Length;
            }
        }
        return (0, 0);
    }

    /// <summary>The node position of a flat offset, in a text node where one reaches it.</summary>
    static NodePos ToNodePos(ParagraphNode paragraph, int offset)
    {
        // A boundary offset goes to the text node that ends there, otherwise to the node that
        // begins there. With "ab" then a mention, offset 2 is ("ab", 2); with a mention then "ab",
        // offset 1 is ("ab", 0).
        int start = 0;
        foreach (InlineNode child in paragraph.Children)
        {
            if (offset < start + child.Length || offset == start + child.Length && child is TextNode)
                return new(child.Id, offset - start);
            start += child.Length;
        }
        // An offset past the end falls to the end of the last child, so Children must not be
        // empty.
        InlineNode last = paragraph.Children[^1];
        return new(last.Id, last.Length);
    }

    static int LengthOf(ParagraphNode paragraph) => paragraph.Children.Sum(child => child.Length);

    /// <summary>
    /// Both ends move by the same function, and an annotation left with no width is dropped.
    /// </summary>
    static List<Annotation> MoveAnnotations(IEnumerable<Annotation> annotations, Func<int, int> move) =>
        annotations.Select(a => a with { Start = new(move(a.Start.Offset)), End = new(move(a.End.Offset)) })
                   .Where(a => a.Start.Offset < a.End.Offset).ToList();

    void InsertText(ParagraphNode paragraph, int offset, string text)
    {
        // Inside a text node the text goes straight in; at an object a new text node is made, and
        // no operation is recorded for it.
        NodePos at = ToNodePos(paragraph, offset);
        if (paragraph.Children.First(child => child.Id == at.NodeId) is TextNode node)
        {
            node.Value = node.Value.Insert(at.Offset, text);
            operations.Add(new InsertTextOperation(node.Id, at.Offset, text.Length));
        }
        else
        {
            int index = 0;
            // Finds the first child that ends after the offset. For a lone mention, offset 0
            // inserts before it and offset 1 after it.
            for (int start = 0; index < paragraph.Children.Count && start + paragraph.Children[index].Length <= offset; index++)
                start += paragraph.Children[index].Length;
            paragraph.Children.Insert(index, new TextNode { Id = ids.NextId(), Value = text });
        }
        // An annotation around the caret grows; one at or after it moves.
        paragraph.Annotations = MoveAnnotations(paragraph.Annotations, x => x >= offset ? x + text.Length : x);
    }

    void DeleteRange(ParagraphNode paragraph, int from, int to)
    {
        if (from >= to) return;
        List<InlineNode> removed = [];
        int start = 0;
        // Iterates over a snapshot because objects are removed as it goes; start keeps adding the
        // original lengths, so s and e stay in pre-deletion offsets.
        foreach (InlineNode child in paragraph.Children.ToList())
        {
            int length = child.Length, s = Math.Max(from, start), e = Math.Min(to, start + length);
            if (s < e && child is TextNode text)
            {
                text.Value = text.Value.Remove(s - start, e - s);
                operations.Add(new DeleteTextOperation(text.Id, s - start, e - s));
            }
            else if (s < e)
            {
                paragraph.Children.Remove(child);
                removed.Add(child);
            }
            start += length;
        }
        // A paragraph emptied of objects gets an empty text node so that ToNodePos has a child to
        // land on; text nodes emptied here stay for the normalizer.
        if (paragraph.Children.Count == 0) paragraph.Children.Add(new TextNode { Id = ids.NextId() });
        NodePos deletedAt = ToNodePos(paragraph, from);
        operations.AddRange(removed.Select(node => new RemoveNodeOperation(node.Id, deletedAt)));
        // Example from 2, to 5: annotation [3,8) becomes [2,5), and [3,4) collapses to [2,2) and
        // is dropped.
        paragraph.Annotations = MoveAnnotations(paragraph.Annotations, x => x <= from ? x : x >= to ? x - (to - from) : from);
    }

    /// <summary>Keeps the start's paragraph up to the start and the end's from the end, in one paragraph.</summary>
    void DeleteSelection((int Para, int Offset) start, (int Para, int Offset) end)
    {
        // Taken before the middle paragraphs are removed, so start.Para and end.Para still index
        // it correctly.
        List<ParagraphNode> paragraphs = Paragraphs;
        ParagraphNode first = paragraphs[start.Para], last = paragraphs[end.Para];
        if (first == last)
        {
            DeleteRange(first, start.Offset, end.Offset);
            return;
        }
        DeleteRange(first, start.Offset, LengthOf(first));
        DeleteRange(last, 0, end.Offset);
        NodePos join = ToNodePos(first, start.Offset);
        foreach (ParagraphNode between in paragraphs[(start.Para + 1)..end.Para])
        {
            // Positions in a removed paragraph move to the join point, where the surviving halves
            // meet.
            operations.AddRange(between.Children.Select(node => new RemoveNodeOperation(node.Id, join)));
            document.RootNodes.Remove(between);
        }
        Join(first, last);
    }

    /// <summary>Appends the second paragraph's children and annotations to the first.</summary>
    void Join(ParagraphNode first, ParagraphNode second)
    {
        // Example: a first paragraph of length 7 turns the second's [0,3) annotation into [7,10).
        // The moved nodes keep their ids, so positions in them stay valid.
        int shift = LengthOf(first);
        first.Children.AddRange(second.Children);
        first.Annotations.AddRange(MoveAnnotations(second.Annotations, x => x + shift));
        document.RootNodes.Remove(second);
    }

    /// <summary>Moves what follows the offset to a new paragraph after it; returns the new paragraph's start.</summary>
    NodePos Split(ParagraphNode paragraph, int offset)
    {
        NodePos at = ToNodePos(paragraph, offset);
        int index = paragraph.Children.FindIndex(child => child.Id == at.NodeId);
        List<InlineNode> rest = [];
        // A text node is cut at the caret and its tail gets a new id. An object at offset 0 goes
        // to the new paragraph; one at its end, offset 1, stays.
        if (paragraph.Children[index] is TextNode text)
        {
            TextNode tail = new() { Id = ids.NextId(), Value = text.Value[at.Offset..] };
            text.Value = text.Value[..at.Offset];
            operations.Add(new SplitNodeOperation(text.Id, at.Offset, tail.Id));
            rest.Add(tail);
            index++;
        }
        else if (at.Offset > 0)
        {
            index++;
        }
        rest.AddRange(paragraph.Children.Skip(index));
        paragraph.Children.RemoveRange(index, paragraph.Children.Count - index);
        // Both halves get an empty text node if they would have no child.
        if (rest.Count == 0) rest.Add(new TextNode { Id = ids.NextId() });
        if (paragraph.Children.Count == 0) paragraph.Children.Add(new TextNode { Id = ids.NextId() });

        bool list = paragraph.Type is ParaType.Bullet or ParaType.Sequence;
        // List items carry their type and depth onward but not Order, which the normalizer sets; a
        // heading or plain paragraph is followed by a plain paragraph.
        ParagraphNode next = new()
        {
            Type = list ? paragraph.Type : ParaType.Paragraph,
            Depth = list ? paragraph.Depth : 0,
            Children = rest,
            Annotations = MoveAnnotations(paragraph.Annotations, x => Math.Max(x - offset, 0))
        };
        // Example at offset 4: annotation [2,6) becomes [2,4) here and [0,2) in the new paragraph.
        paragraph.Annotations = MoveAnnotations(paragraph.Annotations, x => Math.Min(x, offset));
        document.RootNodes.Insert(document.RootNodes.IndexOf(paragraph) + 1, next);
        return new(rest[0].Id, 0);
    }

    /// <summary>
    /// Over the selected part of each paragraph: removes the type where it wholly covers that part,
    /// else adds one annotation of the type merged with those that overlap or touch it.
    /// </summary>
    void ToggleAnnotation(string type, (int Para, int Offset) start, (int Para, int Offset) end)
    {
        for (int p = start.Para; p <= end.Para; p++)
        {
            ParagraphNode paragraph = Paragraphs[p];
            // Paragraphs between the first and last are taken whole; a paragraph with an empty
            // span is skipped.
            int from = p == start.Para ? start.Offset : 0, to = p == end.Para ? end.Offset : LengthOf(paragraph);
            if (from >= to) continue;

            List<Annotation> ofType = paragraph.Annotations.Where(a => a.Type == type).OrderBy(a => a.Start.Offset).ToList();
            // Extends coverage from `from` across sorted annotations as long as each starts within
            // what is already covered. Bold [0,4) and [4,10) with selection [2,8) reach 10, so the
            // selection is wholly bold.
            int covered = from;
            foreach (Annotation a in ofType)
                if (a.Start.Offset <= covered) covered = Math.Max(covered, a.End.Offset);

            if (covered >= to)
            {
                // Each overlapping annotation keeps only its parts outside the selection: the
                // example above leaves [0,2) and [8,10).
                paragraph.Annotations = paragraph.Annotations.SelectMany(a => a.Type != type || a.End.Offset <= from || a.Start.Offset >= to
                    ? new[] { a }
                    : new[] { a with { End = new(from) }, a with { Start = new(to) } }.Where(part => part.Start.Offset < part.End.Offset)).ToList();
            }
            else
            {
                // Annotations that overlap or merely touch are replaced by one span. Bold [0,3)
                // and selection [3,6) give [0,6).
                List<Annotation> merged = ofType.Where(a => a.Start.Offset <= to && a.End.Offset >= from).ToList();
                paragraph.Annotations.RemoveAll(merged.Contains);
                paragraph.Annotations.Add(new Annotation(type,
                    new(merged.Select(a => a.Start.Offset).Append(from).Min()),
                    new(merged.Select(a => a.End.Offset).Append(to).Max())));
            }
        }
    }

    /// <summary>Every touched paragraph takes the type, or goes back to a plain paragraph when all have it.</summary>
    static void SetParagraphType(InputType input, List<ParagraphNode> paragraphs)
    {
        (ParaType type, int depth) = input switch
        {
            InputType.Heading1 => (ParaType.Heading, 1),
            InputType.Heading2 => (ParaType.Heading, 2),
            InputType.Heading3 => (ParaType.Heading, 3),
            InputType.ListBullet => (ParaType.Bullet, 0),
            _ => (ParaType.Sequence, 0)
        };
        // For headings the level must match too, so applying Heading2 to a Heading1 changes the
        // level instead of clearing it.
        bool all = paragraphs.All(p => p.Type == type && (type != ParaType.Heading || p.Depth == depth));
        foreach (ParagraphNode paragraph in paragraphs)
        {
            if (all)
            {
                // Order is cleared as well; the normalizer renumbers only Sequence paragraphs.
                paragraph.Type = ParaType.Paragraph;
                paragraph.Depth = 0;
                paragraph.Order = null;
            }
            else if (paragraph.Type != type || type == ParaType.Heading)
            {
                // A list paragraph already of this type keeps its depth, while a heading is always
                // set, to take the new level.
                paragraph.Type = type;
                paragraph.Depth = depth;
            }
        }
    }
}
