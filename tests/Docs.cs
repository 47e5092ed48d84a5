/*
 * Tests import these helpers statically. The builders nest text into paragraphs and paragraphs
 * into a document, and the readers turn a result back into short strings, so one Assert.Equal can
 * check a whole document or a paragraph's marks.
 */
using ALBELOR.RichDoc.Model;

namespace ALBELOR.RichDoc.Tests;

/// <summary>Builds small documents for the tests and reads them back.</summary>
static class Docs
{
    public static TextNode Text(uint id, string value) => new() { Id = id, Value = value };

    public static ParagraphNode Para(params InlineNode[] children) => new() { Children = [.. children] };

    public static ParagraphNode With(this ParagraphNode p, params (string Type, int Start, int End)[] marks)
    {
        // Replaces the paragraph's whole annotation list rather than adding to it, and returns the
        // same paragraph so a call can follow Para. Each tuple gives a type with start and end
        // character offsets, for example ("bold", 6, 11).
        p.Annotations = marks.Select(m => new Annotation(m.Type, new(m.Start), new(m.End))).ToList();
        return p;
    }

    public static Document Doc(params ParagraphNode[] paragraphs) => new() { RootNodes = [.. paragraphs] };

    /// <summary>
    /// Cast throws on any root node that is not a ParagraphNode, so these helpers only suit
    /// documents made of paragraphs.
    /// </summary>
    public static List<ParagraphNode> Paras(this Document doc) => doc.RootNodes.Cast<ParagraphNode>().ToList();

    /// <summary>Each paragraph's flat text, "|" between paragraphs.</summary>
    public static string FlatText(this Document doc) => string.Join("|", doc.Paras().Select(p =>
        string.Concat(p.Children.Select(c => c is TextNode t ? t.Value : "@"))));

    /// <summary>
    /// Sorts by start offset and joins as "type:start-end", so a paragraph with bold over 0-6 and
    /// 8-11 reads "bold:0-6,bold:8-11". A paragraph with no annotations gives "".
    /// </summary>
    public static string Marks(this ParagraphNode p) =>
        string.Join(",", p.Annotations.OrderBy(a => a.Start.Offset).Select(a => $"{a.Type}:{a.Start.Offset}-{a.End.Offset}"));
}
