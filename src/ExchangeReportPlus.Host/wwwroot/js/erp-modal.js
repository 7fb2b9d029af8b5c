// Helpers for AppModal.
window.erpModal = {
    // Scrolls the open modal (and its body) back to the top.
    scrollBodyToTop() {
        document.querySelectorAll('.modal.show, .modal.show .modal-body').forEach(el => el.scrollTop = 0);
    }
};
