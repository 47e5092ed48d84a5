/*
 * Turns a Document's root paragraphs into an HTML fragment and a matching plain-text string,
 * either for the whole document or for a selection range, and can put both on the Windows
 * clipboard. For a selection, FindParagraphOffset maps the anchor and focus positions to a
 * paragraph index and a flat character offset, and each paragraph in range is rendered with a clip
 * range. RenderParagraphHtml splits each paragraph into chunks and trims the text chunks and their
 * annotations to that range. RenderAnnotatedText then turns annotation ranges into tags using a
 * stack. SetClipboard wraps the HTML in a CF_HTML header from BuildCfHtml and writes it alongside
 * the plain text.
 */
using System.Text;

using ALBELOR.RichDoc.Model;

using Dapplo.Windows.Clipboard;

namespace ALBELOR.RichDoc;

/// <summary>
/// 将文档或选区中的格式化内容直接转换为 HTML，写入系统剪贴板。
///
/// 流程：
/// 1. 从 Document 模型构建 HTML 片段（inline marks + 段落结构）
/// 2. 生成符合 CF_HTML 规范的剪贴板数据
/// 3. 同时写入 HTML Format 和 CF_UNICODETEXT 两种格式
///
/// 接收方（Word/记事本）会自动从剪贴板的多格式中选择最合适的格式。
/// </summary>
public static class DocumentHtmlExporter
{
    /// <summary>将整个文档的格式化 HTML + 纯文本写入剪贴板</summary>
    public static void CopyDocumentToClipboard(Document doc)
    {
        var (htmlFragment, plainText) = ExportDocument(doc);
        SetClipboard(htmlFragment, plainText);
    }

    /// <summary>将当前选区的格式化 HTML + 纯文本写入剪贴板（选区为空时等同于复制全部）</summary>
    public static void CopySelectionToClipboard(Document doc, Selection selection)
    {
        var (htmlFragment, plainText) = ExportSelection(doc, selection);
        SetClipboard(htmlFragment, plainText);
    }

    /// <summary>导出整个文档为 HTML 片段 + 纯文本（不含 CF_HTML 头部）</summary>
    public static (string HtmlFragment, string PlainText) ExportDocument(Document doc)
    {
        var sb = new StringBuilder();
        var plain = new StringBuilder();
        // Only ParagraphNode roots are exported; other root node types are skipped silently.
        foreach (var block in doc.RootNodes)
        {
            if (block is ParagraphNode para)
                RenderParagraphHtml(para, sb, -1, -1, plain);
        }
        // Each paragraph ends its plain text with a newline, so TrimEnd drops the last one, along
        // with any other trailing whitespace.
        return (sb.ToString(), plain.ToString().TrimEnd());
    }

    /// <summary>导出文档中选区对应的 HTML 片段 + 纯文本</summary>
    public static (string HtmlFragment, string PlainText) ExportSelection(Document doc, Selection selection)
    {
        if (selection.IsCollapsed)
            return ExportDocument(doc);

        var paragraphs = doc.RootNodes.OfType<ParagraphNode>().ToList();
        if (paragraphs.Count == 0)
            return ("", "");

        // If either end cannot be found in any paragraph's children, the whole document is
        // exported instead of failing.
        var (focusParaIdx, focusOffset) = FindParagraphOffset(paragraphs, selection.Focus);
        var (anchorParaIdx, anchorOffset) = FindParagraphOffset(paragraphs, selection.Anchor);
        if (focusParaIdx < 0 || anchorParaIdx < 0)
            return ExportDocument(doc);

        int startPara, endPara, startOffset, endOffset;
        // The earlier position becomes the start. For example, anchor (2,5) and focus (0,3) give
        // start (0,3) and end (2,5).
        if (anchorParaIdx < focusParaIdx || (anchorParaIdx == focusParaIdx && anchorOffset <= focusOffset))
        {
            startPara = anchorParaIdx; startOffset = anchorOffset;
            endPara = focusParaIdx; endOffset = focusOffset;
        }
        else
        {
            startPara = focusParaIdx; startOffset = focusOffset;
            endPara = anchorParaIdx; endOffset = anchorOffset;
        }

        var sb = new StringBuilder();
        var plain = new StringBuilder();
        // Only the first and last paragraphs are clipped; paragraphs between them are exported
        // whole. When both ends are in one paragraph, both clip bounds apply to it.
        for (int p = startPara; p <= endPara; p++)
        {
            var para = paragraphs[p];
            if (startPara == endPara)
                RenderParagraphHtml(para, sb, startOffset, endOffset, plain);
            else if (p == startPara)
                RenderParagraphHtml(para, sb, startOffset, -1, plain);
            else if (p == endPara)
                RenderParagraphHtml(para, sb, -1, endOffset, plain);
            else
                RenderParagraphHtml(para, sb, -1, -1, plain);
        }
        return (sb.ToString(), plain.ToString().TrimEnd());
    }

