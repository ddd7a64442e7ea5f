// PDF preview for the report dialogs: the PDF streamed from .NET is shown in an iframe.

export async function showPdf(frame, streamRef) {
    releasePdf(frame);
    const blob = new Blob([await streamRef.arrayBuffer()], { type: 'application/pdf' });
    frame.src = URL.createObjectURL(blob);
}

export function printPdf(frame, name) {
    if (name) frame.title = name;
    frame.contentWindow.focus();
    frame.contentWindow.print();
}

export function releasePdf(frame) {
    if (frame && frame.src && frame.src.startsWith('blob:')) {
        URL.revokeObjectURL(frame.src);
        frame.removeAttribute('src');
    }
}
