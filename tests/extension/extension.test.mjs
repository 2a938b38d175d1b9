// The browser extension's scripts, run in node with a made-up chrome API and page.
import { test } from "node:test";
import assert from "node:assert/strict";
import { readFileSync } from "node:fs";
import vm from "node:vm";

const folder = new URL("../../src/Mirage/BrowserExtension/", import.meta.url);
const listeners = () => { const all = []; return { all, addListener: (f) => all.push(f) }; };

function run(file, globals) {
  vm.runInNewContext(readFileSync(new URL(file, folder), "utf8"), { ...globals, console });
}

test("each tab has its own host connection; a reply still owed is answered offline when the host ends", () => {
  const ports = [];
  const onMessage = listeners(), onRemoved = listeners();
  const chrome = {
    runtime: {
      onMessage,
      connectNative: () => {
        const port = { sent: [], onMessage: listeners(), onDisconnect: listeners(), postMessage: (m) => port.sent.push(m), disconnect() {} };
        ports.push(port);
        return port;
      },
    },
    tabs: { onRemoved },
  };
  run("background.js", { chrome });
  const replies = [];
  const ask = (tab, type) => onMessage.all[0]({ type }, { tab: { id: tab } }, (r) => replies.push([tab, r]));
  ask(1, "snapshot");
  ask(2, "idle");
  ask(1, "snapshot");
  assert.equal(ports.length, 2);
  assert.deepEqual(ports.map((p) => p.sent.length), [2, 1]);
  ports[0].onMessage.all[0]({ connected: true, clearToken: "a" });
  ports[0].onDisconnect.all[0]();
  assert.deepEqual(replies.map(([tab, reply]) => [tab, reply.connected]), [[1, true], [1, false]]);
  ask(1, "snapshot");
  assert.equal(ports.length, 3);
});

test("the page keeps its choice without Mirage and drops it only when Mirage's clear token changes", () => {
  class Element { isConnected = true; getBoundingClientRect() { return { left: 10, top: 10, right: 110, bottom: 60 }; } }
  const events = {};
  const document = {
    visibilityState: "visible",
    documentElement: { clientWidth: 800, clientHeight: 600, appendChild() {} },
    createElement: () => Object.assign(new Element(), { style: {}, setAttribute() {} }),
    addEventListener: (name, f) => { events[name] = f; },
    removeEventListener() {},
  };
  const sent = [], onMessage = listeners();
  let due = null;
  const chrome = { runtime: { onMessage, sendMessage: (m, respond) => sent.push([m, respond]) } };
  run("content.js", { chrome, document, window: {}, crypto: globalThis.crypto, Element, setTimeout: (f) => { due = f; }, clearTimeout() {} });

  onMessage.all[0]({ type: "pick" });
  events.mousemove({ target: new Element() });
  events.click({ preventDefault() {}, stopPropagation() {} });
  // Answers the last request; the page then sends its next one.
  const answer = (reply) => { sent.at(-1)[1](reply); due(); return sent.at(-1)[0]; };
  for (const reply of [{ connected: true, clearToken: "a" }, { connected: false, clearToken: "" },
    { connected: false, state: "offline" }, { connected: true, clearToken: "a" }])
    assert.equal(answer(reply).selectedCount, 1);
  assert.equal(answer({ connected: true, clearToken: "b" }).type, "idle");
});