    /// <summary>导出段落为 HTML + 纯文本，clipStart/clipEnd 为 BlockCharPos 裁剪范围（-1 = 不裁剪）</summary>
    private static void RenderParagraphHtml(ParagraphNode paragraph, StringBuilder sb, int clipStart, int clipEnd,
        StringBuilder plain)
    {
        bool needsClip = clipStart >= 0 || clipEnd >= 0;
        var chunks = DocumentRenderer.SplitParagraphIntoChunks(paragraph);
        string? tag = GetBlockTag(paragraph);
        if (tag != null) sb.Append($"<{tag}>");

        int currentOffset = 0;
        foreach (var chunk in chunks)
        {
            // A text chunk advances the offset by its length; a line break or an inline object by 1,
            // as in the flat text.
            int chunkLen = chunk.Type == ChunkType.Text ? chunk.Text.Length : 1;
            int chunkStart = currentOffset;
            int chunkEnd = currentOffset + chunkLen;

            // Chunks wholly after the range end the loop, and chunks wholly before the range start
            // are skipped.
            if (needsClip)
            {
                if (clipEnd >= 0 && chunkStart >= clipEnd) break;
                if (chunkEnd <= clipStart) { currentOffset = chunkEnd; continue; }
            }

            int localStart = 0;
            int localLen = chunkLen;

            // For example, with clip 3..8, chunk "abcdef" at 0..6 gives localStart 3 and localLen
            // 3 ("def"). Chunk "ghij" at 6..10 gives localLen 8-6-0 = 2 ("gh").
            if (needsClip)
            {
                if (chunkStart < clipStart) { localStart = clipStart - chunkStart; localLen -= localStart; }
                if (clipEnd >= 0 && chunkEnd > clipEnd) localLen = clipEnd - chunkStart - localStart;
                if (localLen <= 0) { currentOffset = chunkEnd; continue; }
            }

            switch (chunk.Type)
            {
                case ChunkType.Text:
                    string text = localStart == 0 && localLen == chunkLen
                        ? chunk.Text
                        : chunk.Text.Substring(localStart, localLen);
                    var clippedAnns = new List<Annotation>(chunk.Annotations.Count);
                    foreach (var ann in chunk.Annotations)
                    {
                        // Annotation offsets are in paragraph coordinates. They are shifted into
                        // the clipped text, clamped to [0, text.Length], and dropped when empty.
                        // For example, annotation 4..7 with chunkStart 0, localStart 3 and text
                        // "def" becomes 1..3.
                        int aS = Math.Max(0, ann.Start.Offset - chunkStart - localStart);
                        int aE = Math.Min(text.Length, ann.End.Offset - chunkStart - localStart);
                        // The with expression builds a new annotation with the shifted positions,
                        // leaving the paragraph's own annotation unchanged.
                        if (aS < aE) clippedAnns.Add(ann with
                        {
                            Start = new BlockCharPos(aS),
                            End = new BlockCharPos(aE),
                        });
                    }
                    RenderAnnotatedText(text, clippedAnns, sb, plain);
                    break;
                case ChunkType.LineBreak:
                    sb.Append("<br>");
                    plain.AppendLine();
                    break;
                // An image adds HTML but nothing to the plain text. A mention adds "@name" to
                // both. Any other inline object outputs nothing but still advances the offset by
                // 1.
                case ChunkType.InlineObject:
                    if (chunk.InlineNode is ImageInlineNode img)
                        sb.Append($"<img src=\"{EscapeHtml(img.Url)}\" alt=\"\" />");
                    else if (chunk.InlineNode is MentionNode mention)
                    {
                        sb.Append($"@{EscapeHtml(mention.DisplayName)}");
                        plain.Append($"@{mention.DisplayName}");
                    }
                    break;
            }
            currentOffset = chunkEnd;
        }

        if (tag != null) sb.Append($"</{tag}>");

        // Every paragraph ends its plain text with a line break. The trailing break is later
        // removed by TrimEnd.
        plain.AppendLine();
    }

