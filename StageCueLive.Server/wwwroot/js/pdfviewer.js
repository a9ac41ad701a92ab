// Draws a PDF's pages into a container with pdf.js (copied into wwwroot/lib/pdfjs by the build).
import * as pdfjs from '../lib/pdfjs/pdf.min.mjs';

pdfjs.GlobalWorkerOptions.workerSrc = new URL('../lib/pdfjs/pdf.worker.min.mjs', import.meta.url).href;

export async function renderPdf(containerId, url) {
    const container = document.getElementById(containerId);
    if (!container) return;
    container.replaceChildren();
    try {
        const pdf = await pdfjs.getDocument({ url }).promise;
        for (let number = 1; number <= pdf.numPages; number++) {
            const page = await pdf.getPage(number);
            const width = container.clientWidth || window.innerWidth;
            const scale = width / page.getViewport({ scale: 1 }).width * (window.devicePixelRatio || 1);
            const viewport = page.getViewport({ scale });
            const canvas = document.createElement('canvas');
            canvas.width = viewport.width;
            canvas.height = viewport.height;
            canvas.style.width = '100%';
            container.appendChild(canvas);
            await page.render({ canvas, canvasContext: canvas.getContext('2d'), viewport }).promise;
        }
    } catch (e) {
        container.textContent = 'Could not show this PDF: ' + (e?.message ?? e);
    }
}
