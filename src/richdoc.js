// RichDoc's page script, called as fn(element, send) for each editor element after every update.
// It turns beforeinput into "input" actions and selection changes into "selection" actions, with
// paths of child indices from the editor element down and a character offset last, and sends
// them in batches through send. It keeps no copy of the document.
(function (element, send) {
  if (element.richDocAttached) return;
  element.richDocAttached = true;
  let queue = [], sending = false, lastReported = null;

  // [block, span, offset]: the child index at each level to the element holding the text, then
  // the offset in it. A caret on an element is first moved into the child at that offset.
  function path(node, offset) {
    if (!node || !element.contains(node)) return null;
    while (node.nodeType === 1 && node.childNodes.length) {
      if (offset < node.childNodes.length) {
        node = node.childNodes[offset];
        offset = 0;
      } else {
        node = node.lastChild;
        offset = node.nodeType === 3 ? node.length : node.childNodes.length || 1;
      }
    }
    const indices = [];
    for (let el = node.nodeType === 3 ? node.parentNode : node; el !== element; el = el.parentNode) {
      indices.unshift(Array.prototype.indexOf.call(el.parentNode.childNodes, el));
    }
    return indices.length ? indices.concat(offset) : null;
  }

  function currentSelection() {
    const s = getSelection();
    if (!s.rangeCount) return null;
    const anchorPath = path(s.anchorNode, s.anchorOffset), focusPath = path(s.focusNode, s.focusOffset);
    return anchorPath || focusPath ? { anchorPath: anchorPath || focusPath, focusPath: focusPath || anchorPath } : null;
  }

  // Actions wait while a batch is on its way and go together in the next one. Each takes the
  // selection when its batch goes (its own when the caret has left the editor by then), so an
  // action that waited starts where the page update left the caret; a selection that moved goes
  // as a selection action when no input carries it. The editor carries its own caret on only
  // after typed text, so a batch ends after any other input.
  function flush() {
    if (sending) return;
    const selection = currentSelection(), reported = JSON.stringify(selection);
    const count = queue.findIndex(action => action.inputType !== 'insertText') + 1 || queue.length;
    const actions = queue.splice(0, count).map(action => Object.assign(action, { selection: selection || action.selection }))
      .filter(action => action.selection);
    if (!actions.length && selection && reported !== lastReported) {
      actions.push({ ts: Date.now(), type: 'selection', selection });
    }
    if (!actions.length) return;
    lastReported = reported;
    sending = true;
    send(JSON.stringify({ actions })).finally(() => {
      sending = false;
      flush();
    });
  }

  element.addEventListener('beforeinput', e => {
    e.preventDefault();
    queue.push({ ts: Date.now(), type: 'input', inputType: e.inputType, data: e.data, selection: currentSelection() });
    flush();
  });

  document.addEventListener('selectionchange', function onSelectionChange() {
    if (!element.isConnected) return document.removeEventListener('selectionchange', onSelectionChange);
    flush();
  });
})