    /// <summary>将文本内容与 annotation 标记渲染到元素</summary>
    private static void RenderAnnotatedText(string text, IReadOnlyList<Annotation> annotations, StringBuilder sb, StringBuilder plain)
    {
        if (annotations.Count == 0)
        {
            sb.Append(EscapeHtml(text));
            plain.Append(text);
            return;
        }

        var marks = new List<(int start, int end, string openTag, string closeTag)>();
        foreach (var ann in annotations)
        {
            // Types are matched case-insensitively. An unknown type gets an empty open tag and is
            // dropped below. A link whose Metadata is null gets an empty href.
            var (open, close) = ann.Type.ToLower() switch
            {
                "bold" => ("<strong>", "</strong>"),
                "italic" => ("<em>", "</em>"),
                "underline" => ("<u>", "</u>"),
                "link" => ($"<a href=\"{EscapeHtml(ann.Metadata?["url"] ?? "")}\">", "</a>"),
                _ => ("", ""),
            };
            if (!string.IsNullOrEmpty(open))
                marks.Add((ann.Start.Offset, ann.End.Offset, open, close));
        }

        if (marks.Count == 0)
        {
            sb.Append(EscapeHtml(text));
            plain.Append(text);
            return;
        }

        // 按位置排序事件
        var events = new List<(int pos, bool isOpen, int markIdx)>();
        for (int i = 0; i < marks.Count; i++)
        {
            events.Add((marks[i].start, true, i));
            events.Add((marks[i].end, false, i));
        }
        // At equal positions, close events (false) sort before open events (true). A mark ending
        // at 5 therefore closes before another mark opening at 5 is written.
        events.Sort((a, b) =>
        {
            int c = a.pos.CompareTo(b.pos);
            return c != 0 ? c : a.isOpen.CompareTo(b.isOpen);
        });

        int lastPos = 0;
        var stack = new Stack<int>();

        foreach (var evt in events)
        {
            // Writes the text between the previous event and this one. Events past the end of the
            // text output no text but still open or close tags.
            if (evt.pos > lastPos && evt.pos <= text.Length)
            {
                int len = evt.pos - lastPos;
                string segment = text.Substring(lastPos, len);
                sb.Append(EscapeHtml(segment));
                plain.Append(segment);
                lastPos = evt.pos;
            }

            if (evt.isOpen)
            {
                sb.Append(marks[evt.markIdx].openTag);
                stack.Push(evt.markIdx);
            }
            else
            {
                // Closing a mark that is not on top pops and closes every mark above it first.
                // Those popped marks are not reopened, so their own close events later find
                // nothing to close. For example, with bold 0..5 and italic 2..8 on "abcdefghij",
                // the output is <strong>ab<em>cde</em></strong>fghij.
                while (stack.Count > 0 && stack.Peek() != evt.markIdx)
                {
                    int topIdx = stack.Pop();
                    sb.Append(marks[topIdx].closeTag);
                }
                if (stack.Count > 0 && stack.Peek() == evt.markIdx)
                {
                    stack.Pop();
                    sb.Append(marks[evt.markIdx].closeTag);
                }
            }
        }

        // Text after the last event is written without any open mark of its own, except those
        // still on the stack.
        if (lastPos < text.Length)
        {
            string rest = text.Substring(lastPos);
            sb.Append(EscapeHtml(rest));
            plain.Append(rest);
        }

        // Closes tags still open at the end. For example, a zero-length mark stays open because
        // its close event sorts before its open event.
        while (stack.Count > 0)
        {
            int idx = stack.Pop();
            sb.Append(marks[idx].closeTag);
        }
    }

    /// <summary>根据段落类型返回 HTML 块级标签名</summary>
    private static string? GetBlockTag(ParagraphNode paragraph)
    {
        // Heading depth is clamped, so depth 0 gives h1 and depth 9 gives h6. List items get li
        // with no ul or ol wrapper. Every other type becomes p, so no null is returned.
        return paragraph.Type switch
        {
            ParaType.Heading => $"h{Math.Clamp(paragraph.Depth, 1, 6)}",
            ParaType.UnorderedListItem => "li",
            ParaType.OrderedListItem => "li",
            _ => "p",
        };
    }

    /// <summary>在段落列表中定位 NodePos 的段落偏移</summary>
    private static (int ParaIdx, int Offset) FindParagraphOffset(List<ParagraphNode> paragraphs, NodePos pos)
    {
        // The offset is the sum of text lengths before the node, plus 1 for each mention or image;
        // other child types add nothing. A position inside text is clamped to that text's length.
        // A position on a mention or image resolves to the offset just before it.
        for (int pi = 0; pi < paragraphs.Count; pi++)
        {
            var paragraph = paragraphs[pi];
            int offset = 0;
            foreach (var inline in paragraph.Children)
            {
                if (inline is TextNode textNode)
                {
                    if (inline.Id == pos.NodeId) return (pi, offset + Math.Min(pos.Offset, textNode.Value.Length));
                    offset += textNode.Value.Length;
                }
                else if (inline is MentionNode)
                {
                    if (inline.Id == pos.NodeId) return (pi, offset); offset += 1;
                }
                else if (inline is ImageInlineNode)
                {
                    if (inline.Id == pos.NodeId) return (pi, offset); offset += 1;
                }
            }
        }
        // (-1, 0) means the node was not found in any paragraph.
        return (-1, 0);
    }

