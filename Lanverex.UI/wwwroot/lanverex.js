// Lanverex UI browser helpers, imported by the components as an ES module
// ("./_content/Lanverex.UI/lanverex.js"). The host page may also load it as a module so that
// window.lanverexPrint is there before the first print.

export function focus(selector) {
    const el = document.querySelector(selector);
    if (el) { el.focus(); if (el.select) el.select(); }
}

export function reveal(selector) {
    const el = document.querySelector(selector);
    if (el) el.scrollIntoView({ block: 'nearest' });
}

// Scrolls to the preferred element when present, else to the last one matching the selector.
export function revealLast(selector, preferred) {
    const el = (preferred && document.querySelector(preferred)) || [...document.querySelectorAll(selector)].pop();
    if (el) el.scrollIntoView({ block: 'nearest' });
}

// Takes the focus back to the scan field whenever a click lands outside an input or an open panel of the till.
export function keepScanFocus(selector) {
    const back = e => {
        const t = e.target;
        if (t && t.closest && t.closest('input, textarea, select, [contenteditable], .mud-popover, .mud-dialog, .pos-modal')) return;
        setTimeout(() => { const el = document.querySelector(selector); if (el) el.focus(); }, 0);
    };
    document.addEventListener('click', back);
    return { dispose: () => document.removeEventListener('click', back) };
}

// Hands the listed keys (e.g. "F2", "Escape") to the till instead of the browser; an Escape in an open dialog closes only the dialog.
export function registerPosKeys(target, keys) {
    const wanted = new Set(keys);
    const onKey = e => {
        if (!wanted.has(e.key) || (e.key === 'Escape' && document.querySelector('.mud-dialog'))) return;
        e.preventDefault();
        target.invokeMethodAsync('OnPosKey', e.key);
    };
    document.addEventListener('keydown', onKey);
    return { dispose: () => document.removeEventListener('keydown', onKey) };
}

let audio;
function tone(freq, ms, type) {
    try {
        audio = audio || new (window.AudioContext || window.webkitAudioContext)();
        const osc = audio.createOscillator();
        const gain = audio.createGain();
        osc.type = type; osc.frequency.value = freq;
        gain.gain.value = 0.1;
        osc.connect(gain); gain.connect(audio.destination);
        osc.start(); osc.stop(audio.currentTime + ms / 1000);
    } catch { /* no sound on this device */ }
}
export function chime() { tone(880, 120, 'sine'); }
export function errorBeep() { tone(220, 250, 'square'); }

// Shrinks an image so its longer side is at most maxSize and returns it as JPEG.
export async function compressImage(streamRef, maxSize, quality) {
    const blob = new Blob([await streamRef.arrayBuffer()]);
    const bitmap = await createImageBitmap(blob);
    const scale = Math.min(1, maxSize / Math.max(bitmap.width, bitmap.height));
    const canvas = document.createElement('canvas');
    canvas.width = Math.round(bitmap.width * scale);
    canvas.height = Math.round(bitmap.height * scale);
    canvas.getContext('2d').drawImage(bitmap, 0, 0, canvas.width, canvas.height);
    const out = await new Promise(r => canvas.toBlob(r, 'image/jpeg', quality));
    return new Uint8Array(await out.arrayBuffer());
}

export function printPage(notify) {
    if (notify) window.addEventListener('afterprint', () => notify.invokeMethodAsync('AfterPrint'), { once: true });
    window.print();
}

export async function downloadFile(streamRef, fileName, contentType) {
    const blob = new Blob([await streamRef.arrayBuffer()], { type: contentType });
    const url = URL.createObjectURL(blob);
    const a = document.createElement('a');
    a.href = url; a.download = fileName;
    document.body.appendChild(a); a.click(); a.remove();
    URL.revokeObjectURL(url);
}

// The on-screen keys of a PIN pad write into its input as if typed.
export function attachPinPad(grid, input, maxLength) {
    grid.addEventListener('mousedown', e => e.preventDefault());
    grid.addEventListener('click', e => {
        const key = e.target.closest('[data-pin]');
        if (!key || key.disabled) return;
        const pin = key.dataset.pin;
        if (pin === 'del') input.value = input.value.slice(0, -1);
        else if (input.value.length < maxLength) input.value += pin;
        input.dispatchEvent(new Event('input', { bubbles: true }));
        input.focus();
    });
}
export function readInput(input) { return input ? input.value : ''; }
export function writeInput(input, value) { if (input) input.value = value; }

