// Stand-in for the ALBELOR framework's NUI kit (ALBELOR.NUI): the utility classes RichDoc uses, each
// with its usual CSS in the stylesheet, and icons.
using ALBELOR.CSS;
using ALBELOR.UI.React;
using static ALBELOR.CSS.DOM;

namespace ALBELOR.NUI;

public record SVGIcon(string Svg, Style? Style);

public static class DOM
{
    /// <summary>A span holding the icon's SVG.</summary>
    public static VNode Icon(SVGIcon icon, Style? style = null) =>
        new() { Tag = "span", Style = icon.Style & style, Html = icon.Svg };
}

public class Styles
{
    public static Style Absolute, Relative, Left0, Right0, Top0, Z10, FlexCol, FlexRow, Gap1;
    public static Style P2, MR2, MT2, PL0, PL4, PL8, PL12, PL16, PL20, PL24;
    public static Style FontBold, Italic, LeadingNormal, TextBase, TextLg, TextXl, WhitespacePreWrap;
    public static Style BgGray200, TextGray600, RoundedMd, ShadowMd, ShadowLg, CursorPointer, CursorText;

    static Styles()
    {
        RegisterStyles<Styles>();
    }

    Rule[] Rules => RuleSet(
        U(Absolute, "position:absolute"), U(Relative, "position:relative"),
        U(Left0, "left:0"), U(Right0, "right:0"), U(Top0, "top:0"), U(Z10, "z-index:10"),
        U(FlexCol, "display:flex;flex-direction:column"), U(FlexRow, "display:flex;flex-direction:row"), U(Gap1, "gap:.25rem"),
        U(P2, "padding:.5rem"), U(MR2, "margin-right:.5rem"), U(MT2, "margin-top:.5rem"),
        U(PL0, "padding-left:0"), U(PL4, "padding-left:1rem"), U(PL8, "padding-left:2rem"), U(PL12, "padding-left:3rem"),
        U(PL16, "padding-left:4rem"), U(PL20, "padding-left:5rem"), U(PL24, "padding-left:6rem"),
        U(FontBold, "font-weight:700"), U(Italic, "font-style:italic"), U(LeadingNormal, "line-height:1.5"),
        U(TextBase, "font-size:1rem"), U(TextLg, "font-size:1.125rem"), U(TextXl, "font-size:1.25rem"),
        U(WhitespacePreWrap, "white-space:pre-wrap"),
        U(BgGray200, "background-color:#e5e7eb"), U(TextGray600, "color:#4b5563"), U(RoundedMd, "border-radius:.375rem"),
        U(ShadowMd, "box-shadow:0 4px 6px -1px rgb(0 0 0 / .1)"), U(ShadowLg, "box-shadow:0 10px 15px -3px rgb(0 0 0 / .1)"),
        U(CursorPointer, "cursor:pointer"), U(CursorText, "cursor:text"));

    static Rule U(Style style, string css) =>
        Def(style, css.Split(';').Select(declaration => declaration.Split(':', 2))
                      .Select(pair => new Declaration(pair[0], pair[1])).ToArray());
}
