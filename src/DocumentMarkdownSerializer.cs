using System.Text;
using System.Text.RegularExpressions;
using ALBELOR.RichDoc.Model;

namespace ALBELOR.RichDoc;

/// <summary>
/// Markdown for a document. Blocks: "# " to "###### " headings, "- " bullets and "N. " numbered
/// items (two spaces of indent per depth), other lines paragraphs; a blank line between blocks and a
/// single line break between list items. Inline: **bold**, *italic*, &lt;u&gt;underline&lt;/u&gt;,
/// ![](url) an image, a mention as @DisplayName (read back as text), a line break as a backslash at
/// the end of the line. A character that would read as markup is escaped with a backslash.
/// </summary>
public static class DocumentMarkdownSerializer
{
    static readonly Regex BlockPrefix = new(@"^(?:(#{1,6}) |( *)- |( *)(\d{1,9})\. )");
    static readonly Regex Image = new(@"\G!\[\]\(([^)]*)\)");
    static readonly (string Type, string Open, string Close)[] Marks =
        [("bold", "**", "**"), ("italic", "*", "*"), ("underline", "<u>", "</u>")];

    public static string Serialize(Document doc)
    {
        StringBuilder md = new();
        ParagraphNode? previous = null;
        foreach (ParagraphNode paragraph in doc.RootNodes.OfType<ParagraphNode>())
        {
            if (previous != null) md.Append(IsListItem(previous) && IsListItem(paragraph) ? "\n" : "\n\n");
            string inline = SerializeInline(paragraph);
            md.Append(paragraph.Type switch
            {
                ParaType.Heading => new string('#', Math.Clamp(paragraph.Depth, 1, 6)) + " " + inline,
                ParaType.Bullet => new string(' ', 2 * paragraph.Depth) + "- " + inline,
                ParaType.Sequence => new string(' ', 2 * paragraph.Depth) + $"{paragraph.Order ?? 1}. " + inline,
                // A paragraph that would read as a heading or list item gets its first mark escaped.
                _ => BlockPrefix.IsMatch(inline) ? Regex.Replace(inline, @"^( *)", @"$1\") : inline
            });
            previous = paragraph;
        }
        return md.ToString();
    }

    static bool IsListItem(ParagraphNode paragraph) => paragraph.Type is ParaType.Bullet or ParaType.Sequence;

    /// <summary>
    /// Each mark is written where it starts or stops applying, so a mark toggles at most once at any
    /// offset; marks close in the reverse of the order they open, so they nest where they can.
    /// </summary>
    static string SerializeInline(ParagraphNode paragraph)
    {
        StringBuilder md = new();
        HashSet<string> open = [];
        int offset = 0;

        void SetMarks(int at)
        {
            foreach (bool opening in new[] { false, true })
            {
                foreach (var (type, openMark, closeMark) in opening ? Marks : Marks.Reverse())
                {
                    bool on = paragraph.Annotations.Any(a => a.Type == type && a.Start.Offset <= at && at < a.End.Offset);
                    if (on != opening || on == open.Contains(type)) continue;
                    md.Append(on ? openMark : closeMark);
                    if (on) open.Add(type); else open.Remove(type);
                }
            }
        }

        foreach (InlineNode child in paragraph.Children)
        {
            if (child is TextNode text)
            {
                for (int i = 0; i < text.Value.Length; i++, offset++)
                {
                    SetMarks(offset);
                    char c = text.Value[i];
                    bool markup = c is '\\' or '*' or '<' or '\n' || c == '!' && i + 1 < text.Value.Length && text.Value[i + 1] == '[';
                    md.Append(markup ? "\\" : "").Append(c);
                }
                continue;
            }
            SetMarks(offset++);
            md.Append(child switch
            {
                MentionNode mention => "@" + mention.DisplayName,
                ImageInlineNode image => $"![]({image.Url})",
                _ => ""
            });
        }
        SetMarks(int.MaxValue);
        return md.ToString();
    }

    /// <summary>Always gives at least one paragraph; ids start at 1 when none are given.</summary>
    public static Document Deserialize(string markdown, DocumentIdProvider? ids)
    {
        ids ??= new DocumentIdProvider(1);
        Document doc = new();
        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // A line ending in an unescaped backslash goes on in the next line.
            while (i + 1 < lines.Length && (line.Length - line.TrimEnd('\\').Length) % 2 == 1)
                line += "\n" + lines[++i];
            if (line.Length == 0) continue;

            Match block = BlockPrefix.Match(line);
            ParagraphNode paragraph = new();
            if (block.Groups[1].Success)
                (paragraph.Type, paragraph.Depth) = (ParaType.Heading, block.Groups[1].Length);
            else if (block.Groups[2].Success)
                (paragraph.Type, paragraph.Depth) = (ParaType.Bullet, block.Groups[2].Length / 2);
            else if (block.Groups[3].Success)
                (paragraph.Type, paragraph.Depth, paragraph.Order) = (ParaType.Sequence, block.Groups[3].Length / 2, int.Parse(block.Groups[4].Value));
            ParseInline(line[block.Length..], paragraph, ids);
            doc.RootNodes.Add(paragraph);
        }
        if (doc.RootNodes.Count == 0) doc.RootNodes.Add(new ParagraphNode { Children = [new TextNode { Id = ids.NextId() }] });
        return doc;
    }

    static void ParseInline(string md, ParagraphNode paragraph, DocumentIdProvider ids)
    {
        StringBuilder text = new();
        Dictionary<string, int> open = [];
        int offset = 0;

        void Toggle(string type)
        {
            if (!open.Remove(type, out int start)) open[type] = offset;
            else if (start < offset) paragraph.Annotations.Add(new Annotation(type, new(start), new(offset)));
        }

        void Flush()
        {
            if (text.Length > 0) paragraph.Children.Add(new TextNode { Id = ids.NextId(), Value = text.ToString() });
            text.Clear();
        }

        for (int i = 0; i < md.Length; i++)
        {
            if (md[i] == '\\' && i + 1 < md.Length)
            {
                text.Append(md[++i]);
                offset++;
            }
            else if (Marks.SelectMany(m => new[] { (Mark: m.Open, m.Type), (Mark: m.Close, m.Type) })
                          .FirstOrDefault(t => md.AsSpan(i).StartsWith(t.Mark)) is { Mark: not null } token)
            {
                Toggle(token.Type);
                i += token.Mark.Length - 1;
            }
            else if (Image.Match(md, i) is { Success: true } image)
            {
                Flush();
                paragraph.Children.Add(new ImageInlineNode { Id = ids.NextId(), Url = image.Groups[1].Value });
                offset++;
                i += image.Length - 1;
            }
            else
            {
                text.Append(md[i]);
                offset++;
            }
        }
        Flush();
        foreach (string type in open.Keys.ToList()) Toggle(type);
        if (paragraph.Children.Count == 0) paragraph.Children.Add(new TextNode { Id = ids.NextId() });
    }
}
