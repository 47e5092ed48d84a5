/*
 * Declares the editor's style classes as static Style fields, along with the CSS rules and the
 * toolbar keyframes bound to them. The tool overlay stays transparent and ignores the pointer
 * until focus enters its parent, then fades in. Heading, list and underline classes set text size,
 * spacing and list markers, the markers drawn through ::before content.
 */
using ALBELOR.CSS;
using ALBELOR.UI.React;
using static ALBELOR.CSS.DOM;

namespace ALBELOR.RichDoc;

public class EditorStyles
{
    /// <summary>
    /// Shown only while its parent contains focus; the "[data-editor] + *" rule pins whatever
    /// follows the data-editor element, which in Editor is this overlay, to the top-left of the
    /// wrapper.
    /// </summary>
    public static Style ToolOverlay;
    public static Style Handle;

    /// <summary>
    /// Sits directly above its positioned ancestor through bottom: 100% and plays the toolbarReveal
    /// keyframes, growing from its bottom-left corner.
    /// </summary>
    public static Style Tools;


    public static Style Content;
    public static Style Underline;


    /// <summary>
    /// Font sizes step down from 2.25rem to 1.875rem to 1.5rem across the three levels.
    /// </summary>
    public static Style Heading1;
    public static Style Heading2;
    public static Style Heading3;

    public static Style BulletItem;
    /// <summary>
    /// The number shown before each item comes from the element's data-order attribute, followed by
    /// a period.
    /// </summary>
    public static Style NumberedItem;

    /// <summary>
    /// Registration runs on first access to this class; Editor's static constructor also registers
    /// it.
    /// </summary>
    static EditorStyles()
    {
        ALBELOR.CSS.DOM.RegisterStyles<EditorStyles>();
    }

    Rule[] Rules => RuleSet(

        Def(Content,
            NUI.Styles.WhitespacePreWrap,
            NUI.Styles.FlexCol,
            NUI.Styles.P2,
            NUI.Styles.CursorText),

        Def($".{Content}:focus",
            Outline("1px solid #aaa"),
            OutlineOffset("0")
        ),

        Def(ToolOverlay,
            NUI.Styles.Absolute,
            NUI.Styles.Left0,
            NUI.Styles.Top0,
            Opacity("0"),
            PointerEvents("none"),
            Transition("opacity 120ms ease-out")
        ),

        Def($"*:focus-within > .{ToolOverlay}",
            Opacity("1"),
            PointerEvents("auto")
        ),

        Def(Handle,
            NUI.Styles.Absolute,
            NUI.Styles.Right0,
            NUI.Styles.Top0,
            NUI.Styles.Z10,
            NUI.Styles.BgGray200,
            NUI.Styles.TextGray600,
            NUI.Styles.ShadowMd,
            NUI.Styles.CursorPointer,
            Display("flex"),
            Padding("0.25rem"),
            NUI.Styles.MR2,
            ZIndex("10")
        ),

        Def("[data-editor] + *", // tools are the next sibling after data-editor element
            Position("absolute"),
            Top("0"),
            Left("0"),
            Transition("transform 120ms ease-out")
        ),

        Def(Tools,
            Position("absolute"),
            Bottom("100%"),
            Left("0"),
            Display("flex"),
            NUI.Styles.FlexRow,
            NUI.Styles.Gap1,
            NUI.Styles.BgGray200,
            NUI.Styles.RoundedMd,
            NUI.Styles.ShadowLg,
            Padding("0.25rem"),
            MarginBottom("0.25rem"),
            ZIndex("10"),
            NUI.Styles.CursorPointer,
            TransformOrigin("bottom left"),
            Animation("toolbarReveal 120ms ease-out")
        ),

        Def(Underline,
            TextDecoration("underline")
        ),

        Def(Heading1,
            NUI.Styles.FontBold,
            new Declaration("font-size", "2.25rem"),
            NUI.Styles.MT2,
            NUI.Styles.LeadingNormal
        ),

        Def(Heading2,
            NUI.Styles.FontBold,
            new Declaration("font-size", "1.875rem"),
            NUI.Styles.MT2,
            NUI.Styles.LeadingNormal
        ),

        Def(Heading3,
            NUI.Styles.FontBold,
            new Declaration("font-size", "1.5rem"),
            NUI.Styles.MT2,
            NUI.Styles.LeadingNormal
        ),

        Def(BulletItem,
            NUI.Styles.MT2,
            NUI.Styles.LeadingNormal
        ),

        Def($".{BulletItem}::before",
            new Declaration("content", "\"\\2022\\00a0\"")
        ),

        Def(NumberedItem,
            NUI.Styles.MT2,
            NUI.Styles.LeadingNormal
        ),

        Def($".{NumberedItem}::before",
            new Declaration("content", "attr(data-order) \".\\00a0\"")
        )
    );
    
    /// <summary>
    /// Named toolbarReveal so the Tools animation can refer to it; starts transparent, raised 4px
    /// and slightly squashed.
    /// </summary>
    Keyframes ToolbarKeyframes => CSS.DOM.Keyframes(new Style("toolbarReveal"),
        Def("from",
            Opacity("0"),
            new Declaration("transform", "translateY(-4px) scaleY(0.95)")),
        Def("to",
            Opacity("1"),
            new Declaration("transform", "translateY(0) scaleY(1)"))
    );
}
