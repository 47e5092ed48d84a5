/*
 * These tests drive DocumentEngine.ExecuteTransaction directly, one input per run, from a state
 * built with DocumentState.FromDocument. They then read the resulting document, its selection, its
 * forward operations and its normalization mapping. Positions are NodePos values of node id and
 * character offset. The tests also check that the given document is left unchanged, and that a run
 * which changes nothing returns the same Document instance.
 */
using ALBELOR.RichDoc.Model;
using Xunit;
using static ALBELOR.RichDoc.Tests.Docs;

namespace ALBELOR.RichDoc.Tests;

public class EngineTests
{
    /// <summary>
    /// The id provider starts one above the highest id present, so a split's new text node gets id
    /// 2 here. The state's selection is only a cursor at the anchor, while the transaction carries
    /// the whole anchor-to-focus range.
    /// </summary>
    static TransactionResult Run(Document doc, InputType type, NodePos anchor, NodePos? focus = null, string? data = null) =>
        new DocumentEngine(new DocumentIdProvider(DocumentIdAnalyzer.FindHighestId(doc) + 1))
            .ExecuteTransaction(new EditorState(DocumentState.FromDocument(doc), Selection.Cursor(anchor)),
                                new(type, new Selection(anchor, focus ?? anchor), data));

    /// <summary>
    /// Bold covers "world", offsets 6 to 11 of "Hello world".
    /// </summary>
    static Document Bolded() => Doc(Para(Text(1, "Hello world")).With(("bold", 6, 11)));

    [Fact]
    public void InsertTextGrowsAnnotationAroundCaretAndMovesLaterOnes()
    {
        Document doc = Bolded();
        // Inserting at the bold's start pushes the whole mark right to 7-12. Inserting at its end
        // grows it to 6-12.
        TransactionResult atStart = Run(doc, InputType.InsertText, new(1, 6), data: "X");
        TransactionResult atEnd = Run(doc, InputType.InsertText, new(1, 11), data: "!");

        Assert.Equal("Hello Xworld", atStart.NewState.DocumentState.Document.FlatText());
        Assert.Equal("bold:7-12", atStart.NewState.DocumentState.Document.Paras()[0].Marks());
        Assert.Equal("bold:6-12", atEnd.NewState.DocumentState.Document.Paras()[0].Marks());
        Assert.Equal(new NodePos(1, 7), atStart.NewState.Selection.Focus);
        Assert.Equal("Hello world", doc.FlatText()); // the given document is never changed
    }

    [Fact]
    public void InsertTextReplacesABackwardRangeAndLineBreakInsertsNewline()
    {
        Document doc = Bolded();
        // The anchor is after the focus. Replacing exactly the bold text "world" leaves no mark,
        // so Marks gives "".
        Document replaced = Run(doc, InputType.InsertText, new(1, 11), new(1, 6), "there").NewState.DocumentState.Document;
        Document broken = Run(doc, InputType.InsertLineBreak, new(1, 5)).NewState.DocumentState.Document;

        Assert.Equal("Hello there", replaced.FlatText());
        Assert.Equal("", replaced.Paras()[0].Marks());
        // A line break stays within the paragraph as a "\n" in its text.
        Assert.Equal("Hello\n world", broken.FlatText());
    }

    [Fact]
    public void InsertParagraphSplitsTextAndAnnotationsAndContinuesNumberedList()
    {
        // Bold 3-8 split at offset 5 becomes 3-5 in the first paragraph and 0-3 (8 minus 5) in the
        // second. The first text keeps id 1 and the new one gets id 2.
        ParagraphNode item = Para(Text(1, "Hello world")).With(("bold", 3, 8));
        item.Type = ParaType.Sequence;
        TransactionResult result = Run(Doc(item), InputType.InsertParagraph, new(1, 5));
        List<ParagraphNode> paras = result.NewState.DocumentState.Document.Paras();

        Assert.Equal("Hello| world", result.NewState.DocumentState.Document.FlatText());
        Assert.Equal([1u, 2u], paras.Select(p => p.Children[0].Id));
        Assert.Equal(["bold:3-5", "bold:0-3"], paras.Select(p => p.Marks()));
        Assert.Equal([ParaType.Sequence, ParaType.Sequence], paras.Select(p => p.Type));
        Assert.Equal([1, 2], paras.Select(p => p.Order));
        Assert.Equal(Selection.Cursor(new(2, 0)), result.NewState.Selection);
        // A caret at offset 6 of the old text maps through the split to offset 1 (6 minus 5) of
        // node 2.
        Assert.Equal(new NodePos(2, 1), SelectionTransformer.TransformSelection(Selection.Cursor(new(1, 6)), result.ForwardOperations[0]).Focus);
    }

