// Closes the open AppActionMenu on a click outside it. One menu is armed at a time.
window.erpActionMenu = {
    _handler: null,
    arm(element, dotNetRef) {
        this.disarm();
        this._handler = e => {
            if (!element || !element.contains(e.target)) dotNetRef.invokeMethodAsync('NotifyDocClick');
        };
        document.addEventListener('click', this._handler);
    },
    disarm() {
        if (this._handler) document.removeEventListener('click', this._handler);
        this._handler = null;
    }
};
