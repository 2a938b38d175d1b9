// Mirage: Popup mit Auswahl-Knopf, Zustand der App und „Mirage öffnen“.
const STATES = {
  offline: "Mirage läuft nicht",
  unavailable: "Mirage ist nicht erreichbar",
  waiting: "Bereit · kein Element abgedeckt",
  protected: "Abgedeckt",
  paused: "Pausiert",
  disabled: "In Mirage ausgeschaltet",
};

function show(reply) {
  const state = !reply || reply.connected === false ? "offline" : reply.state;
  let text = STATES[state] || state;
  if (reply && reply.activeCount > 0) text += " · " + reply.activeCount + " abgedeckt";
  document.getElementById("state").textContent = text;
}

chrome.runtime.sendMessage({ type: "idle" }, (reply) => show(chrome.runtime.lastError ? null : reply));

document.getElementById("pick").addEventListener("click", async () => {
  const [tab] = await chrome.tabs.query({ active: true, currentWindow: true });
  if (!tab?.id) return;
  await chrome.scripting.executeScript({ target: { tabId: tab.id }, files: ["content.js"] });
  await chrome.tabs.sendMessage(tab.id, { type: "pick" });
  window.close();
});

document.getElementById("open").addEventListener("click", () => {
  chrome.runtime.sendMessage({ type: "open" }, (reply) => show(chrome.runtime.lastError ? null : reply));
});