    [Fact]
    public void InsertParagraphAfterHeadingStartsPlainParagraph()
    {
        ParagraphNode heading = Para(Text(1, "Title"));
        (heading.Type, heading.Depth) = (ParaType.Heading, 1);
        // Splitting at the end of a level-1 heading gives a plain paragraph of depth 0, not a
        // second heading.
        ParagraphNode next = Run(Doc(heading), InputType.InsertParagraph, new(1, 5)).NewState.DocumentState.Document.Paras()[1];

        Assert.Equal((ParaType.Paragraph, 0), (next.Type, next.Depth));
    }

    [Fact]
    public void BackspaceJoinsParagraphsAndMergesTextWithMapping()
    {
        // Joining moves the italic by the length of "Hello", from 0-5 to 5-10. The mapping records
        // that node 2 now starts at node 1, offset 5.
        Document doc = Doc(Para(Text(1, "Hello")), Para(Text(2, "World")).With(("italic", 0, 5)));
        TransactionResult result = Run(doc, InputType.DeleteContentBackward, new(2, 0));
        Document joined = result.NewState.DocumentState.Document;

        Assert.Equal("HelloWorld", joined.FlatText());
        Assert.Equal("italic:5-10", joined.Paras()[0].Marks());
        Assert.Equal((1u, 5), result.NormalizationMapping[2]);
        Assert.Equal(Selection.Cursor(new(1, 5)), result.NewState.Selection);
        // Backspace at the very start of the document has nothing to join, so the same instance
        // comes back.
        Assert.Same(doc, Run(doc, InputType.DeleteContentBackward, new(1, 0)).NewState.DocumentState.Document);
    }

    [Fact]
    public void DeleteForwardRemovesNextCharacterOrJoinsNextParagraph()
    {
        Document doc = Doc(Para(Text(1, "Hello")), Para(Text(2, "World")));

        // Deleting at (1,1) removes "e". At the end of the first paragraph it joins "World". At
        // the end of the last one nothing changes.
        Assert.Equal("Hllo|World", Run(doc, InputType.DeleteContentForward, new(1, 1)).NewState.DocumentState.Document.FlatText());
        Assert.Equal("HelloWorld", Run(doc, InputType.DeleteContentForward, new(1, 5)).NewState.DocumentState.Document.FlatText());
        Assert.Same(doc, Run(doc, InputType.DeleteContentForward, new(2, 5)).NewState.DocumentState.Document);
    }

    [Fact]
    public void BackspaceRemovesMentionAndSendsItsPositionsToTheDeletion()
    {
        // The mention sits between the texts with id 2. FlatText would show it as "@", so its
        // absence below shows it was removed.
        Document doc = Doc(Para(Text(1, "Hi "), new MentionNode { Id = 2, DisplayName = "Bob" }, Text(3, " there")));
        TransactionResult result = Run(doc, InputType.DeleteContentBackward, new(3, 0));

        Assert.Equal("Hi  there", result.NewState.DocumentState.Document.FlatText());
        // A position inside the removed mention, offset 1 of node 2, maps to where the deletion
        // happened: node 1, offset 3.
        Assert.Equal(new NodePos(1, 3), result.ForwardOperations.Single().Transform(new(2, 1)));
        Assert.Equal(Selection.Cursor(new(1, 3)), result.NewState.Selection);
    }

