// Mirage: Elemente auf der Seite wählen und ihre Rechtecke an Mirage melden.
(() => {
  if (window.__mirage) return;
  const MAX_ELEMENTS = 16;
  const nonce = Array.from(crypto.getRandomValues(new Uint8Array(16)), (b) => b.toString(16).padStart(2, "0")).join("");
  const chosen = [];
  let nextId = 1, rate = 6, clearToken = null, picking = false, hover = null, timer = null;

  // Die Markierung, die der Host sucht: ein Button namens "MirageViewport_<nonce>" über dem sichtbaren Bereich.
  const marker = document.createElement("button");
  marker.setAttribute("aria-label", "MirageViewport_" + nonce);
  marker.tabIndex = -1;
  marker.style.cssText = "all:initial;position:fixed;left:0;top:0;width:100%;height:100%;margin:0;padding:0;border:0;" +
    "background:transparent;pointer-events:none;z-index:2147483646;";
  document.documentElement.appendChild(marker);

  const outline = document.createElement("div");
  outline.style.cssText = "all:initial;position:fixed;pointer-events:none;z-index:2147483647;border:2px solid #72DBFF;" +
    "background:rgba(114,219,255,.15);display:none;";
  document.documentElement.appendChild(outline);

  function request() {
    const width = document.documentElement.clientWidth, height = document.documentElement.clientHeight;
    if (chosen.length === 0 || document.visibilityState !== "visible") return { type: "idle" };
    const rects = [];
    for (const { id, element } of chosen) {
      const r = element.getBoundingClientRect();
      const x = Math.max(0, r.left), y = Math.max(0, r.top);
      const w = Math.min(width, r.right) - x, h = Math.min(height, r.bottom) - y;
      if (element.isConnected && w > 0 && h > 0) rects.push({ id, x, y, width: w, height: h });
    }
    return { type: "snapshot", nonce, width, height, selectedCount: chosen.length, rects };
  }

  function schedule() {
    clearTimeout(timer);
    timer = setTimeout(send, Math.round(1000 / rate));
  }

  function send() {
    chrome.runtime.sendMessage(request(), (reply) => {
      if (chrome.runtime.lastError || !reply) { schedule(); return; }
      if (reply.rate >= 5 && reply.rate <= 30) rate = reply.rate;
      // Ein neuer Löschschlüssel von Mirage heißt: dort wurde alles entfernt. Nur eine verbundene Antwort trägt
      // Mirages Schlüssel; ohne Mirage bleibt die Auswahl.
      if (reply.connected === true) {
        if (clearToken !== null && reply.clearToken !== clearToken) chosen.length = 0;
        clearToken = reply.clearToken;
      }
      schedule();
    });
  }

  function stopPicking() {
    picking = false;
    hover = null;
    outline.style.display = "none";
    document.removeEventListener("mousemove", onMove, true);
    document.removeEventListener("click", onClick, true);
    document.removeEventListener("keydown", onKey, true);
  }

  function onMove(e) {
    hover = e.target instanceof Element && e.target !== marker ? e.target : null;
    if (!hover) { outline.style.display = "none"; return; }
    const r = hover.getBoundingClientRect();
    Object.assign(outline.style, { display: "block", left: r.left + "px", top: r.top + "px", width: r.width + "px", height: r.height + "px" });
  }

  function onClick(e) {
    e.preventDefault();
    e.stopPropagation();
    if (hover && chosen.length < MAX_ELEMENTS && !chosen.some((c) => c.element === hover))
      chosen.push({ id: "e" + nextId++, element: hover });
    stopPicking();
    send();
  }

  function onKey(e) {
    if (e.key !== "Escape") return;
    e.preventDefault();
    stopPicking();
  }

  chrome.runtime.onMessage.addListener((message) => {
    if (message?.type !== "pick" || picking) return;
    picking = true;
    document.addEventListener("mousemove", onMove, true);
    document.addEventListener("click", onClick, true);
    document.addEventListener("keydown", onKey, true);
  });

  window.__mirage = true;
  send();
})();
