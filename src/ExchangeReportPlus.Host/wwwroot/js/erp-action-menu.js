// Closes an open AppActionMenu on a click outside it. Each menu's listener is kept under its menu id.
window.erpActionMenu = {
    _handlers: {},
    arm(element, dotNetRef, menuId) {
        this.disarm(menuId);
        // Blazor's stopPropagation does not stop the browser's click, so a click inside any action menu (such as
        // another menu's toggle, which the menu group handles) is not an outside click.
        this._handlers[menuId] = e => {
            if (!element || !e.target.closest('.dropleft')) dotNetRef.invokeMethodAsync('NotifyDocClick');
        };
        document.addEventListener('click', this._handlers[menuId]);
    },
    disarm(menuId) {
        if (this._handlers[menuId]) document.removeEventListener('click', this._handlers[menuId]);
        delete this._handlers[menuId];
    }
};