    [Fact]
    public void RangeOverThreeParagraphsKeepsFirstStartAndLastEnd()
    {
        Document doc = Doc(Para(Text(1, "First")), Para(Text(2, "Second")),
                           Para(Text(3, "Third line")).With(("bold", 0, 5), ("italic", 6, 10)));
        // Keeps "Fi" from the first paragraph and "line" from the third. Bold 0-5 over "Third" is
        // deleted, and italic 6-10 shifts by 6 minus 2 to 2-6. The assert expects exactly one
        // RemoveNodeOperation, sending removed positions to (1,2).
        TransactionResult result = Run(doc, InputType.DeleteContentBackward, new(1, 2), new(3, 6));
        Document merged = result.NewState.DocumentState.Document;

        Assert.Equal("Filine", merged.FlatText());
        Assert.Equal("italic:2-6", merged.Paras()[0].Marks());
        Assert.Equal(new NodePos(1, 2), result.ForwardOperations.OfType<RemoveNodeOperation>().Single().To);
    }

    [Fact]
    public void PositionOfUnknownNodeMeansStartOfFirstParagraph()
    {
        Document doc = Doc(Para(Text(5, "abc")));

        // No node has id 0, so the insert goes to the start of the first paragraph.
        Assert.Equal("Xabc", Run(doc, InputType.InsertText, new(0, 0), data: "X").NewState.DocumentState.Document.FlatText());
    }

    [Fact]
    public void BoldTogglesOnMergesTouchingAndCutsWhenRemoved()
    {
        // New bold 5-11 touches the existing 0-5 and merges into a single 0-11. Bolding 6-8 inside
        // it then removes that span, cutting it into 0-6 and 8-11.
        Document on = Run(Doc(Para(Text(1, "Hello brave world")).With(("bold", 0, 5))), InputType.Bold, new(1, 5), new(1, 11)).NewState.DocumentState.Document;
        Document off = Run(on, InputType.Bold, new(1, 6), new(1, 8)).NewState.DocumentState.Document;

        Assert.Equal("bold:0-11", on.Paras()[0].Marks());
        Assert.Equal("bold:0-6,bold:8-11", off.Paras()[0].Marks());
    }

    [Fact]
    public void ItalicOverTwoParagraphsFormatsTheSelectedPartOfEach()
    {
        Document doc = Doc(Para(Text(1, "Hello")), Para(Text(2, "World")));
        // Italic covers offsets 3-5 of "Hello" and 0-2 of "World".
        List<ParagraphNode> paras = Run(doc, InputType.Italic, new(1, 3), new(2, 2)).NewState.DocumentState.Document.Paras();

        Assert.Equal(["italic:3-5", "italic:0-2"], paras.Select(p => p.Marks()));
    }

    [Fact]
    public void HeadingAndListTypesToggleBackToParagraph()
    {
        Document doc = Doc(Para(Text(1, "One")), Para(Text(2, "Two")));
        Document heading = Run(doc, InputType.Heading2, new(1, 1), new(2, 1)).NewState.DocumentState.Document;
        // The second run's cursor lies only in the first paragraph, so only that one goes back to
        // Paragraph.
        Document back = Run(heading, InputType.Heading2, new(1, 1)).NewState.DocumentState.Document;
        Document list = Run(doc, InputType.ListNumbered, new(1, 1), new(2, 1)).NewState.DocumentState.Document;

        Assert.All(heading.Paras(), p => Assert.Equal((ParaType.Heading, 2), (p.Type, p.Depth)));
        Assert.Equal([ParaType.Paragraph, ParaType.Heading], back.Paras().Select(p => p.Type));
        Assert.Equal([1, 2], list.Paras().Select(p => p.Order));
    }

    [Fact]
    public void NumberingFollowsBackspaceJoin()
    {
        ParagraphNode[] items = [Para(Text(1, "a")), Para(Text(2, "b")), Para(Text(3, "c"))];
        foreach (ParagraphNode item in items) item.Type = ParaType.Sequence;
        // Backspace at the start of "b" joins it into "a", and the two remaining items are
        // numbered 1 and 2 again.
        Document joined = Run(Doc(items), InputType.DeleteContentBackward, new(2, 0)).NewState.DocumentState.Document;

        Assert.Equal([1, 2], joined.Paras().Select(p => p.Order));
    }
}
