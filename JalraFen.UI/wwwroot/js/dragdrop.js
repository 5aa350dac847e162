// Drag and drop inside one DragDropScope (imported as an ES module): elements with data-drag
// (an id, data-drag-label for the drag image) are dropped on elements with data-drop (a binder
// id, "" for no binder, or a task status), and DragDropScope.Drop(drag, drop) is called.
export function attach(root, dotNetRef) {
    let dragged = null;
    let over = null;

    const source = e => e.target instanceof Element ? e.target.closest('[data-drag]') : null;
    const target = e => {
        const t = dragged !== null && e.target instanceof Element ? e.target.closest('[data-drop]') : null;
        return t && root.contains(t) ? t : null;
    };
    const highlight = t => {
        if (over === t) return;
        over?.classList.remove('an-drop-over');
        over = t;
        over?.classList.add('an-drop-over');
    };

    // Sources carry no draggable attribute of their own: it is set on every data-drag element,
    // and again whenever the page renders new ones.
    const mark = () => root.querySelectorAll('[data-drag]').forEach(el => { el.draggable = true; });
    const observer = new MutationObserver(mark);
    observer.observe(root, { childList: true, subtree: true, attributes: true, attributeFilter: ['data-drag'] });
    mark();
    const onDragStart = e => {
        const s = source(e);
        if (!s) return;
        dragged = s.getAttribute('data-drag');
        s.classList.add('an-dragging');
        e.dataTransfer.effectAllowed = 'move';
        e.dataTransfer.setData('text/plain', s.getAttribute('data-drag-label') || dragged);
        const label = s.getAttribute('data-drag-label');
        if (label) {
            const ghost = document.createElement('div');
            ghost.className = 'an-drag-ghost';
            ghost.textContent = label;
            document.body.appendChild(ghost);
            e.dataTransfer.setDragImage(ghost, 12, 12);
            setTimeout(() => ghost.remove(), 0);
        }
    };
    const onDragOver = e => {
        const t = target(e);
        highlight(t);
        if (!t) return;
        e.preventDefault();
        e.dataTransfer.dropEffect = 'move';
    };
    const onDragLeave = e => { if (over && !over.contains(e.relatedTarget)) highlight(null); };
    const onDragEnd = () => {
        root.querySelectorAll('.an-dragging').forEach(el => el.classList.remove('an-dragging'));
        highlight(null);
        dragged = null;
    };
    const onDrop = e => {
        const t = target(e);
        if (!t) return;
        e.preventDefault();
        const drag = dragged;
        onDragEnd();
        dotNetRef.invokeMethodAsync('Drop', drag, t.getAttribute('data-drop') || '');
    };

    const events = { dragstart: onDragStart, dragover: onDragOver, dragleave: onDragLeave, dragend: onDragEnd, drop: onDrop };
    for (const [name, handler] of Object.entries(events)) root.addEventListener(name, handler);
    return {
        dispose() {
            observer.disconnect();
            for (const [name, handler] of Object.entries(events)) root.removeEventListener(name, handler);
        },
    };
}
