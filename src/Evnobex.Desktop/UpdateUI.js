// Injected into every page: shows the desktop's update state (DesktopUpdates.Publish) and sends the page's update commands.
(() => {
  if (!window.chrome || !chrome.webview) return;
  const send = command => chrome.webview.postMessage({ evnobexUpdate: true, command });
  const bar = document.createElement("div");
  bar.id = "evnobex-update";
  bar.style.cssText = "position:fixed;left:0;right:0;bottom:0;padding:8px;background:#fff7df;font:14px sans-serif;direction:rtl;z-index:2147483647";
  const text = document.createElement("span");
  const action = document.createElement("button");
  const check = document.createElement("button");
  check.textContent = "بررسی آپدیت";
  check.onclick = () => send("check");
  bar.append(text, " ", action, " ", check);
  chrome.webview.addEventListener("message", event => {
    const s = event.data;
    if (!s || s.V1 !== true) return;
    text.textContent = [s.V7, "نسخهٔ " + s.V2 + " (" + s.V3 + ")",
      s.V6 ? "نسخهٔ تازه: " + s.V4 + (s.V5 ? " (" + s.V5 + ")" : "") : "", s.V11 || ""].filter(Boolean).join(" · ");
    action.textContent = s.V8;
    action.hidden = !s.V6;
    action.disabled = check.disabled = s.V9;
    action.onclick = () => send(s.V10 ? "install" : "download");
    if (!bar.isConnected) (document.body || document.documentElement).append(bar);
  });
})();
