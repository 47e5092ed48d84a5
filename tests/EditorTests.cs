/*
 * These tests drive Editor the way the page does, with JSON batches of input and selection
 * actions. Each reported position is a path of rendered child indices ending in a character
 * offset, for example [0,0,5], which the editor resolves against its rendered tree into a NodePos
 * of node id and offset. The last tests go through UIHost to click the grip and the toolbar, and
 * to trigger a focus-out, checking the document or markdown written back through the given setter.
 */
using System.Reflection;
using ALBELOR.RichDoc.Model;
using ALBELOR.UI.React;
using Xunit;
using static ALBELOR.RichDoc.Tests.Docs;

namespace ALBELOR.RichDoc.Tests;

public class EditorTests
{
    /// <summary>
    /// Starts with a cursor at node id 0, offset 0, so every edit relies on the selection carried
    /// in the batch.
    /// </summary>
    static Editor EditorOn(Document doc) =>
        Editor.CreateForTest(new EditorState(DocumentState.FromDocument(doc), Selection.Cursor(new(0, 0))));

    /// <summary>
    /// Focus defaults to the anchor. A targetSelection is added only when target is given, with
    /// both of its ends at that path. Data goes between quotes without escaping, so tests pass only
    /// plain characters.
    /// </summary>
    static string Input(string inputType, string? data, int[] anchor, int[]? focus = null, int[]? target = null) =>
        $$"""{"type":"input","inputType":"{{inputType}}","data":{{(data == null ? "null" : $"\"{data}\"")}},"selection":{"anchorPath":[{{string.Join(",", anchor)}}],"focusPath":[{{string.Join(",", focus ?? anchor)}}]}{{(target == null ? "" : $",\"targetSelection\":{{\"anchorPath\":[{string.Join(",", target)}],\"focusPath\":[{string.Join(",", target)}]}}")}}}""";

    static string Batch(params string[] actions) => $$"""{"actions":[{{string.Join(",", actions)}}]}""";

    /// <summary>
    /// A pre-order walk of the tree, each node before its children, so First finds the topmost
    /// match.
    /// </summary>
    static IEnumerable<VNode> All(VNode node) => new[] { node }.Concat((node.Children ?? []).SelectMany(All));

    [Fact]
    public void TypedBatchGoesInAtTheCaretOneAfterAnother()
    {
        Editor ed = EditorOn(Doc(Para(Text(1, "Hello")), Para(Text(2, "World"))));
        ed.HandleEdit(Batch(Input("insertText", "a", [0, 0, 5]), Input("insertText", "b", [0, 0, 5])));

        Assert.Equal("Helloab|World", ed.EditState.DocumentState.Document.FlatText());
        // Both actions report the caret at offset 5, yet "b" lands after "a". The cursor ends at
        // node 1, offset 7, which is after both letters in "Helloab".
        Assert.Equal(Selection.Cursor(new(1, 7)), ed.NextSelection);
    }

    [Fact]
    public void EnterSplitsAndBackspaceAtParagraphStartJoins()
    {
        Editor ed = EditorOn(Doc(Para(Text(1, "Hello")), Para(Text(2, "World"))));
        ed.HandleEdit(Batch(Input("insertParagraph", null, [0, 0, 2])));
        Assert.Equal("He|llo|World", ed.EditState.DocumentState.Document.FlatText());

        // Renders after the split, so the path [2,0,0] can resolve to the new third paragraph
        // "World".
        ed.RenderForTest();
        ed.HandleEdit(Batch(Input("deleteContentBackward", null, [2, 0, 0])));
        Assert.Equal("He|lloWorld", ed.EditState.DocumentState.Document.FlatText());
    }

    [Fact]
    public void SelectionActionMovesTheSelectionAndUnknownInputIsSkipped()
    {
        Document doc = Doc(Para(Text(1, "Hello")), Para(Text(2, "World")));
        Editor ed = EditorOn(doc);
        ed.HandleEdit("""{"actions":[{"type":"selection","selection":{"anchorPath":[0,0,1],"focusPath":[1,0,3]}}]}""");
        Assert.Equal(new Selection(new(1, 1), new(2, 3)), ed.EditState.Selection);

        ed.HandleEdit(Batch(Input("formatBold", null, [0, 0, 1])));
        // formatBold is not a recognised input type, so the action is skipped and the very same
        // Document instance stays in the state.
        Assert.Same(doc, ed.EditState.DocumentState.Document);

        // A reported selection that maps to no rendered node leaves the engine's selection in use.
        ed.HandleEdit(Batch(Input("insertText", "X", [9, 0, 0])));
        // The range from node 1, offset 1 to node 2, offset 3 is still selected from the first
        // step. "ello|Wor" is replaced by X, leaving "H"+"X"+"ld".
        Assert.Equal("HXld", ed.EditState.DocumentState.Document.FlatText());
    }

