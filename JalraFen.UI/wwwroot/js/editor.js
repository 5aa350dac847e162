// Markdown textarea helpers for NoteEditor and TemplateEditor (imported as an ES module).
// Every edit goes through insertText so the browser keeps its undo history and raises the
// "input" event Blazor binds the content to.

const MAX_IMAGE_BYTES = 10 * 1024 * 1024;

function replace(textarea, start, end, text, selStart, selEnd) {
    if (textarea.readOnly || textarea.disabled) return;
    textarea.focus();
    textarea.setSelectionRange(start, end);
    if (!document.execCommand('insertText', false, text)) {
        textarea.setRangeText(text, start, end, 'end');
        textarea.dispatchEvent(new Event('input', { bubbles: true }));
    }
    textarea.setSelectionRange(selStart, selEnd);
}

// Ctrl/Cmd + B, I, K, S and Enter go back to NoteEditor.OnShortcut. Null when the textarea left
// the page before the call came (a shared note turning read-only shows only the preview).
export function attach(textarea, dotNetRef) {
    if (!textarea) return null;
    const onKeyDown = e => {
        if (!(e.ctrlKey || e.metaKey) || e.altKey || e.shiftKey) return;
        const key = e.key === 'Enter' ? 'enter' : e.key.toLowerCase();
        if (!['b', 'i', 'k', 's', 'enter'].includes(key)) return;
        e.preventDefault();
        dotNetRef.invokeMethodAsync('OnShortcut', key);
    };
    textarea.addEventListener('keydown', onKeyDown);
    return { dispose: () => textarea.removeEventListener('keydown', onKeyDown) };
}

// Too narrow for the source and the preview side by side.
export function isNarrow() {
    return window.matchMedia('(max-width: 900px)').matches;
}

export function getSelection(textarea) {
    return { start: textarea.selectionStart, end: textarea.selectionEnd, focused: document.activeElement === textarea };
}

export function setSelection(textarea, start, end, focused) {
    textarea.setSelectionRange(start, end);
    if (focused) textarea.focus();
}

// Wraps the selection in before/after; with no selection, the placeholder is inserted and selected.
export function wrap(textarea, before, after, placeholder) {
    const { selectionStart: start, selectionEnd: end, value } = textarea;
    const inner = start === end ? (placeholder || '') : value.slice(start, end);
    const from = start + before.length;
    replace(textarea, start, end, before + inner + after, inner ? from : from + after.length, from + inner.length + (inner ? 0 : after.length));
}

// Puts the prefix ("# ", "- ", "> "...) or "1. ", "2. "... in front of every selected line.
export function prefixLines(textarea, prefix, numbered) {
    const { selectionStart, selectionEnd, value } = textarea;
    const start = selectionStart === 0 ? 0 : value.lastIndexOf('\n', selectionStart - 1) + 1;
    let end = value.indexOf('\n', selectionEnd > selectionStart && value[selectionEnd - 1] === '\n' ? selectionEnd - 1 : selectionEnd);
    if (end < 0) end = value.length;
    const lines = value.slice(start, end).split('\n').map((line, i) => (numbered ? `${i + 1}. ` : prefix) + line);
    const text = lines.join('\n');
    replace(textarea, start, end, text, start + text.length, start + text.length);
}

// Inserts the block as its own paragraph at the caret. cursorOffset is counted from the start
// of the block; -1 puts the caret after it.
export function insertBlock(textarea, block, cursorOffset) {
    const { selectionStart: start, selectionEnd: end, value } = textarea;
    const before = value.slice(0, start);
    const lead = before === '' || before.endsWith('\n\n') ? '' : before.endsWith('\n') ? '\n' : '\n\n';
    const after = value.slice(end);
    const trail = after.startsWith('\n\n') ? '' : after.startsWith('\n') ? '\n' : '\n\n';
    const at = start + lead.length + (cursorOffset >= 0 ? cursorOffset : block.length + trail.length);
    replace(textarea, start, end, lead + block + trail, at, at);
}

// Opens the file picker; each image goes to OnImageAdded(name, bytes), or to
// OnImageRejected(name) when larger than the limit.
export function pickImages(dotNetRef, maxBytes) {
    const limit = maxBytes || MAX_IMAGE_BYTES;
    const input = document.createElement('input');
    input.type = 'file';
    input.accept = 'image/png,image/jpeg,image/gif,image/webp';
    input.multiple = true;
    input.addEventListener('change', async () => {
        for (const file of input.files) {
            if (file.size > limit) await dotNetRef.invokeMethodAsync('OnImageRejected', file.name);
            else await dotNetRef.invokeMethodAsync('OnImageAdded', file.name, new Uint8Array(await file.arrayBuffer()));
        }
    });
    input.click();
}
