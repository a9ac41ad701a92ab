// Tells the tablet page to catch up when it is shown again (a tablet waking from sleep).
export function register(dotnetRef) {
    const onVisible = () => { if (document.visibilityState === 'visible') dotnetRef.invokeMethodAsync('ResyncAsync'); };
    document.addEventListener('visibilitychange', onVisible);
    window.addEventListener('pageshow', onVisible);
    return {
        dispose() {
            document.removeEventListener('visibilitychange', onVisible);
            window.removeEventListener('pageshow', onVisible);
        }
    };
}
