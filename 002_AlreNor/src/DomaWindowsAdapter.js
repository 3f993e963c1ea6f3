/*
 * Injected by Doma.exe before the page's own script: the page's only link to the window. It posts
 * strings through window.chrome.webview and hands the window's string replies to the page.
 */
(function () {
  var webview = window.chrome && window.chrome.webview;
  if (!webview) return;
  var listeners = [];
  webview.addEventListener('message', function (e) {
    if (typeof e.data === 'string') listeners.forEach(function (f) { f(e.data); });
  });
  window.DomaWindow = {
    send: function (text) { webview.postMessage(String(text)); },
    onMessage: function (f) { listeners.push(f); }
  };
})();
