// Stand-in for the ALBELOR framework's page host: serves one page on a loopback URL, renders the
// VNode tree (expanding components) as HTML with the stylesheet, and runs the page's clicks, data
// and focus-outs through the tree's handlers, one at a time, rendering again after each.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ALBELOR.UI.React;

public class UIHost(Func<VNode> render)
{
    static readonly HashSet<string> VoidTags = ["img", "br"];
    readonly Dictionary<(Type, object), object> states = [];
    readonly Dictionary<string, VNode> nodes = [];
    readonly List<string[]> scripts = [];
    object? selection;

    public string Html { get; private set; } = "";

    /// <summary>Renders the tree and writes it as HTML; each element's id is its path of child indices.</summary>
    public VNode Render()
    {
        UIContext.PendingSelection = null;
        VNode root = render().Expand(states);
        nodes.Clear();
        scripts.Clear();
        StringBuilder html = new();
        Write(root, "n", html);
        Html = html.ToString();
        selection = UIContext.PendingSelection is var (focus, anchor) && IdOf(focus.Node) is string f && IdOf(anchor.Node) is string a
            ? new { focus = f, focusOffset = focus.Offset, anchor = a, anchorOffset = anchor.Offset }
            : null;
        return root;
    }

    string? IdOf(VNode node) => nodes.FirstOrDefault(pair => pair.Value == node).Key;

    void Write(VNode node, string id, StringBuilder html)
    {
        nodes[id] = node;
        if (node.Tag == null)
        {
            html.Append(node.Html);
            return;
        }
        html.Append($"<{node.Tag} id=\"{id}\"");
        if (node.Style != null) html.Append($" class=\"{node.Style}\"");
        if (node.OnClick != null) html.Append(" data-click");
        if (node.OnFocusOut != null) html.Append(" data-focusout");
        if (node.Attributes != null) html.Append(' ').Append(node.Attributes);
        html.Append('>');
        if (node.RegisteredJS != null) scripts.Add([id, node.RegisteredJS.Code]);
        if (VoidTags.Contains(node.Tag)) return;
        html.Append(node.Text != null ? WebUtility.HtmlEncode(node.Text) : node.Html);
        for (int i = 0; i < (node.Children?.Length ?? 0); i++)
            Write(node.Children![i], $"{id}-{i}", html);
        html.Append($"</{node.Tag}>");
    }

    /// <summary>Runs one page event on the node of that id; false when the page need not be rendered again.</summary>
    public bool Dispatch(string id, string kind, string? data)
    {
        nodes.TryGetValue(id, out VNode? node);
        switch (kind)
        {
            case "click": node?.OnClick?.Invoke(); break;
            case "data": node?.OnData?.Invoke(data ?? ""); break;
            case "focusout": return node?.OnFocusOut?.Invoke() == true;
        }
        return true;
    }

    string Update()
    {
        Render();
        return JsonSerializer.Serialize(new
        {
            html = Html,
            css = string.Join("\n", ALBELOR.CSS.DOM.StyleSheet),
            scripts,
            selection
        });
    }