    [Fact]
    public void DebugScriptPathReplacesTheEmbeddedScript()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "// debug script");
        // The reflection read below expects the script field to hold the file's text once this
        // path is set. JSFunc is a record, so the assert compares it by value.
        Editor.DebugJSPath = file;

        object? code = typeof(Editor).GetField("JSCode", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        Assert.Equal(new JSFunc("// debug script"), code);
    }

    [Fact]
    public void TargetSelectionIsCarriedThroughOperationsAndMerges()
    {
        Editor ed = EditorOn(Doc(Para(Text(1, "Hello")), Para(Text(2, "World"))));
        // Replaces "lo" in the first paragraph through "Wo" in the second with X. The target, at
        // offset 4 of "World" before "d", must follow the merge into node 1: "HelXrld" puts "d" at
        // offset 6.
        ed.HandleEdit(Batch(Input("insertText", "X", [0, 0, 3], [1, 0, 2], target: [1, 0, 4])));

        Assert.Equal("HelXrld", ed.EditState.DocumentState.Document.FlatText());
        Assert.Equal(new NodePos(1, 6), ed.NextSelection!.Value.Anchor); // before the "d"
    }

    [Fact]
    public void ToolbarFromGripMakesBoldThenHeadingThroughTheHost()
    {
        Document doc = Doc(Para(Text(1, "Hello world")));
        // Each render reads the local doc, and every change the editor reports replaces it, so the
        // asserts read doc directly.
        UIHost host = new(() => Editor.Use("doc", () => doc, changed => doc = changed));
        void ClickToolbarButton(int button)
        {
            // Clicking the grip shows the toolbar, and the next render finds it. Style names are
            // joined with spaces, so the toolbar is matched by a Contains on its class name.
            All(host.Render()).First(n => n.Style == EditorStyles.Handle).OnClick!();
            All(host.Render()).First(n => n.Style?.ToString().Contains(EditorStyles.Tools.ToString()) == true).Children![button].OnClick!();
        }

        // Selects all of "Hello", from offset 0 to offset 5 of the first rendered text, so button
        // 3 bolds 0-5.
        All(host.Render()).First(n => n.OnData != null)
            .OnData!("""{"actions":[{"type":"selection","selection":{"anchorPath":[0,0,0],"focusPath":[0,0,5]}}]}""");
        ClickToolbarButton(3);
        Assert.Equal("bold:0-5", doc.Paras()[0].Marks());

        ClickToolbarButton(0);
        Assert.Equal((ParaType.Heading, 1), (doc.Paras()[0].Type, doc.Paras()[0].Depth));
        host.Render();
        // A level-1 heading is written as an h1 element.
        Assert.Contains("<h1", host.Html);
    }

    [Fact]
    public void TextEditorWritesMarkdownBackOnFocusOut()
    {
        string? written = null;
        UIHost host = new(() => Editor.Text("md", () => "Hello *there*", md => written = md));
        // Path [0,1,5] is offset 5 of the second rendered child, the end of "there", so "!" lands
        // inside the emphasis.
        All(host.Render()).First(n => n.OnData != null).OnData!(Batch(Input("insertText", "!", [0, 1, 5])));

        // The root's focus-out handler writes the markdown through the setter and returns false,
        // which tells the host no new render is needed.
        Assert.False(host.Render().OnFocusOut!());
        Assert.Equal("Hello *there!*", written);
    }

    [Fact]
    public void PathHelpersHandleEdgeCases()
    {
        // Per these asserts, the last element (the offset) is not compared. So [1,0,3] equals
        // [1,0,9] and [3] equals [1], while an empty path gives null.
        Assert.Equal(-1, Editor.ComparePaths([0, 1, 5], [0, 2, 0]));
        Assert.Equal(0, Editor.ComparePaths([1, 0, 3], [1, 0, 9]));
        Assert.Equal(0, Editor.ComparePaths([3], [1]));
        Assert.Null(Editor.ComparePaths([], [1]));

        Editor ed = EditorOn(Doc(Para(Text(1, "Hello"))));
        // Paragraph index 5 does not exist in a one-paragraph render, so no node is found.
        Assert.Null(Editor.NodeFromPath(ed.RenderedRootNode, [5, 0, 1]).node);

        // With both positions in node 1 and the end (offset 10) after the start (offset 5),
        // direction 0 gives 2 and -1 gives 5. Direction 1, an end before the start, or two
        // different nodes each give null.
        Assert.Equal(2, Editor.GetOffsetDelta(0, new NodePos(1, 5), new NodePos(1, 10), 3));
        Assert.Equal(5, Editor.GetOffsetDelta(-1, new NodePos(1, 5), new NodePos(1, 10), 3));
        Assert.Null(Editor.GetOffsetDelta(0, new NodePos(1, 5), new NodePos(1, 4), 3));
        Assert.Null(Editor.GetOffsetDelta(1, new NodePos(1, 5), new NodePos(1, 10), 3));
        Assert.Null(Editor.GetOffsetDelta(0, new NodePos(1, 5), new NodePos(2, 10), 3));
    }
}
