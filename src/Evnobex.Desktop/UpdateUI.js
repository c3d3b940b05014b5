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
    if (!s || s.evnobexUpdate !== true) return;
    text.textContent = [s.message, "نسخهٔ " + s.version + " (" + s.build + ")",
      s.available ? "نسخهٔ تازه: " + s.availableVersion + (s.availableBuild ? " (" + s.availableBuild + ")" : "") : "", s.notes || ""].filter(Boolean).join(" · ");
    action.textContent = s.action;
    action.hidden = !s.available;
    action.disabled = check.disabled = s.busy;
    action.onclick = () => send(s.downloaded ? "install" : "download");
    if (!bar.isConnected) (document.body || document.documentElement).append(bar);
  });
})();