    /// <summary>Serves the page on the loopback URL until the process ends.</summary>
    public static void Run(string url, Func<VNode> render)
    {
        UIHost host = new(render);
        using HttpListener listener = new();
        listener.Prefixes.Add(url);
        listener.Start();
        Console.WriteLine($"Serving {url}");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                string body;
                if (context.Request.HttpMethod == "POST")
                {
                    using JsonDocument evt = JsonDocument.Parse(context.Request.InputStream);
                    JsonElement e = evt.RootElement;
                    bool again = host.Dispatch(e.GetProperty("id").GetString()!, e.GetProperty("kind").GetString()!,
                                               e.TryGetProperty("data", out JsonElement d) ? d.GetString() : null);
                    body = again ? host.Update() : "{}";
                    context.Response.ContentType = "application/json";
                }
                else
                {
                    body = Page.Replace("/*UPDATE*/", host.Update());
                    context.Response.ContentType = "text/html; charset=utf-8";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    const string Page = """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>RichDoc</title><style></style></head>
<body><div id="app"></div><script>
const app = document.getElementById('app'), style = document.querySelector('style'), compiled = new Map();
let queue = Promise.resolve(), updating = false;

function post(id, kind, data) {
  return queue = queue.then(async () => {
    const response = await fetch('.', { method: 'POST', body: JSON.stringify({ id, kind, data }) });
    apply(await response.json());
  }).catch(console.error);
}

// The node of an id, found by its path of child indices.
function at(id) {
  let node = app.firstChild;
  for (const i of id.split('-').slice(1)) node = node.childNodes[+i];
  return node;
}

function morph(old, next) {
  if (!old || old.nodeName !== next.nodeName) return old ? old.replaceWith(next) : app.append(next);
  if (old.nodeType === 3) { if (old.data !== next.data) old.data = next.data; return; }
  if (old.nodeType !== 1) return;
  for (const a of [...old.attributes]) if (!next.hasAttribute(a.name)) old.removeAttribute(a.name);
  for (const a of [...next.attributes]) if (old.getAttribute(a.name) !== a.value) old.setAttribute(a.name, a.value);
  const children = [...next.childNodes];
  while (old.childNodes.length > children.length) old.lastChild.remove();
  children.forEach((c, i) => old.childNodes[i] ? morph(old.childNodes[i], c) : old.append(c));
}

// A caret as its block (the editable's child) and the character offset in that block.
function caretOf(editable, node, offset) {
  if (node === editable) return [Math.min(offset, editable.childNodes.length - 1), 0];
  let block = node;
  while (block.parentNode !== editable) block = block.parentNode;
  const range = document.createRange();
  range.setStart(block, 0);
  range.setEnd(node, offset);
  return [[...editable.childNodes].indexOf(block), range.toString().length];
}

function fromCaret(editable, [index, n]) {
  const block = editable.childNodes[index] || editable.lastChild;
  const walker = document.createTreeWalker(block, NodeFilter.SHOW_TEXT);
  for (let t; (t = walker.nextNode());) {
    if (n < t.length || n === t.length && t.parentElement.isContentEditable) return [t, n];
    n -= t.length;
  }
  return [block, block.childNodes.length];
}

// Text offset in a node that holds text; before (0) or after (1) any other node.
function point(id, offset) {
  const node = at(id), text = node.firstChild;
  if (node.contentEditable !== 'false' && text && text.nodeType === 3) return [text, Math.min(offset, text.length)];
  return [node.parentNode, [...node.parentNode.childNodes].indexOf(node) + (offset > 0 ? 1 : 0)];
}

function apply(update) {
  if (!update.html) return;
  updating = true;
  const sel = getSelection(), active = document.activeElement;
  const kept = active && active.isContentEditable && sel.rangeCount && active.contains(sel.anchorNode) && active.contains(sel.focusNode)
    ? [active.id, caretOf(active, sel.anchorNode, sel.anchorOffset), caretOf(active, sel.focusNode, sel.focusOffset)]
    : null;
  const caretNodes = [sel.anchorNode, sel.focusNode].map(node => [node, node && node.data]);
  style.textContent = update.css;
  const template = document.createElement('template');
  template.innerHTML = update.html;
  morph(app.firstChild, template.content.firstChild);
  let anchor, focus;
  if (update.selection) {
    anchor = point(update.selection.anchor, update.selection.anchorOffset);
    focus = point(update.selection.focus, update.selection.focusOffset);
  } else if (kept && caretNodes.some(([node, data]) => !node.isConnected || node.data !== data)) {
    anchor = fromCaret(at(kept[0]), kept[1]);
    focus = fromCaret(at(kept[0]), kept[2]);
  }
  if (focus) {
    const element = focus[0].nodeType === 3 ? focus[0].parentElement : focus[0];
    element.closest('[contenteditable=true]')?.focus();
    sel.setBaseAndExtent(anchor[0], anchor[1], focus[0], focus[1]);
  }
  updating = false;
  for (const [id, code] of update.scripts) {
    if (!compiled.has(code)) compiled.set(code, (0, eval)(code));
    compiled.get(code)(at(id), data => post(id, 'data', data));
  }
}

document.addEventListener('mousedown', e => { if (e.target.closest('[data-click]')) e.preventDefault(); });
document.addEventListener('click', e => { const node = e.target.closest('[data-click]'); if (node) post(node.id, 'click'); });
document.addEventListener('focusout', e => {
  if (updating) return;
  for (let node = e.target; node && node !== app; node = node.parentElement)
    if (node.hasAttribute('data-focusout') && !node.contains(e.relatedTarget)) post(node.id, 'focusout');
});
apply(/*UPDATE*/);
</script></body></html>
""";
}