// Escape or the close button of a dialog with unsaved changes asks .NET first.
export function guardDialog(anchor, dotnet) {
    const dialog = anchor && anchor.closest('.mud-dialog');
    let dirty = false;
    const mark = () => { dirty = true; };
    const ask = e => {
        if (!dirty) return;
        const closing = e.type === 'keydown' ? e.key === 'Escape' : e.target.closest('.mud-button-close');
        if (!closing) return;
        e.preventDefault(); e.stopImmediatePropagation();
        dotnet.invokeMethodAsync('AskLeave');
    };
    if (dialog) {
        dialog.addEventListener('input', mark, true);
        dialog.addEventListener('keydown', ask, true);
        dialog.addEventListener('click', ask, true);
    }
    return {
        reset: () => { dirty = false; },
        dispose: () => {
            if (!dialog) return;
            dialog.removeEventListener('input', mark, true);
            dialog.removeEventListener('keydown', ask, true);
            dialog.removeEventListener('click', ask, true);
        }
    };
}

// Reports keyboard, pointer or touch activity to .NET at most once per interval (ms).
export function watchActivity(dotnet, interval) {
    let last = 0;
    const seen = () => {
        const now = Date.now();
        if (now - last < interval) return;
        last = now;
        dotnet.invokeMethodAsync('OnActivity');
    };
    const events = ['keydown', 'pointerdown', 'touchstart', 'wheel'];
    events.forEach(e => document.addEventListener(e, seen, { passive: true }));
    return { dispose: () => events.forEach(e => document.removeEventListener(e, seen)) };
}

export function playMuted(video) {
    if (!video) return;
    video.muted = true;
    return video.play();
}

// Drag to move a table and drag its lower right corner to resize it; positions are percentages
// of the floor, reported to .NET when the pointer is released.
export function enableFloorEditor(canvas, dotnet) {
    canvas.addEventListener('pointerdown', e => {
        const table = e.target.closest('[data-table-id]');
        if (!table || e.target.closest('button')) return;
        e.preventDefault();
        const box = canvas.getBoundingClientRect();
        const start = table.getBoundingClientRect();
        const resize = e.clientX > start.right - 14 && e.clientY > start.bottom - 14;
        const dx = e.clientX - start.left, dy = e.clientY - start.top;
        const pct = (v, total) => Math.max(0, Math.min(100, v / total * 100));
        const move = m => {
            if (resize) {
                table.style.width = pct(m.clientX - start.left, box.width) + '%';
                table.style.height = pct(m.clientY - start.top, box.height) + '%';
            } else {
                table.style.left = pct(m.clientX - box.left - dx, box.width) + '%';
                table.style.top = pct(m.clientY - box.top - dy, box.height) + '%';
            }
        };
        const up = () => {
            document.removeEventListener('pointermove', move);
            document.removeEventListener('pointerup', up);
            const r = table.getBoundingClientRect();
            const round = v => Math.round(v * 100) / 100;
            dotnet.invokeMethodAsync('TableMoved', table.dataset.tableId,
                round(pct(r.left - box.left, box.width)), round(pct(r.top - box.top, box.height)),
                round(pct(r.width, box.width)), round(pct(r.height, box.height)));
        };
        document.addEventListener('pointermove', move);
        document.addEventListener('pointerup', up);
    });
}

// A barcode scanner types fast and ends with Enter: the text of the picker's input goes to .NET.
export function productScan(root, dotnet) {
    const onKey = e => {
        if (e.key !== 'Enter' || !e.target.matches('input')) return;
        // The scan takes the Enter alone: the autocomplete, which picks on its key up, sees neither key.
        if (e.type === 'keyup') { e.stopPropagation(); return; }
        const text = e.target.value;
        if (!text) return;
        e.preventDefault();
        e.stopPropagation();
        // The item the arrows highlight in the open list: the input's aria-activedescendant ends in _item<index>.
        const active = /_item(\d+)$/.exec(e.target.getAttribute('aria-activedescendant') ?? '');
        dotnet.invokeMethodAsync('OnScanEnter', text, active ? +active[1] : 0);
    };
    root.addEventListener('keydown', onKey, true);
    root.addEventListener('keyup', onKey, true);
    return { dispose: () => { root.removeEventListener('keydown', onKey, true); root.removeEventListener('keyup', onKey, true); } };
}

// Prints a document through the browser's print dialog, in a hidden frame at the paper width.
window.lanverexPrint = function (title, html, paperWidthMm, pdfBase64) {
    const frame = document.createElement('iframe');
    frame.style.position = 'fixed'; frame.style.width = '0'; frame.style.height = '0'; frame.style.border = '0';
    document.body.appendChild(frame);
    const doc = frame.contentDocument;
    doc.open();
    doc.write(`<!doctype html><html><head><meta charset="utf-8"><title>${title ?? ''}</title><style>
@page { size: ${paperWidthMm}mm auto; margin: 4mm; }
body { font: 12px monospace; margin: 0; }
.center { text-align: center; } .right { text-align: right; } .b { font-weight: bold; } .big { font-size: 18px; }
.cols { display: flex; justify-content: space-between; } .gap { height: 6mm; } hr { border: 0; border-top: 1px dashed #000; }
img { max-width: 100%; }
</style></head><body>${html}</body></html>`);
    doc.close();
    frame.contentWindow.addEventListener('afterprint', () => frame.remove());
    setTimeout(() => frame.contentWindow.print(), 100);
};
