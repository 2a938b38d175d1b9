// Mirage: leitet die Nachrichten der Seiten und des Popups an den Native-Messaging-Host weiter.
// Der Host beantwortet jede Anfrage der Reihe nach, also gehen die Antworten in derselben Reihenfolge zurück.
const HOST_NAME = "com.quatevan.mirage";
let port = null;
const waiting = [];

function connect() {
  port = chrome.runtime.connectNative(HOST_NAME);
  port.onMessage.addListener((reply) => {
    const respond = waiting.shift();
    if (respond) respond(reply);
  });
  port.onDisconnect.addListener(() => {
    port = null;
    // Wer noch wartet, erfährt, dass keine Verbindung besteht.
    for (const respond of waiting.splice(0)) respond({ connected: false, state: "offline" });
  });
}

chrome.runtime.onMessage.addListener((message, _sender, sendResponse) => {
  if (!message || typeof message.type !== "string" || message.type === "pick") return false;
  try {
    if (!port) connect();
    waiting.push(sendResponse);
    port.postMessage(message);
  } catch (e) {
    sendResponse({ connected: false, state: "offline" });
  }
  return true; // Die Antwort kommt später.
});
