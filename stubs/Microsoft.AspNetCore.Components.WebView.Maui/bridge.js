// Put into the host page by the BlazorWebView stand-in (BlazorWebViewHandler), in place of what the
// real WebView2 host injects: window.external.sendMessage/receiveMessage, which blazor.webview.js
// talks through, here carried by a WebSocket to the stand-in; answers to the stand-in's own
// requests ("__standin:" + JSON); then Blazor.start(), since the host page has autostart="false".
(function () {
    var prefix = '__standin:';
    var socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webview/bridge');
    var queue = [], receivers = [], asked = {}, lastId = 0;
    function send(message) {
        if (socket.readyState === WebSocket.OPEN) socket.send(message); else queue.push(message);
    }
    function reply(message) { send(prefix + JSON.stringify(message)); }
    window.external = {
        sendMessage: send,
        receiveMessage: function (callback) { receivers.push(callback); }
    };
    socket.onopen = function () { queue.splice(0).forEach(function (m) { socket.send(m); }); };
    socket.onmessage = function (e) {
        if (!e.data.startsWith(prefix)) {
            receivers.forEach(function (callback) { callback(e.data); });
            return;
        }
        var m = JSON.parse(e.data.substring(prefix.length));
        if (m.op === 'print') reply({ op: 'print', id: m.id, title: document.title, uri: location.href, text: printText() });
        else if (m.op === 'navigate') location.href = m.uri;
        else if (m.op === 'permission' && asked[m.id]) { asked[m.id](m.allow); delete asked[m.id]; }
    };

    // The text the page shows when printed: its print media rules are swapped with its screen
    // ones for the time of reading document.body.innerText (which follows the styles).
    function printText() {
        var swapped = [];
        function swap(media) {
            var text = media.mediaText;
            if (!/\b(print|screen)\b/.test(text)) return;
            swapped.push([media, text]);
            media.mediaText = text.replace(/\b(print|screen)\b/g, function (w) { return w === 'print' ? 'screen' : 'print'; });
        }
        function walk(rules) {
            for (var i = 0; i < rules.length; i++) {
                if (rules[i].media && rules[i].cssRules) swap(rules[i].media);
                if (rules[i].cssRules) walk(rules[i].cssRules);
            }
        }
        for (var i = 0; i < document.styleSheets.length; i++) {
            var sheet = document.styleSheets[i];
            if (sheet.media) swap(sheet.media);
            try { walk(sheet.cssRules); } catch (e) { /* a sheet of another origin cannot be read */ }
        }
        window.dispatchEvent(new Event('beforeprint'));
        try {
            return document.body.innerText;
        } finally {
            swapped.forEach(function (s) { s[0].mediaText = s[1]; });
            window.dispatchEvent(new Event('afterprint'));
        }
    }

    // The microphone goes through CoreWebView2.PermissionRequested first, as in WebView2.
    var media = navigator.mediaDevices, getUserMedia = media && media.getUserMedia && media.getUserMedia.bind(media);
    if (getUserMedia) {
        media.getUserMedia = function (constraints) {
            if (!constraints || !constraints.audio) return getUserMedia(constraints);
            return new Promise(function (resolve) {
                var id = ++lastId;
                asked[id] = resolve;
                reply({ op: 'permission', id: id, path: location.pathname });
            }).then(function (allow) {
                if (!allow) throw new DOMException('Permission denied', 'NotAllowedError');
                return getUserMedia(constraints);
            });
        };
    }

    Blazor.start();
})();
