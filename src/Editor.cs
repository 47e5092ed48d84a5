/*
 * Hosts a rich-text editor as a UI component. The document comes either from a Document getter and
 * setter pair (Use) or from markdown (Text), and is rendered into a contenteditable tree with
 * client script attached; edits come back from the client as JSON. HandleEdit turns each reported
 * action into a transaction on DocumentEngine, pushes the new document through the setter and
 * stores the caret to restore in NextSelection. The next Render maps that caret into the freshly
 * rendered tree. Positions travel between client and server as index paths into RenderedRootNode
 * whose last entry is a character offset, and each rendered VNode's Meta carries the NodePos that
 * ties it back to the document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ALBELOR.Sys;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using ALBELOR.UI.React;
using ALBELOR.CSS;
using ALBELOR.NUI;
using ALBELOR.RichDoc.Model;

namespace ALBELOR.RichDoc;



/// <summary>
/// Record struct equality is by value, so two chunks are equal when all their properties are.
/// </summary>
public readonly record struct RenderChunk
{
    public ChunkType Type { get; init; }
    public string? Text { get; init; }

    // Top-level inline node
    public InlineNode? InlineNode { get; init; }

    // Collected annotations from ancestor chain (outermost first);
    // null if no annotations touch this chunk.
    public IReadOnlyList<Annotation>? Annotations { get; init; }

    // Position in the source document where this chunk begins
    public NodePos SourcePos { get; init; }
}

/// <summary>
/// Shape of the JSON payload the client script hands to the WithOnData handler; HandleEdit applies
/// Actions in array order.
/// </summary>
public class JSData
{
    [JsonPropertyName("actions")]
    public JSAction[] Actions { get; set; }

    [JsonPropertyName("currentSelection")]
    public SelectionInfo CurrentSelection { get; set; }
}

public class JSAction
{
    [JsonPropertyName("ts")]
    public long Timestamp { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("inputType")]
    public string InputType { get; set; }

    [JsonPropertyName("data")]
    public string Data { get; set; }

    /// <summary>
    /// Where the input applies, resolved against RenderedRootNode; TargetSelection, when present,
    /// is the caret the client expects afterwards and drives the selection sent back.
    /// </summary>
    [JsonPropertyName("selection")]
    public SelectionInfo Selection { get; set; }

    [JsonPropertyName("targetSelection")]
    public SelectionInfo TargetSelection { get; set; }
}

public class SelectionInfo
{
    [JsonPropertyName("parentPath")]
    public string ParentPath { get; set; }

    /// <summary>
    /// Child indices from the editor root followed by a character offset as the last entry, in the
    /// form NodeFromPath reads.
    /// </summary>
    [JsonPropertyName("anchorPath")]
    public int[] AnchorPath { get; set; }

    [JsonPropertyName("focusPath")]
    public int[] FocusPath { get; set; }
}

public class Editor
{
    bool Initialized = false;
    /// <summary>
    /// Written verbatim as attribute text by WithCustomAttributes; the data-editor attribute is
    /// what the "[data-editor] + *" rule in EditorStyles keys on to position the overlay that
    /// follows the editor.
    /// </summary>
    public const string ContentEditable = "contenteditable='true' data-editor";
    public const string NotContentEditable = "contenteditable='false'";
    

    /// <summary>
    /// Shared by every Editor instance and registered on each rendered root; setting DebugJSPath
    /// replaces it.
    /// </summary>
    static JSFunc JSCode;
    static string DebugPath = null;

    /// <summary>
    /// Setting the path runs the static constructor first, so the file is loaded here and its code
    /// replaces the embedded one from the next render on.
    /// </summary>
    public static string DebugJSPath
    {
        get => DebugPath;
        set { DebugPath = value; if (LoadDebugJSCode() is string code) JSCode = new(code); }
    }

    /// <summary>
    /// Case-insensitive matching lets the client send property names in any casing alongside the
    /// JsonPropertyName attributes.
    /// </summary>
    static JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// The embedded JS is loaded once per process and its absence throws here; a file set as
    /// DebugJSPath takes its place.
    /// </summary>
    static Editor()
    {
        string code = LoadDebugJSCode();
        if (code == null)
        {
            code = IO.GetResourceString(typeof(Editor).Assembly, JSCodeFile);
            if (string.IsNullOrEmpty(code))
            {
                throw new Exception("missing embedded resource richdoc.js");
            }
        }
        JSCode = new(code);

        CSS.DOM.RegisterStyles<EditorStyles>();

        Trace.WriteLine("Editor initialized");
    }

    /// <summary>
    /// Markdown mode: InitialMarkDown holds the last markdown read from MDGetter or written through
    /// MDSetter, so GetDocumentViaGetter can tell a change made elsewhere from one this editor
    /// made.
    /// </summary>
    Func<string> MDGetter;
    Action<string> MDSetter;
    string InitialMarkDown;

    /// <summary>
    /// Markdown-backed editor: the document is parsed from mdGetter and written back through
    /// mdSetter only when focus leaves the editor, not on each edit.
    /// </summary>
    public static VNode Text(object key, Func<string> mdGetter, Action<string> mdSetter)
    {
        return new ComponentNode<Editor>(state =>
        {
            state.MDGetter = mdGetter;
            state.MDSetter = mdSetter;
            return state.Render().WithKey(key).WithOnFocusOut(state.FocusOut); 
        }, key);
    }

    /// <summary>
    /// Returns false after writing the markdown back. The written markdown counts as seen, so the
    /// next render keeps the live document.
    /// </summary>
    bool FocusOut()
    {
        string md = DocumentMarkdownSerializer.Serialize(EditState.DocumentState.Document);
        InitialMarkDown = md;
        MDSetter(md);

        return false;
    }

    /// <summary>
    /// Document mode; when Getter is set it takes precedence over the markdown pair.
    /// </summary>
    Func<Document> Getter;
    Action<Document> Setter;

    const string JSCodeFile = "richdoc.js";

    /// <summary>
    /// Document-backed editor: every edit that yields a new document, and every toolbar format,
    /// pushes the document through setter right away.
    /// </summary>
    public static VNode Use(object key, Func<Document> getter, Action<Document> setter)
    {
        return new ComponentNode<Editor>(state =>
        {
            state.Getter = getter;
            state.Setter = setter;
            return state.Render().WithKey(key);
        }, key);
    }

    /// <summary>
    /// Compared by reference in Render to notice a document that differs from the one seen by the
    /// previous render.
    /// </summary>
    Document MostRecentDocument;

    public DocumentEngine DocEngine;
    public EditorState EditState;
    public VNode RenderedRootNode;

    /// <summary>
    /// Caret requested for the client after an edit or format; the next Render consumes it and
    /// clears it.
    /// </summary>
    public Selection? NextSelection;
    public bool ToolbarOpen;

    VNode Render()
    {
        Document doc = GetDocumentViaGetter();

        // A new document instance rebuilds the engine with an id provider starting one past the
        // highest id in the document, so nodes created by edits get fresh ids. EditState is kept
        // when it already holds this exact document, as when the setter hands back what HandleEdit
        // produced, so the current selection survives the round trip; otherwise the caret starts
        // at NodePos(0, 0).
        if (doc != MostRecentDocument)
        {
            MostRecentDocument = doc;
            DocumentIdProvider idProvider = new(DocumentIdAnalyzer.FindHighestId(doc) + 1);
            DocumentState newState = DocumentState.FromDocument(doc);
            DocEngine = new(idProvider);
            if (EditState == null || EditState.DocumentState.Document != doc)
            {
                EditState = new EditorState(newState, Selection.Cursor(new NodePos(0, 0)));
            }
        }

        // render view
        RenderedRootNode = RenderView(doc, EditorStyles.Content)
                                .WithRegisterJS(JSCode)
                                .WithOnData(HandleEdit)
                                .WithCustomAttributes(ContentEditable);

        // Runs after RenderedRootNode is rebuilt so the NodePos maps into the new tree. An anchor
        // that cannot be mapped falls back to the focus, and the request is dropped even when the
        // focus cannot be mapped.
        if (NextSelection is Selection sel)
        {
            VNodePos? focus = VNodePosFromNodePos(sel.Focus, RenderedRootNode);
            VNodePos? anchor = VNodePosFromNodePos(sel.Anchor, RenderedRootNode) ?? focus;
            if (focus.HasValue)
            {
                UIContext.SetSelection(focus.Value, anchor.Value);
            }

            NextSelection = null;
        }


        // The grip toggles ToolbarOpen; every toolbar button closes the toolbar before applying
        // its format.
        var VerticalGripIcon = NUI.DOM.Icon(ToolbarRenderer.Icons.GripVertical);
        var gripHandle = UI.React.DOM.Div(EditorStyles.Handle, 
                                () => ToolbarOpen = !ToolbarOpen, 
                                VerticalGripIcon);

        var toolbarNode = ToolbarOpen ? 
                            ToolbarRenderer.RenderToolbar(
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Heading1); }, ToolbarRenderer.Icons.Heading1),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Heading2); }, ToolbarRenderer.Icons.Heading2),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Heading3); }, ToolbarRenderer.Icons.Heading3),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Bold); }, ToolbarRenderer.Icons.Bold),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Italic); }, ToolbarRenderer.Icons.Italic),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.Underline); }, ToolbarRenderer.Icons.Underline),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.ListBullet); }, ToolbarRenderer.Icons.ListBullet),
                                new(null, () => { ToolbarOpen = false; ApplyFormat(InputType.ListNumbered); }, ToolbarRenderer.Icons.ListNumbered)
                            ) 
                            : null;

        // The overlay follows the editable root as its next sibling inside a relatively positioned
        // wrapper, which the sibling and focus-within rules in EditorStyles rely on.
        var toolOverlay = UI.React.DOM.Div(EditorStyles.ToolOverlay, toolbarNode, gripHandle);

        return UI.React.DOM.Div(NUI.Styles.Relative,
                        RenderedRootNode,
                        toolOverlay);
    }

    static VNode RenderView(Document doc, Style style)
    {
        return DocumentRenderer.Render(doc, style);
    }

    /// <summary>
    /// Markdown is parsed again only when it differs from the last markdown seen; otherwise the
    /// live document is returned, so edits not yet written back by FocusOut are kept. On the first
    /// call EditState is null, so it parses.
    /// </summary>
    Document GetDocumentViaGetter()
    {
        if (Getter != null)
        {
            return Getter();
        }

        string md = MDGetter();
        if (md == InitialMarkDown && EditState is not null)
        {
            return EditState.DocumentState.Document;
        }

        InitialMarkDown = md;
        return DocumentMarkdownSerializer.Deserialize(md, null);
    }

    /// <summary>
    /// Entry point for the client's data callback; the raw JSON is traced first, and malformed JSON
    /// surfaces as the InvalidOperationException from DeserializeData.
    /// </summary>
    public void HandleEdit(string jsonData)
    {
        Trace.WriteLine(jsonData);
        JSData data = DeserializeData(jsonData);
        HandleEdit(data);
    }

    /// <summary>
    /// Actions are applied in order, each transaction building on the EditState left by the
    /// previous one. Forward operations and normalization mappings are collected so that the
    /// client's target selection, which refers to the tree as it was before these edits, can be
    /// carried through every change afterwards.
    /// </summary>
    public void HandleEdit(JSData data)
    {
        if (data == null) return;

        Document oldDocument = EditState.DocumentState.Document;

        NodePos? newTargetAnchor = null;
        NodePos? newTargetPos = null;

        int? offsetDelta = null;
        int? anchorOffsetDelta = null;

        List<IDocumentOperation> operations = new();
        List<IReadOnlyDictionary<uint, (uint, int)>> containerIdMutations = new();

        // After an input action whose InputType is the enum default, the next input action uses
        // the engine's selection instead of resolving the paths it reports.
        bool reuseSelection = false;

        foreach (JSAction action in data.Actions)
        {
            switch (action?.Type)
            {
                case "input" or null:

                    // Input types that do not parse, ignoring case, are skipped without touching
                    // the state.
                    if (!Enum.TryParse<InputType>(action.InputType, true, out var inputType))
                    { 
                        continue;
                    }

                    bool isDefaultInputType = inputType == default(InputType);
                    Selection inputSelection = EditState.Selection;
                    if (!reuseSelection)
                    {
                        SelectionInfo sel = action.Selection;
                        NodePos? focus = PosFromNodePath(sel.FocusPath);
                        // If only one end of the reported selection resolves, it serves as both
                        // anchor and focus; if neither does, the engine's selection is kept.
                        NodePos? anchor = PosFromNodePath(sel.AnchorPath) ?? focus;
                        focus ??= anchor;
                        if (anchor.HasValue) inputSelection = new(anchor.Value, focus.Value);

                        SelectionInfo targetSel = action.TargetSelection;
                        if (targetSel != null)
                        {
                            newTargetPos = PosFromNodePath(targetSel.FocusPath);
                            newTargetAnchor = PosFromNodePath(targetSel.AnchorPath) ?? newTargetPos;


                            int textLen = action.Data.Length;


                            // The comparisons tell whether the source path lies in the same
                            // rendered node as the target (0), before it (-1) or after it (1);
                            // GetOffsetDelta turns that into a correction of the offset the engine
                            // ends up with.
                            var pathDelta = ComparePaths(sel.FocusPath, targetSel.FocusPath);
                            var anchorPathDelta = ComparePaths(sel.AnchorPath, targetSel.AnchorPath);

                            offsetDelta = GetOffsetDelta(pathDelta, focus, newTargetPos, textLen);
                            anchorOffsetDelta = GetOffsetDelta(anchorPathDelta, anchor, newTargetAnchor, textLen);
                        }
                    }

                    // The transaction returns a new state, which replaces EditState before the
                    // next action is read.
                    var transactionResult = DocEngine.ExecuteTransaction(EditState, new(inputType, inputSelection, action.Data));
                    operations.AddRange(transactionResult.ForwardOperations);
                    containerIdMutations.Add(transactionResult.NormalizationMapping);
                    EditState = transactionResult.NewState;
                    reuseSelection = isDefaultInputType;
                    break;
                // A selection action only moves the engine's selection and adds no operations, so
                // it neither changes the document nor affects the target transform below.
                case "selection":
                    if (action.Selection == null) continue;

                    NodePos? newSelcFocus = PosFromNodePath(action.Selection.FocusPath);
                    NodePos? newSelcAnchor = PosFromNodePath(action.Selection.AnchorPath) ?? newSelcFocus;

                    if (newSelcFocus != null)
                    {
                        Selection curSelec = new(newSelcAnchor.Value, newSelcFocus.Value);
                        var selecTransactionResult = DocEngine.ExecuteSelectionChange(EditState, curSelec);
                        EditState = selecTransactionResult.NewState;
                    }

                    break;
            }
        }

        // Reference comparison: the setter runs only when some transaction produced a new
        // document.
        Document newDocument = EditState.DocumentState.Document;
        if (newDocument != oldDocument && Setter != null)
        {
            Setter(newDocument);
        }

        Selection? newSelection = null;
        // The target selection is mapped through every operation in order, then through every
        // normalization mapping, so it lands in the post-edit document.
        if (newTargetPos != null)
        {
            newSelection = new(newTargetAnchor ?? newTargetPos.Value, newTargetPos.Value);
            foreach (var op in operations)
            {
                newSelection = SelectionTransformer.TransformSelection(newSelection.Value, op);
            }
            foreach (var mapping in containerIdMutations)
            {
                newSelection = PostOperationNormalizer.NormalizeSelection(newSelection.Value, mapping);
            }
        }

        Selection curSelection = EditState.Selection;
        newSelection = newSelection ?? curSelection;
        // The delta is added to the engine's current focus, not to the transformed target, and
        // replaces the focus chosen above. Example: typing "ab" at offset 4 with a target at
        // offset 6 in the same node gives 6 - (4 + 2) = 0, so the caret stays where the engine put
        // it after the insert.
        if (offsetDelta != null)
        {
            Selection sel = newSelection.Value;
            NodePos focusPos = curSelection.Focus;
            focusPos.Offset = curSelection.Focus.Offset + offsetDelta.Value;
            sel.Focus = focusPos;
            newSelection = sel;
        }
        if (anchorOffsetDelta != null)
        {
            Selection sel = newSelection.Value;
            NodePos anchorPos = curSelection.Anchor;
            anchorPos.Offset = curSelection.Anchor.Offset + anchorOffsetDelta.Value;
            sel.Anchor = anchorPos;
            newSelection = sel;
        }

        // A selection is queued for the client only when the document or the selection changed.
        if (newDocument != oldDocument || newSelection != curSelection)
        {
            Trace.WriteLine($"send sel {newSelection} to client");
            NextSelection = newSelection;
        }
    }

    /// <summary>
    /// Bold, italic and underline need a range and do nothing on a collapsed selection, while
    /// headings and lists apply at a bare caret. The setter receives the resulting document even
    /// when the transaction left it unchanged.
    /// </summary>
    void ApplyFormat(InputType formatType)
    {
        Selection sel = EditState.Selection;

        bool isBlockType = formatType is InputType.Heading1 
                                      or InputType.Heading2
                                      or InputType.Heading3;

        bool isListType = formatType is InputType.ListBullet or InputType.ListNumbered;

        if (sel.IsCollapsed && !isBlockType && !isListType)
        {
            return;
        }

        var result = DocEngine.ExecuteTransaction(EditState, new(formatType, sel, null));
        EditState = result.NewState;
        Document newDoc = EditState.DocumentState.Document;

        if (Setter != null)
        {
            Setter(newDoc);
        }

        if (result.NewState.Selection != sel)
        {
            NextSelection = result.NewState.Selection;
        }
    }

    /// <summary>
    /// Reads the file afresh on each call, so edits to the file take effect the next time
    /// DebugJSPath is set.
    /// </summary>
    static string LoadDebugJSCode()
    {
        if (!string.IsNullOrEmpty(DebugJSPath))
        {
            Trace.WriteLine("load " + DebugJSPath);
            return File.ReadAllText(DebugJSPath);
        }
        return null;
    }

    public static JSData DeserializeData(string actionsJson)
    {
        try
        {
            return JsonSerializer.Deserialize<JSData>(actionsJson, JsonOptions);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to deserialize actions: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Compares two paths index by index, leaving out the last entry of the shorter path, so a
    /// trailing character offset never decides the result. It returns null when either path is
    /// empty and 0 for single-entry paths. Example: [0, 2, 5] against [0, 3, 1] compares 0 with 0,
    /// then 2 with 3, and returns -1.
    /// </summary>
    public static int? ComparePaths(int[] path1, int[] path2)
    {
        int minLength = Math.Min(path1.Length, path2.Length) - 1;
        if (minLength < 0) return null;

        for (int i = 0; i < minLength; i++)
        {
            int index1 = path1[i];
            int index2 = path2[i];

            int comparison = index1.CompareTo(index2);

            if (comparison != 0)
            {
                return comparison; // path1 > path2 if 1, path1 < path2 if -1
            }
        }

        return 0;
    }

    /// <summary>
    /// Walks root's Children with every index but the last and returns the node reached, with the
    /// last index as its offset; [1, 0, 7] yields child 0 of child 1 with offset 7. An out-of-range
    /// index returns (null, 0).
    /// </summary>
    public static (VNode node, int index) NodeFromPath(VNode root, int[] indices)
    {
        VNode current = root;

        // Iterate through path, stopping before the last element
        foreach (int index in indices[0..^1])
        {
            // Path is out of bounds
            if (index < 0 || index >= current.Children.Length)
            {
                return default;
            }

            // Move to the next child
            current = current.Children[index];
        }

        // Return the last node found in the path and the last index
        int offset = indices[^1];

        return (current, offset);
    }

    /// <summary>
    /// Adds the path's offset to the NodePos in the reached node's Meta: Meta at NodeId 7, offset
    /// 10 with path [0, 1, 3] gives NodeId 7, offset 13. It returns null when the path leaves the
    /// tree or the node carries no NodePos.
    /// </summary>
    public NodePos? PosFromNodePath(int[] path)
    {
        var (node, index) = NodeFromPath(RenderedRootNode, path);

        if (node?.Meta is not NodePos pos)
        {
            return null;
        }

        pos.Offset += index;

        return pos;
    }

    /// <summary>
    /// Reverse of PosFromNodePath: children are searched last to first, so among siblings of the
    /// same node the last one starting at or before the offset wins. The root's own Meta is not
    /// checked, and null comes back when nothing matches.
    /// </summary>
    public int[] NodePathAndOffsetFromPos(NodePos pos)
    {
        List<int> path = new();

        bool getPathOfNode(VNode node)
        {
            if (node?.Children is { } children)
            {
                int index = children.Length;
                while (--index >= 0)
                {
                    var child = children[index];

                    if (child.Meta is NodePos pos2)
                    {
                        if (pos2.NodeId == pos.NodeId && pos2.Offset <= pos.Offset)
                        {
                            // The path is built deepest first, with the offset at the front and
                            // child indices appended as the recursion unwinds; the final Reverse
                            // turns [offset, 2, 0] into [0, 2, offset], root to leaf with the
                            // offset last.
                            var offset = pos.Offset - pos2.Offset;
                            path.Insert(0, offset);
                            path.Add(index);
                            return true;
                        }
                    }
                    if (getPathOfNode(child))
                    {
                        path.Add(index);
                        return true;
                    }
                }
            }

            return false;
        }

        getPathOfNode(RenderedRootNode);


        if (path.Count <= 0)
        {
            return null;
        }
        else
        {
            path.Reverse();
            return path.ToArray();
        }
    }

    /// <summary>
    /// Returns the node whose Meta has the same NodeId and starts at or before the offset, with the
    /// offset made relative to it. A node is tested before its children and children last to first,
    /// so a matching ancestor beats its descendants and a later sibling beats an earlier one.
    /// Example: for NodeId 3 at offset 12, siblings starting at 0 and 10 give the second with
    /// offset 2.
    /// </summary>
    public static VNodePos? VNodePosFromNodePos(NodePos pos, VNode node)
    {
        if (node.Meta is NodePos nodePos)
        {
            if (nodePos.NodeId == pos.NodeId && nodePos.Offset <= pos.Offset)
            {
                int off = pos.Offset - nodePos.Offset;
                return new(node, off);
            }
        }

        if (node?.Children is { } children)
        {
            int index = children.Length;
            while (--index >= 0)
            {
                var child = children[index];
                var vnodePos = VNodePosFromNodePos(pos, child);
                if (vnodePos != null)
                {
                    return vnodePos;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gives a correction for the engine's resulting offset, or null when none applies: a missing
    /// value, different nodes, or a source path after the target. With equal paths the target is
    /// measured from the end of the inserted text, and a target before the start gives null; with
    /// the source before the target it is measured from the start. Example: start 5, text length 3,
    /// target 10 on equal paths gives 10 - 8 = 2.
    /// </summary>
    public static int? GetOffsetDelta(int? pathDelta, NodePos? focus, NodePos? target, int textLen)
    {
        if (pathDelta is not int idxDiff || focus is not NodePos f || target is not NodePos t)
        {
            return null;
        }

        if (f.NodeId != t.NodeId)
        {
            return null;
        }

        int startOff = f.Offset;
        int endOff = startOff + textLen;

        if (idxDiff > 0)
        {
            return null;
        }

        int targetOff = t.Offset;
        if (idxDiff == 0)
        {
            if (targetOff < startOff)
            {
                return null;
            }
            return targetOff - endOff;
        }

        return targetOff - startOff;
    }

    // --- test support ---

    /// <summary>
    /// Renders the current DocumentState into RenderedRootNode,
    /// without requiring a DOM or a getter.
    /// Used by structural edit tests; doesn't need the Editor to be mounted.
    /// </summary>
    public void RenderForTest()
    {
        var doc = EditState.DocumentState.Document;
        MostRecentDocument = doc;
        RenderedRootNode = RenderView(doc, style: null);
    }

    /// <summary>
    /// Builds a headless Editor instance with the supplied initial state.
    /// The Editor's DocEngine and DOM render tree match
    /// what `Editor.Use(...).Render()` would produce.
    /// </summary>
    public static Editor CreateForTest(EditorState initialState)
    {
        var doc = initialState.DocumentState.Document;
        var idProvider = new DocumentIdProvider(
            DocumentIdAnalyzer.FindHighestId(doc) + 1);
        var engine = new DocumentEngine(idProvider);
        // No getter or setter is attached, so edits on this instance update only EditState.
        var ed = new Editor
        {
            EditState = initialState,
            DocEngine = engine,
            MostRecentDocument = doc
        };
        ed.RenderForTest();
        return ed;
    }
}
