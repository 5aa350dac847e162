// window.jalrafen: the page helpers the Blazor UI calls through IJSRuntime ("jalrafen.*").
// Loaded by the host page as a plain script, before Blazor starts.
(function () {
    'use strict';

    const THEME_KEY = 'jalrafen.theme';
    const PREF_PREFIX = 'jalrafen.pref.';
    const PRINT_ID = 'an-print';

    function read(key) {
        try { return localStorage.getItem(key); } catch { return null; }
    }

    function write(key, value) {
        try {
            if (value === null || value === undefined) localStorage.removeItem(key);
            else localStorage.setItem(key, String(value));
        } catch { /* storage disabled: the choice lasts for this page only */ }
    }

    function esc(text) {
        return String(text ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
    }

    // ── Theme: "light", "dark" or "system" (follows the OS through prefers-color-scheme) ──
    function applyTheme(mode) {
        document.documentElement.setAttribute('data-theme', mode === 'light' || mode === 'dark' ? mode : 'system');
    }

    const theme = {
        get() {
            const mode = read(THEME_KEY);
            return mode === 'light' || mode === 'dark' ? mode : 'system';
        },
        set(mode) {
            mode = mode === 'light' || mode === 'dark' ? mode : 'system';
            write(THEME_KEY, mode);
            applyTheme(mode);
        },
    };
    applyTheme(theme.get());

    // ── Preferences remembered per browser ──
    const prefs = {
        get: key => read(PREF_PREFIX + key),
        set: (key, value) => write(PREF_PREFIX + key, value),
    };

    // ── Clipboard ──
    function copyWithSelection(text) {
        const area = document.createElement('textarea');
        area.value = text;
        area.setAttribute('readonly', '');
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        let ok = false;
        try { ok = document.execCommand('copy'); } catch { ok = false; }
        area.remove();
        return ok;
    }

    async function copy(text) {
        text = String(text ?? '');
        try {
            await navigator.clipboard.writeText(text);
        } catch {
            if (!copyWithSelection(text)) throw new Error('The clipboard is not available.');
        }
    }

    // ── Downloads ──
    function save(fileName, blob) {
        const url = URL.createObjectURL(blob);
        const link = document.createElement('a');
        link.href = url;
        link.download = fileName || 'download';
        link.style.display = 'none';
        document.body.appendChild(link);
        link.click();
        link.remove();
        setTimeout(() => URL.revokeObjectURL(url), 60000);
    }

    function textType(fileName) {
        const ext = String(fileName || '').split('.').pop().toLowerCase();
        return ({ md: 'text/markdown', html: 'text/html', csv: 'text/csv', json: 'application/json' }[ext] || 'text/plain') + ';charset=utf-8';
    }

    const download = (fileName, content, mime) => save(fileName, new Blob([content ?? ''], { type: mime || textType(fileName) }));
    const downloadBytes = (fileName, bytes, mime) => save(fileName, new Blob([bytes], { type: mime || 'application/octet-stream' }));

    function downloadBase64(fileName, base64, mime) {
        const raw = atob(base64 || '');
        const bytes = new Uint8Array(raw.length);
        for (let i = 0; i < raw.length; i++) bytes[i] = raw.charCodeAt(i);
        downloadBytes(fileName, bytes, mime);
    }

    // ── Mail ──
    const mentionHtml = m => m && m.text ? `<p class="an-print-mention">${m.url ? `<a href="${esc(m.url)}">${esc(m.text)}</a>` : esc(m.text)}</p>` : '';
    const mentionText = m => m && m.text ? `\n\n${m.text}${m.url ? ' ' + m.url : ''}` : '';

    // Puts the rich preview (HTML with a plain-text twin) on the clipboard; false when refused.
    async function copyPreview(title, html, plainText, mention) {
        const richHtml = `<h2>${esc(title)}</h2>${html || ''}${mentionHtml(mention)}`;
        const text = `${title || ''}\n\n${plainText || ''}${mentionText(mention)}`;
        try {
            await navigator.clipboard.write([new ClipboardItem({
                'text/html': new Blob([richHtml], { type: 'text/html' }),
                'text/plain': new Blob([text], { type: 'text/plain' }),
            })]);
            return true;
        } catch {
            return false;
        }
    }

    function openMail(href) {
        const link = document.createElement('a');
        link.href = href;
        link.style.display = 'none';
        document.body.appendChild(link);
        link.click();
        link.remove();
    }

    // ── Print view and note files: the note with its marking, watermark, foot and mention ──
    // marking: { level (colour name), message, foot, name, watermark } or null
    function noteBody(title, html, mention, marking) {
        const cls = marking ? ` an-cls-${esc(marking.level)}` : '';
        const head = marking ? `<div class="an-print-marking${cls}">${esc(marking.message || marking.name)}</div>` : '';
        const foot = [marking && marking.foot ? esc(marking.foot) : '', mentionHtml(mention)].filter(Boolean).join('');
        const mark = marking && marking.watermark ? `<div class="an-print-watermark" aria-hidden="true">${esc(marking.name)}</div>` : '';
        // Table head and foot rows repeat on every printed page.
        return `${mark}<table class="an-print-frame"><thead><tr><td>${head}</td></tr></thead>`
            + `<tfoot><tr><td><div class="an-print-foot">${foot}</div></td></tr></tfoot>`
            + `<tbody><tr><td><h1 class="an-print-title">${esc(title)}</h1><article class="an-md">${html || ''}</article></td></tr></tbody></table>`;
    }

    let titleBeforePrint = null;

    function cleanup() {
        document.getElementById(PRINT_ID)?.remove();
        document.body.classList.remove('an-printing');
        if (titleBeforePrint !== null) { document.title = titleBeforePrint; titleBeforePrint = null; }
    }

    const print = {
        prepare(title, html, mention, marking) {
            cleanup();
            const portal = document.createElement('div');
            portal.id = PRINT_ID;
            portal.className = 'an-print';
            portal.innerHTML = noteBody(title, html, mention, marking);
            document.body.appendChild(portal);
            document.body.classList.add('an-printing');
            // The browser offers the page title as the PDF's file name.
            titleBeforePrint = document.title;
            document.title = title || document.title;
        },
        run() {
            window.addEventListener('afterprint', cleanup, { once: true });
            window.print();
        },
        cleanup,
    };

    const FILE_STYLE = `body{font:15px/1.55 system-ui,"Segoe UI",Roboto,sans-serif;color:#1b1f24;margin:2rem auto;max-width:48rem;padding:0 1rem}
table.an-print-frame{width:100%;border-collapse:collapse}.an-print-marking{font-weight:700;text-align:center;padding:.3rem;border:2px solid currentColor;border-radius:4px;margin-bottom:1rem}
.an-print-foot{color:#555;font-size:12px;margin-top:1.5rem;border-top:1px solid #ccc;padding-top:.4rem}.an-print-watermark{position:fixed;inset:0;display:flex;align-items:center;justify-content:center;font-size:6rem;font-weight:700;color:rgba(0,0,0,.06);transform:rotate(-30deg);pointer-events:none}
.an-md table{border-collapse:collapse}.an-md th,.an-md td{border:1px solid #ccc;padding:.25rem .5rem}.an-md pre{background:#f4f5f7;padding:.6rem;overflow:auto}.an-md img{max-width:100%}
.an-cls-green{color:#1f7a3d}.an-cls-blue{color:#1d5fbf}.an-cls-orange{color:#b35c00}.an-cls-red{color:#b3261e}.an-cls-purple{color:#6d3fc0}.an-cls-gray{color:#5b6270}`;

    function noteHtml(title, html, mention, marking) {
        return `<!DOCTYPE html>\n<html lang="${esc(document.documentElement.lang || 'fr')}"><head><meta charset="utf-8">`
            + `<meta name="viewport" content="width=device-width, initial-scale=1"><title>${esc(title)}</title><style>${FILE_STYLE}</style></head>`
            + `<body>${noteBody(title, html, mention, marking)}</body></html>\n`;
    }

    // ── A small text PDF writer: Helvetica, A4, wrapped lines, no images ──
    // Helvetica advance widths (1/1000 em) for ASCII 32..126; other characters count as 556.
    const HELV = [278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584];
    // WinAnsiEncoding bytes for the characters outside Latin-1 that notes commonly hold.
    const WIN = { '€': 128, '‚': 130, '„': 132, '…': 133, '‹': 139, 'Œ': 140, '‘': 145, '’': 146, '“': 147, '”': 148, '•': 149, '–': 150, '—': 151, '™': 153, '›': 155, 'œ': 156, 'Ÿ': 159 };
    const COLORS = { green: '0.12 0.48 0.24', blue: '0.11 0.37 0.75', orange: '0.7 0.36 0', red: '0.7 0.15 0.12', purple: '0.43 0.25 0.75', gray: '0.36 0.38 0.44' };

    const charWidth = (c, size) => (c.charCodeAt(0) >= 32 && c.charCodeAt(0) <= 126 ? HELV[c.charCodeAt(0) - 32] : 556) * size / 1000;
    const textWidth = (s, size) => [...s].reduce((w, c) => w + charWidth(c, size), 0);

    function pdfString(s) {
        let out = '(';
        for (const c of s) {
            const code = WIN[c] ?? (c.charCodeAt(0) < 256 ? c.charCodeAt(0) : 63);
            if (c === '(' || c === ')' || c === '\\') out += '\\' + c;
            else if (code < 32 || code > 126) out += '\\' + code.toString(8).padStart(3, '0');
            else out += String.fromCharCode(code);
        }
        return out + ')';
    }

    // Turns the rendered note into blocks of text: { text, size, bold, mono, indent, gap, rule }.
    function blocks(html) {
        const doc = new DOMParser().parseFromString(`<body>${html || ''}</body>`, 'text/html');
        const out = [];
        const inline = node => {
            if (node.nodeType === 3) return node.nodeValue.replace(/\s+/g, ' ');
            if (node.nodeName === 'BR') return '\n';
            if (node.nodeName === 'IMG') return node.alt ? `[${node.alt}]` : '';
            if (node.nodeName === 'INPUT' && node.type === 'checkbox') return node.checked ? '[x] ' : '[ ] ';
            if (node.nodeName === 'UL' || node.nodeName === 'OL') return '';
            return [...node.childNodes].map(inline).join('');
        };
        const walk = (node, indent) => {
            for (const el of node.children) {
                const tag = el.nodeName;
                if (/^H[1-6]$/.test(tag)) out.push({ text: inline(el).trim(), size: [18, 15, 13, 12, 11, 11][tag[1] - 1], bold: true, indent, gap: 8 });
                else if (tag === 'P') out.push({ text: inline(el).trim(), size: 11, indent, gap: 6 });
                else if (tag === 'PRE') el.textContent.replace(/\n$/, '').split('\n').forEach((line, i) => out.push({ text: line, size: 9.5, mono: true, indent: indent + 10, gap: i ? 0 : 4, raw: true }));
                else if (tag === 'UL' || tag === 'OL') {
                    [...el.children].forEach((li, i) => {
                        out.push({ text: (tag === 'OL' ? `${(el.start || 1) + i}. ` : '• ') + inline(li).trim(), size: 11, indent: indent + 12, gap: 2 });
                        for (const sub of li.children) if (sub.nodeName === 'UL' || sub.nodeName === 'OL') walk({ children: [sub] }, indent + 12);
                    });
                }
                else if (tag === 'BLOCKQUOTE') walk(el, indent + 16);
                else if (tag === 'TABLE') el.querySelectorAll('tr').forEach(tr => out.push({ text: [...tr.children].map(td => inline(td).trim()).join('  |  '), size: 10, bold: tr.parentNode.nodeName === 'THEAD', indent, gap: 2 }));
                else if (tag === 'HR') out.push({ rule: true, indent, gap: 6 });
                else if (el.children.length) walk(el, indent);
                else if (el.textContent.trim()) out.push({ text: inline(el).trim(), size: 11, indent, gap: 6 });
            }
        };
        walk(doc.body, 0);
        return out;
    }

    function wrapLine(text, size, width) {
        const lines = [];
        for (const para of text.split('\n')) {
            let line = '';
            for (const word of para.split(/(\s+)/)) {
                if (line && textWidth(line + word, size) > width && word.trim()) { lines.push(line.trimEnd()); line = word.trimStart(); }
                else line += word;
                while (textWidth(line, size) > width) { // a word longer than the line
                    let cut = line.length - 1;
                    while (cut > 1 && textWidth(line.slice(0, cut), size) > width) cut--;
                    lines.push(line.slice(0, cut)); line = line.slice(cut);
                }
            }
            lines.push(line.trimEnd());
        }
        return lines;
    }

    function notePdf(title, html, mention, marking) {
        const W = 595.28, H = 841.89, M = 56, TOP = H - M - (marking ? 24 : 0), BOTTOM = M + 30;
        const pages = [];
        let ops = null, y = 0;
        const newPage = () => { ops = []; pages.push(ops); y = TOP; };
        const text = (s, x, yy, size, font) => ops.push(`BT /${font} ${size} Tf ${x.toFixed(2)} ${yy.toFixed(2)} Td ${pdfString(s)} Tj ET`);
        const place = (b) => {
            const size = b.size || 11, lead = size * 1.35, width = W - 2 * M - b.indent;
            if (b.rule) { y -= b.gap; ops.push(`0.7 G ${M + b.indent} ${y.toFixed(2)} m ${W - M} ${y.toFixed(2)} l S 0 G`); y -= b.gap; return; }
            y -= b.gap || 0;
            const perLine = Math.max(1, Math.floor(width / (size * 0.6))); // Courier: 600/1000 em a character
            const lines = b.raw ? (b.text.replace(/\t/g, '    ').match(new RegExp(`.{1,${perLine}}`, 'g')) || ['']) : wrapLine(b.text, size, width);
            for (const line of lines) {
                if (y - lead < BOTTOM) newPage();
                y -= lead;
                text(line, M + b.indent, y, size, b.mono ? 'F3' : b.bold ? 'F2' : 'F1');
            }
        };
        newPage();
        place({ text: title || '', size: 20, bold: true, indent: 0, gap: 0 });
        y -= 6;
        for (const b of blocks(html)) place(b);
        if (mention && mention.text) place({ text: mention.text + (mention.url ? ' ' + mention.url : ''), size: 9, indent: 0, gap: 14 });

        // Marking, watermark and foot on every page.
        pages.forEach((page, i) => {
            ops = page;
            if (marking) {
                const label = marking.message || marking.name || '';
                const colour = COLORS[marking.level] || '0 0 0';
                ops.unshift(`${colour} rg`, `BT /F2 11 Tf ${((W - textWidth(label, 11)) / 2).toFixed(2)} ${(H - M + 4).toFixed(2)} Td ${pdfString(label)} Tj ET`, '0 g');
                if (marking.watermark && marking.name) ops.unshift(`q 0.92 g BT /F2 64 Tf 0.866 0.5 -0.5 0.866 ${(W / 2 - textWidth(marking.name, 64) * 0.433).toFixed(2)} ${(H / 2 - textWidth(marking.name, 64) * 0.25).toFixed(2)} Tm ${pdfString(marking.name)} Tj ET Q`);
            }
            const foot = [marking && marking.foot, `${i + 1} / ${pages.length}`].filter(Boolean).join('   ·   ');
            ops.push('0.4 g', `BT /F1 8 Tf ${M} ${M - 10} Td ${pdfString(foot)} Tj ET`, '0 g');
        });

        // Objects: 1 catalog, 2 pages, 3-5 fonts, 6 info, then a page and its content per page.
        const objects = [];
        const kids = pages.map((_, i) => `${7 + i * 2} 0 R`).join(' ');
        objects.push('<< /Type /Catalog /Pages 2 0 R >>');
        objects.push(`<< /Type /Pages /Kids [${kids}] /Count ${pages.length} >>`);
        for (const font of ['Helvetica', 'Helvetica-Bold', 'Courier']) objects.push(`<< /Type /Font /Subtype /Type1 /BaseFont /${font} /Encoding /WinAnsiEncoding >>`);
        objects.push(`<< /Title ${pdfString(title || '')} /Producer (JalraFen) >>`);
        pages.forEach((page, i) => {
            const stream = page.join('\n');
            objects.push(`<< /Type /Page /Parent 2 0 R /MediaBox [0 0 ${W} ${H}] /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents ${8 + i * 2} 0 R >>`);
            objects.push(`<< /Length ${stream.length} >>\nstream\n${stream}\nendstream`);
        });
        let pdf = '%PDF-1.4\n';
        const offsets = objects.map((body, i) => { const at = pdf.length; pdf += `${i + 1} 0 obj\n${body}\nendobj\n`; return at; });
        const xref = pdf.length;
        pdf += `xref\n0 ${objects.length + 1}\n0000000000 65535 f \n` + offsets.map(o => `${String(o).padStart(10, '0')} 00000 n \n`).join('');
        pdf += `trailer\n<< /Size ${objects.length + 1} /Root 1 0 R /Info 6 0 R >>\nstartxref\n${xref}\n%%EOF\n`;
        // Every character above is ASCII (pdfString escapes the rest), so one char is one byte.
        return Uint8Array.from(pdf, c => c.charCodeAt(0));
    }

    window.jalrafen = {
        theme,
        prefs,
        copy,
        download,
        downloadBytes,
        downloadBase64,
        mail: { copyPreview, open: openMail },
        print,
        noteFile: { html: noteHtml, pdf: notePdf },
    };
})();
