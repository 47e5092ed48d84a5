/*
 * Tests the views built on a document: render chunks, block HTML, custom inline renderers, HTML
 * and plain-text export of a document or selection, the CF_HTML header, clipboard writes and the
 * toolbar. Mentioning is the shared three-paragraph fixture, and Html renders any VNode through a
 * UIHost to get its markup.
 */
using System.Text;
using System.Text.RegularExpressions;
using ALBELOR.RichDoc.Model;
using ALBELOR.UI.React;
using Dapplo.Windows.Clipboard;
using Xunit;
using static ALBELOR.RichDoc.Tests.Docs;

namespace ALBELOR.RichDoc.Tests;

/// <summary>The document's views: renderer, HTML/clipboard export and toolbar.</summary>
public class ViewTests
{
    /// <summary>
    /// The expected exports show the mention taking one position, so bold 5..10 covers exactly
    /// "there" after "Hi ", the mention and a space.
    /// </summary>
    static Document Mentioning() => Doc(
        Para(Text(1, "Hi "), new MentionNode { Id = 2, DisplayName = "Bob" }, Text(3, " there")).With(("bold", 5, 10)),
        Para(Text(4, "Middle")),
        Para(Text(5, "Last one")));

    static string Html(VNode node)
    {
        UIHost host = new(() => node);
        host.Render();
        return host.Html;
    }

    [Fact]
    public void ChunksSplitAtAnnotationLineBreakAndObjectEdges()
    {
        // Bold 1..4 over "ab\ncd" ends before "d", so chunks split at each mark edge, at the
        // newline and around the image; the line-break chunk has no annotations even inside the
        // range.
        ParagraphNode p = Para(Text(1, "ab\ncd"), new ImageInlineNode { Id = 2, Url = "x.png" }, Text(3, "ef")).With(("bold", 1, 4));
        List<RenderChunk> chunks = DocumentRenderer.SplitParagraphIntoChunks(p);

        Assert.Equal(["Text:a", "Text:b", "LineBreak:", "Text:c", "Text:d", "InlineObject:", "Text:ef"], chunks.Select(c => $"{c.Type}:{c.Text}"));
        Assert.Equal([0, 1, 0, 1, 0, 0, 0], chunks.Select(c => c.Annotations!.Count));
        // SourcePos is the node id and offset where a chunk starts: "c" is offset 3 of node 1,
        // while the image and "ef" start their own nodes.
        Assert.Equal([new NodePos(1, 3), new NodePos(2, 0), new NodePos(3, 0)], chunks.Skip(3).Where(c => c.Text != "d").Select(c => c.SourcePos));
    }

    [Fact]
    public void BlocksRenderAsHeadingBulletAndNumberedItem()
    {
        ParagraphNode heading = Para(Text(1, "Title")), bullet = Para(Text(2, "Point")), numbered = Para(Text(3, "Step"));
        (heading.Type, heading.Depth) = (ParaType.Heading, 2);
        (bullet.Type, bullet.Depth) = (ParaType.Bullet, 1);
        (numbered.Type, numbered.Order) = (ParaType.Sequence, 3);
        string html = Html(DocumentRenderer.Render(Doc(heading, bullet, numbered), null!));

        Assert.Matches("<h2[^>]*EditorStyles_Heading2[^>]*><span[^>]*>Title</span></h2>", html);
        Assert.Matches("class=\"EditorStyles_BulletItem Styles_PL8\"><span[^>]*>Point", html);
        Assert.Matches("class=\"EditorStyles_NumberedItem Styles_PL8\" data-order=\"3\"><span[^>]*>Step", html);
    }

