/*
 * Checks that a document written to Markdown and parsed back keeps its flat text, paragraph types,
 * depths, orders, marks and image URLs, and that writing the parsed result again gives identical
 * Markdown. A second test covers mentions and empty input.
 */
using ALBELOR.RichDoc.Model;
using Xunit;
using static ALBELOR.RichDoc.Tests.Docs;

namespace ALBELOR.RichDoc.Tests;

public class MarkdownTests
{
    [Fact]
    public void RoundTripKeepsTextMarksTypesDepthsAndOrders()
    {
        ParagraphNode heading = Para(Text(1, "Title *1*")), bullet = Para(Text(2, "Nested")), first = Para(Text(3, "Step")), second = Para(Text(4, "Next"));
        (heading.Type, heading.Depth) = (ParaType.Heading, 2);
        (bullet.Type, bullet.Depth) = (ParaType.Bullet, 1);
        (first.Type, first.Order, second.Type, second.Order) = (ParaType.Sequence, 3, ParaType.Sequence, 4);
        // Overlapping bold and italic ranges, a newline and the characters <, \ and ![ must all
        // survive the round trip, so the Markdown has to escape them.
        Document doc = Doc(heading,
            Para(Text(5, "bold and italic\nline <u> \\ ![x]"), new ImageInlineNode { Id = 6, Url = "a.png" })
                .With(("bold", 0, 8), ("italic", 5, 15), ("underline", 16, 20)),
            Para(Text(7, "- not a list")), bullet, first, second);

        string md = DocumentMarkdownSerializer.Serialize(doc);
        Document back = DocumentMarkdownSerializer.Deserialize(md, null);

        Assert.Equal(doc.FlatText(), back.FlatText());
        Assert.Equal(doc.Paras().Select(p => (p.Type, p.Depth, p.Order, p.Marks())), back.Paras().Select(p => (p.Type, p.Depth, p.Order, p.Marks())));
        Assert.Equal("a.png", back.Paras()[1].Children.OfType<ImageInlineNode>().Single().Url);
        Assert.Equal(md, DocumentMarkdownSerializer.Serialize(back));
        // A depth-1 bullet is indented two spaces, and the numbered items keep their orders 3 and
        // 4.
        Assert.Contains("\n\n  - Nested\n3. Step\n4. Next", md);
    }

    [Fact]
    public void MentionIsWrittenAsTextAndEmptyMarkdownGivesOneParagraph()
    {
        Document doc = Doc(Para(Text(1, "Hi "), new MentionNode { Id = 2, DisplayName = "Bob" }));

        Assert.Equal("Hi @Bob", DocumentMarkdownSerializer.Serialize(doc));
        // Empty Markdown still parses to one paragraph holding a single text node.
        Assert.IsType<TextNode>(DocumentMarkdownSerializer.Deserialize("", null).Paras().Single().Children.Single());
    }
}