    /// <summary>将 HTML 和纯文本同时写入系统剪贴板</summary>
    private static void SetClipboard(string htmlFragment, string plainText)
    {
        var cfHtml = BuildCfHtml(htmlFragment, plainText);
        // Disposing the token at the end of the method releases the clipboard. ThrowWhenNoAccess
        // throws if the clipboard could not be opened, so nothing is written then.
        using var token = ClipboardNative.Access();
        token.ThrowWhenNoAccess();
        // The HTML is stored as UTF-8 bytes, which is the encoding the CF_HTML offsets are counted
        // in. The plain text goes in as a Unicode string.
        var htmlBytes = Encoding.UTF8.GetBytes(cfHtml);
        token.SetAsBytes(htmlBytes, "HTML Format");
        token.SetAsUnicodeString(plainText);
    }

    /// <summary>
    /// 构建符合 Windows CF_HTML 格式的剪贴板数据。
    ///
    /// 格式严格按照 MSDN 规范：行尾使用 CRLF，偏移量使用 D10 零填充，
    /// 片段前后通过 StartFragment/EndFragment 注释行标记范围。
    ///
    /// 偏移量以 UTF-8 字节为单位计算（非 UTF-16）。
    /// </summary>
    public static string BuildCfHtml(string htmlFragment, string plainText)
    {
        var sb = new StringBuilder();

        sb.Append("<html>\r\n<body>\r\n<!--StartFragment-->");
        sb.Append(htmlFragment);
        sb.Append("<!--EndFragment-->\r\n</body>\r\n</html>");

        string content = sb.ToString();

        // The first pass fills every slot with ten characters so the header's length matches the
        // final one. Any non-negative int fits in ten D10 digits, so the width never changes. The
        // header is ASCII, so its byte count equals its character count.
        int headerLength = 0;
        var headerTemplate = "Version:0.9\r\nStartHTML:<<<<<<<<1\r\nEndHTML:<<<<<<<<2\r\nStartFragment:<<<<<<<<3\r\nEndFragment:<<<<<<<<4\r\n";
        string header = headerTemplate
            .Replace("<<<<<<<<1", headerLength.ToString("D10"))
            .Replace("<<<<<<<<2", "XXXXXXXXXX")
            .Replace("<<<<<<<<3", "XXXXXXXXXX")
            .Replace("<<<<<<<<4", "XXXXXXXXXX");

        int headerBytes = Encoding.UTF8.GetByteCount(header);

        int endHtml = headerBytes + Encoding.UTF8.GetByteCount(content);

        // StartFragment points just past the start marker and EndFragment at the first character
        // of the end marker. Both are measured from the start of the header.
        int fragStart = content.IndexOf("<!--StartFragment-->") + "<!--StartFragment-->".Length;
        int fragEnd = content.IndexOf("<!--EndFragment-->");

        // Encoding the prefixes gives byte offsets rather than character offsets. For example, a
        // fragment character such as 中 counts as 3 bytes.
        byte[] fragPrefix = Encoding.UTF8.GetBytes(content.Substring(0, fragStart));
        byte[] fragFull = Encoding.UTF8.GetBytes(content.Substring(0, fragEnd));

        int startFragment = headerBytes + fragPrefix.Length;
        int endFragment = headerBytes + fragFull.Length;

        header = headerTemplate
            .Replace("<<<<<<<<1", headerBytes.ToString("D10"))
            .Replace("<<<<<<<<2", endHtml.ToString("D10"))
            .Replace("<<<<<<<<3", startFragment.ToString("D10"))
            .Replace("<<<<<<<<4", endFragment.ToString("D10"));

        return header + content;
    }

    /// <summary>HTML 特殊字符转义，防止文档内容破坏 HTML 结构</summary>
    private static string EscapeHtml(string text)
    {
        // Null or empty input gives an empty string. The ampersand is replaced first so entities
        // added by later replacements are not escaped again. Attribute values built here are
        // double-quoted, which is why the double quote is escaped.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text.Replace("&", "&amp;").Replace("<", "&lt;")
                   .Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
