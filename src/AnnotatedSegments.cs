using ALBELOR.RichDoc.Model;
using ALBELOR.UI;
using ALBELOR.UI.React;
using static ALBELOR.RichDoc.EditorStyles;

namespace ALBELOR.RichDoc;

/// <summary>
/// Type of a renderable chunk within an annotated segment.
/// </summary>
public enum ChunkType
{
    /// <summary>
    /// Text, LineBreak and InlineObject are the chunk kinds a segment can be split into; an
    /// InlineObject is drawn through InlineObjectRenderHandler with the segment's style.
    /// </summary>
    Text,
    LineBreak,
    InlineObject
}
