// Backup upload and download for Settings > Backup & support.
import { upload } from './stemUpload.js';

export async function uploadFile(input, url, dotnetRef) {
    const file = input.files[0];
    if (!file) return;
    try {
        const response = await upload(file, url, percent => dotnetRef.invokeMethodAsync('OnTransferProgress', percent));
        await dotnetRef.invokeMethodAsync('OnTransferDone', response.status, response.text);
    } catch (e) {
        await dotnetRef.invokeMethodAsync('OnTransferDone', 0, String(e));
    }
    input.value = '';
}

export function downloadUrl(url) {
    const link = document.createElement('a');
    link.href = url;
    link.download = '';
    document.body.appendChild(link);
    link.click();
    link.remove();
}
