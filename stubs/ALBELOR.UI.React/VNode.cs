// Stand-in for the ALBELOR UI framework's VNode tree (ALBELOR.UI.React): only the members that
// RichDoc calls, plus what the page host (UIHost.cs) needs to write a tree as HTML.
namespace ALBELOR.UI.React;

/// <summary>One node of the tree: exactly one DOM node in the page.</summary>
public class VNode
{
    internal string? Tag;     // null: Html is the whole node, written as it is
    internal string? Text;    // a FlowText's text
    internal string? Html;    // raw markup: the whole node, or an element's content
    internal string? Attributes;
    internal JSFunc? RegisteredJS;
    public Style? Style { get; internal set; }
    public VNode[]? Children { get; internal set; }
    public object? Meta { get; private set; }
    public object? Key { get; private set; }
    public Action? OnClick { get; internal set; }
    public Action<string>? OnData { get; private set; }
    public Func<bool>? OnFocusOut { get; private set; }

    public VNode WithMeta(object meta) { Meta = meta; return this; }
    public VNode WithKey(object key) { Key = key; return this; }
    public VNode WithCustomTag(string tag) { Tag = tag; return this; }
    public VNode WithCustomAttributes(string attributes) { Attributes = attributes; return this; }
    public VNode WithRegisterJS(JSFunc code) { RegisteredJS = code; return this; }
    public VNode WithOnData(Action<string> handler) { OnData = handler; return this; }
    public VNode WithOnFocusOut(Func<bool> handler) { OnFocusOut = handler; return this; }

    /// <summary>Replaces every component below (and at) this node by what it renders.</summary>
    internal virtual VNode Expand(Dictionary<(Type, object), object> states)
    {
        for (int i = 0; i < (Children?.Length ?? 0); i++)
            Children![i] = Children[i].Expand(states);
        return this;
    }
}

/// <summary>A component: the host keeps one T per key across renders and hands it to render.</summary>
public class ComponentNode<T>(Func<T, VNode> render, object key) : VNode where T : new()
{
    internal override VNode Expand(Dictionary<(Type, object), object> states)
    {
        if (!states.TryGetValue((typeof(T), key), out object? state))
            states[(typeof(T), key)] = state = new T();
        return render((T)state).Expand(states);
    }
}

/// <summary>A script expression, <c>(function (element, send) { … })</c>, run for its element after every update.</summary>
public record JSFunc(string Code);

public record struct VNodePos(VNode Node, int Offset);

public static class UIContext
{
    [ThreadStatic]
    internal static (VNodePos Focus, VNodePos Anchor)? PendingSelection;

    /// <summary>After this render, the page puts the selection here.</summary>
    public static void SetSelection(VNodePos focus, VNodePos anchor) => PendingSelection = (focus, anchor);
}

/// <summary>A CSS class name, or several joined by &amp;.</summary>
public class Style(string name)
{
    internal List<ALBELOR.CSS.Declaration> Declarations = [];

    public static Style? operator &(Style? a, Style? b) => a is null ? b : b is null ? a : new Style($"{a} {b}");

    public override string ToString() => name;
}

public static class DOM
{
    public static VNode Div(Style? style, params VNode?[] children) =>
        new() { Tag = "div", Style = style, Children = children.OfType<VNode>().ToArray() };

    public static VNode Div(Style? style, IEnumerable<VNode> children) => Div(style, children.ToArray());

    public static VNode Div(Style? style, Action onClick, params VNode?[] children)
    {
        VNode node = Div(style, children);
        node.OnClick = onClick;
        return node;
    }

    public static VNode FlowText(string text, Style? style = null, Action? onClick = null) =>
        new() { Tag = "span", Text = text, Style = style, OnClick = onClick };

    public static VNode HtmlNode(string html) => new() { Html = html };
}