    [Fact]
    public void CustomInlineRendererGoesFirstAndBuiltInDrawsTheRest()
    {
        ParagraphNode p = Para(new ImageInlineNode { Id = 1, Url = "a.png" }, new MentionNode { Id = 2, DisplayName = "Bob" }, new ImageInlineNode { Id = 3, Url = "b.png" });
        // The callback returns a VNode to replace the built-in drawing or null to fall back, so
        // only a.png is custom and the mention and b.png get built-in non-editable markup.
        List<VNode> blocks = DocumentRenderer.RenderBlocks([p], (node, annotations, style) =>
            node is ImageInlineNode { Url: "a.png" } ? DOM.FlowText("custom") : null);
        string html = Html(DOM.Div(null, blocks));

        Assert.Matches("<span[^>]*>custom</span><span[^>]*contenteditable='false'>@Bob</span><img[^>]*src=\"b.png\" alt=\"\" contenteditable='false'>", html);
    }

    [Fact]
    public void ExportsDocumentWithMarksAfterMention()
    {
        var (html, plain) = DocumentHtmlExporter.ExportDocument(Mentioning());

        Assert.Equal("<p>Hi @Bob <strong>there</strong></p><p>Middle</p><p>Last one</p>", html);
        Assert.Equal("Hi @Bob there\nMiddle\nLast one", plain.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ExportsSelectionEitherWayAndAcrossParagraphs()
    {
        Document doc = Mentioning();
        // Each end is a node id and an offset in that node: offset 1 of node 1 to offset 2 of node
        // 3 selects "i", the mention and " t".
        Selection forwards = new(new(1, 1), new(3, 2)), backwards = new(new(3, 2), new(1, 1));

        Assert.Equal("<p>i @Bob <strong>t</strong></p>", DocumentHtmlExporter.ExportSelection(doc, forwards).HtmlFragment);
        Assert.Equal(DocumentHtmlExporter.ExportSelection(doc, forwards), DocumentHtmlExporter.ExportSelection(doc, backwards));

        // Backwards from offset 4 of "Last one" to offset 4 of " there" spans all three
        // paragraphs: "re", "Middle" and "Last".
        var (html, plain) = DocumentHtmlExporter.ExportSelection(doc, new(new(5, 4), new(3, 4)));
        Assert.Equal("<p><strong>re</strong></p><p>Middle</p><p>Last</p>", html);
        Assert.Equal("re\nMiddle\nLast", plain.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CfHtmlOffsetsCountUtf8Bytes()
    {
        // ü, ß and ✓ take several UTF-8 bytes each, so offsets counted in characters would point
        // to the wrong positions.
        string cf = DocumentHtmlExporter.BuildCfHtml("<p>Grüße ✓</p>", "Grüße ✓");
        byte[] bytes = Encoding.UTF8.GetBytes(cf);
        // Each offset follows its name as a ten-digit decimal number.
        int Offset(string name) => int.Parse(Regex.Match(cf, name + @":(\d{10})").Groups[1].Value);

        Assert.StartsWith("<html>", Encoding.UTF8.GetString(bytes[Offset("StartHTML")..]));
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.Equal("<p>Grüße ✓</p>", Encoding.UTF8.GetString(bytes[Offset("StartFragment")..Offset("EndFragment")]));
    }

    [Fact]
    public void CopyDocumentWritesHtmlAndTextFormats()
    {
        // Each clipboard format is read back from a file named after it under
        // ClipboardNative.Folder.
        DocumentHtmlExporter.CopyDocumentToClipboard(Mentioning());

        Assert.Contains("<!--StartFragment--><p>Hi @Bob", File.ReadAllText(Path.Combine(ClipboardNative.Folder, "HTML Format")));
        Assert.StartsWith("Hi @Bob there", File.ReadAllText(Path.Combine(ClipboardNative.Folder, "CF_UNICODETEXT")));
    }

    [Fact]
    public void StandardToolbarCallsBackWithEachAction()
    {
        List<string> actions = [];
        foreach (VNode button in ToolbarRenderer.StandardToolbar(actions.Add).Children!) button.OnClick!();

        Assert.Equal(["bold", "italic", "underline", "heading1", "heading2", "bullet", "numbered", "undo", "redo"], actions);
    }
}
