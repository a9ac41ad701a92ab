// The song page: stem uploads, keyboard shortcuts and dragging the timeline's markers.

export async function uploadStems(input, dotnetRef) {
    for (const file of Array.from(input.files)) {
        try {
            const response = await upload(file, `/api/stems?name=${encodeURIComponent(file.name)}`,
                percent => dotnetRef.invokeMethodAsync('OnUploadProgress', file.name, percent));
            if (response.status === 200)
                await dotnetRef.invokeMethodAsync('OnUploaded', file.name, response.text);
            else
                await dotnetRef.invokeMethodAsync('OnUploadFailed', file.name, response.text || `HTTP ${response.status}`);
        } catch (e) {
            await dotnetRef.invokeMethodAsync('OnUploadFailed', file.name, String(e));
        }
    }
    input.value = '';
    await dotnetRef.invokeMethodAsync('OnUploadsFinished');
}

export function upload(file, url, onProgress) {
    return new Promise((resolve, reject) => {
        const request = new XMLHttpRequest();
        request.open('POST', url);
        request.setRequestHeader('X-SCL-Upload', '1');
        request.upload.onprogress = e => { if (e.lengthComputable) onProgress(Math.round(e.loaded * 100 / e.total)); };
        request.onload = () => resolve({ status: request.status, text: request.responseText });
        request.onerror = () => reject(new Error('The upload failed.'));
        request.send(file);
    });
}

export function registerSongPage(dotnetRef) {
    const typing = e => e.target.closest('input, textarea, select, [contenteditable]');
    const onKey = e => {
        if (typing(e) || e.ctrlKey || e.metaKey || e.altKey) return;
        if (e.code === 'Space') { e.preventDefault(); dotnetRef.invokeMethodAsync('OnSpaceBar'); }
        else if (e.key === 'e' || e.key === 'E') dotnetRef.invokeMethodAsync('OnSetEndKey');
        else if (e.key === 'm' || e.key === 'M') dotnetRef.invokeMethodAsync('OnAddPartKey');
    };

    let drag = null;
    const onDown = e => {
        const marker = e.target.closest('.daw-marker');
        if (!marker || e.button !== 0) return;
        e.preventDefault();
        e.stopPropagation();
        drag = { marker, lane: marker.parentElement, x: e.clientX, moved: false };
    };
    const onMove = e => {
        if (!drag) return;
        if (Math.abs(e.clientX - drag.x) > 3) drag.moved = true;
        if (drag.moved) drag.marker.style.left = fraction(e) * 100 + '%';
    };
    const fraction = e => {
        const box = drag.lane.getBoundingClientRect();
        return Math.min(1, Math.max(0, (e.clientX - box.left) / box.width));
    };
    const onUp = e => {
        if (!drag) return;
        const id = drag.marker.dataset.partId;
        if (drag.moved) dotnetRef.invokeMethodAsync('OnMarkerMoved', id, fraction(e));
        else dotnetRef.invokeMethodAsync('OnMarkerClicked', id);
        drag = null;
    };
    // A click on a marker is the marker's, not the lane's seek.
    const onClick = e => { if (e.target.closest('.daw-marker')) e.stopPropagation(); };

    document.addEventListener('keydown', onKey);
    document.addEventListener('mousedown', onDown, true);
    document.addEventListener('mousemove', onMove);
    document.addEventListener('mouseup', onUp);
    document.addEventListener('click', onClick, true);
    return {
        dispose() {
            document.removeEventListener('keydown', onKey);
            document.removeEventListener('mousedown', onDown, true);
            document.removeEventListener('mousemove', onMove);
            document.removeEventListener('mouseup', onUp);
            document.removeEventListener('click', onClick, true);
        }
    };
}

export function elementWidth(element) {
    return element ? element.getBoundingClientRect().width : 0;
}

export function focusAndSelect(id) {
    const element = document.getElementById(id);
    if (element) { element.focus(); element.select?.(); }
}
