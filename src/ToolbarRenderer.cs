/*
 * Builds virtual-node trees for a toolbar. RenderToolbar turns each ToolbarButtonDef into a
 * styled, clickable Div that holds either an icon or the label text, then wraps all of these Divs
 * in one column container. ToolbarButton builds a single button the same way. StandardToolbar
 * gives RenderToolbar a fixed list of formatting buttons, and each click reports an action string
 * to one shared callback. Icons holds the SVG icons those buttons use.
 */
using ALBELOR.NUI;
using ALBELOR.UI;
using ALBELOR.UI.React;
using ALBELOR.Res;
using static ALBELOR.NUI.Styles;

namespace ALBELOR.RichDoc;

/// <summary>
/// A button definition for use with <see cref="ToolbarRenderer.RenderToolbar"/>.
/// </summary>
public record ToolbarButtonDef(
    string Label,
    Action OnClick,
    SVGIcon? Icon = null);

/// <summary>
/// Standalone toolbar component that generates VNode trees with proper styling.
/// </summary>
public static class ToolbarRenderer
{
    /// <summary>
    /// Expression-bodied, so the combined column layout, padding and editor tool style is built
    /// again on each read.
    /// </summary>
    private static Style ToolbarContainerStyle =>
        FlexCol & P2 & EditorStyles.Tools;

    private static Style ToolbarButtonStyle =>
        P2;

    /// <summary>
    /// A null style is passed to every Icon call here, so icons get no extra styling from this
    /// class.
    /// </summary>
    private static Style? IconStyle => null;

    /// <summary>
    /// Renders a toolbar from the provided button definitions.
    /// </summary>
    public static VNode RenderToolbar(params ToolbarButtonDef[] buttons)
    {
        // Capacity equals the button count because exactly one child is added per definition.
        var children = new List<VNode>(buttons.Length);

        foreach (var button in buttons)
        {
            // The icon wins when present and Label is then never rendered, which is why
            // StandardToolbar can pass null labels.
            var label = button.Icon is not null
                ? ALBELOR.NUI.DOM.Icon(button.Icon, IconStyle)
                : ALBELOR.UI.React.DOM.FlowText(button.Label);

            // The click handler is attached to the wrapping Div, not to the icon or text inside
            // it.
            children.Add(ALBELOR.UI.React.DOM.Div(
                ToolbarButtonStyle,
                button.OnClick,
                label));
        }

        // Children keep the order of the params array, so in StandardToolbar bold comes first and
        // redo last.
        return ALBELOR.UI.React.DOM.Div(ToolbarContainerStyle, children);
    }

    /// <summary>
    /// Renders a standalone toolbar button with the given label.
    /// </summary>
    public static VNode ToolbarButton(string label, Action onClick, SVGIcon? icon = null)
    {
        // Uses the same icon-over-label choice as RenderToolbar, so a standalone button matches
        // the buttons inside a toolbar.
        var content = icon is not null
            ? ALBELOR.NUI.DOM.Icon(icon, IconStyle)
            : ALBELOR.UI.React.DOM.FlowText(label);

        return ALBELOR.UI.React.DOM.Div(ToolbarButtonStyle, onClick, content);
    }

    /// <summary>
    /// The standard set of formatting toolbar buttons.
    /// </summary>
    public static VNode StandardToolbar(Action<string> onAction) =>
        RenderToolbar(
            new ToolbarButtonDef(null, () => onAction("bold"), Icons.Bold),
            new ToolbarButtonDef(null, () => onAction("italic"), Icons.Italic),
            new ToolbarButtonDef(null, () => onAction("underline"), Icons.Underline),
            new ToolbarButtonDef(null, () => onAction("heading1"), Icons.Heading1),
            new ToolbarButtonDef(null, () => onAction("heading2"), Icons.Heading2),
            new ToolbarButtonDef(null, () => onAction("bullet"), Icons.ListBullet),
            new ToolbarButtonDef(null, () => onAction("numbered"), Icons.ListNumbered),
            new ToolbarButtonDef(null, () => onAction("undo"), Icons.Undo),
            new ToolbarButtonDef(null, () => onAction("redo"), Icons.Redo));

    /// <summary>
    /// Each icon is looked up once by name with the solid style, and the second SVGIcon argument is
    /// null for all of them.
    /// </summary>
    public class Icons
    {
        public static readonly SVGIcon Bold = new(IconsFA.GetSVG("bold", "solid"), null);
        public static readonly SVGIcon Italic = new(IconsFA.GetSVG("italic", "solid"), null);
        public static readonly SVGIcon Underline = new(IconsFA.GetSVG("underline", "solid"), null);
        public static readonly SVGIcon Heading = new(IconsFA.GetSVG("heading", "solid"), null);
        public static readonly SVGIcon Heading1 = new(IconsFA.GetSVG("h1", "solid"), null);
        public static readonly SVGIcon Heading2 = new(IconsFA.GetSVG("h2", "solid"), null);
        public static readonly SVGIcon Heading3 = new(IconsFA.GetSVG("h3", "solid"), null);
        public static readonly SVGIcon ListBullet = new(IconsFA.GetSVG("list-ul", "solid"), null);
        public static readonly SVGIcon ListNumbered = new(IconsFA.GetSVG("list-ol", "solid"), null);
        public static readonly SVGIcon Undo = new(IconsFA.GetSVG("arrow-rotate-left", "solid"), null);
        public static readonly SVGIcon Redo = new(IconsFA.GetSVG("arrow-rotate-right", "solid"), null);
        public static readonly SVGIcon GripVertical = new(IconsFA.GetSVG("grip-vertical", "solid"), null);
    }
}
