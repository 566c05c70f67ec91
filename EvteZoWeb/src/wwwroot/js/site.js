// Helpers the views call: money format, live hub connections, confirm and print buttons.
(function () {
    'use strict';

    // Same form as MoneyFormat.Display on the server: 1'234.50
    window.formatMoney = function (value) {
        var parts = (Math.round((Number(value) || 0) * 100) / 100).toFixed(2).split('.');
        parts[0] = parts[0].replace(/\B(?=(\d{3})+(?!\d))/g, "'");
        return parts.join('.');
    };

    // Keeps a SignalR connection alive for as long as the page is open: starts it (again after a
    // drop), joins the hub groups through subscribe(connection) and calls resync() after a
    // reconnect so the page catches up on what it missed. live/connecting/down report the state.
    window.keepLive = function (conn, h) {
        var call = function (name) { if (h[name]) { return h[name](conn); } };
        var joined = function () {
            return Promise.resolve(call('subscribe')).then(function () { call('live'); });
        };
        var started = false;
        function start() {
            call('connecting');
            conn.start().then(joined).then(function () {
                // After a restart the page missed what happened while it was offline.
                if (started) { call('resync'); }
                started = true;
            }).catch(function () {
                call('down');
                setTimeout(start, 5000);
            });
        }
        conn.onreconnecting(function () { call('connecting'); });
        conn.onreconnected(function () {
            joined().then(function () { call('resync'); });
        });
        conn.onclose(function () {
            call('down');
            setTimeout(start, 5000);
        });
        start();
    };

    // <form data-confirm="Frage?"> and <button data-confirm="Frage?"> ask before they submit.
    document.addEventListener('submit', function (e) {
        var form = e.target;
        var question = (e.submitter && e.submitter.getAttribute('data-confirm')) || form.getAttribute('data-confirm');
        if (question && !window.confirm(question)) {
            e.preventDefault();
        }
    }, true);

    // <button data-print> prints the page.
    document.addEventListener('click', function (e) {
        var button = e.target.closest ? e.target.closest('[data-print]') : null;
        if (button) {
            e.preventDefault();
            window.print();
        }
    });
})();
