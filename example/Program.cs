// The example page: a document editor with its markdown and a copy button, the standard toolbar
// with the last action it reported, and a markdown editor with the markdown it last wrote back.
using ALBELOR.RichDoc;
using ALBELOR.RichDoc.Model;
using ALBELOR.UI.React;
using static ALBELOR.NUI.Styles;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";

Document document = new()
{
    RootNodes =
    [
        new ParagraphNode { Type = ParaType.Heading, Depth = 1, Children = [new TextNode { Id = 1, Value = "Welcome to RichDoc" }] },
        new ParagraphNode
        {
            Children = [new TextNode { Id = 2, Value = "A paragraph with bold text, written for " }, new MentionNode { Id = 3, DisplayName = "Alice" }, new TextNode { Id = 4, Value = "." }],
            Annotations = [new Annotation("bold", new(17), new(26))]
        },
        new ParagraphNode { Type = ParaType.Bullet, Children = [new TextNode { Id = 5, Value = "First item" }] },
        new ParagraphNode { Type = ParaType.Bullet, Children = [new TextNode { Id = 6, Value = "Second item" }] },
    ]
};
string lastAction = "none";
string markdown = "## Markdown\n\nEdit this text; its markdown is written back when the focus leaves it.";

// The toolbars open above their place, so each gets room there.
VNode Spaced(Style? style, params VNode[] children) => DOM.Div(style, children).WithCustomAttributes("style=\"margin-top:4rem\"");

UIHost.Run(url, () => DOM.Div(P2,
    Spaced(PL16, Editor.Use("document", () => document, changed => document = changed)),
    DOM.Div(MT2 & WhitespacePreWrap, DOM.FlowText(DocumentMarkdownSerializer.Serialize(document))),
    ToolbarRenderer.ToolbarButton("Copy document", () => DocumentHtmlExporter.CopyDocumentToClipboard(document)),
    Spaced(Relative, ToolbarRenderer.StandardToolbar(action => lastAction = action)),
    DOM.FlowText($"Last toolbar action: {lastAction}"),
    Spaced(PL16, Editor.Text("markdown", () => markdown, written => markdown = written)),
    DOM.Div(MT2 & WhitespacePreWrap, DOM.FlowText(markdown))));
