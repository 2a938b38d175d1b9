// Mirage: leitet die Nachrichten der Seiten und des Popups an den Native-Messaging-Host weiter.
// Jeder Tab (und das Popup) hat seine eigene Host-Verbindung: Mirage führt je Verbindung einen Absender, so nimmt
// ein verborgener Tab oder einer ohne Auswahl dem sichtbaren Tab seine Abdeckungen nicht weg.
// Der Host beantwortet jede Anfrage der Reihe nach, also gehen die Antworten in derselben Reihenfolge zurück.
const HOST_NAME = "com.quatevan.mirage";
const OFFLINE = { connected: false, state: "offline" };
const connections = new Map();

function connect(key) {
  const connection = { port: chrome.runtime.connectNative(HOST_NAME), waiting: [] };
  connection.port.onMessage.addListener((reply) => {
    const respond = connection.waiting.shift();
    if (respond) respond(reply);
  });
  connection.port.onDisconnect.addListener(() => close(key, connection));
  connections.set(key, connection);
  return connection;
}

// Wer noch wartet, erfährt, dass keine Verbindung besteht.
function close(key, connection) {
  if (connections.get(key) === connection) connections.delete(key);
  for (const respond of connection.waiting.splice(0)) respond(OFFLINE);
}

chrome.runtime.onMessage.addListener((message, sender, sendResponse) => {
  if (!message || typeof message.type !== "string" || message.type === "pick") return false;
  const key = sender.tab?.id ?? "popup";
  try {
    const connection = connections.get(key) ?? connect(key);
    connection.port.postMessage(message);
    connection.waiting.push(sendResponse);
  } catch (e) {
    sendResponse(OFFLINE);
  }
  return true; // Die Antwort kommt später.
});

chrome.tabs.onRemoved.addListener((tabId) => {
  const connection = connections.get(tabId);
  if (!connection) return;
  connection.port.disconnect();
  close(tabId, connection);
});
