// The pages' side of the bridge: call(cmd, args) sends {id, cmd, args} to C# and resolves with the
// result, or rejects with the error's text. Progress pushes show in #progress; errors in #status.
let nextId = 1;
const waiting = {};
const on = { hyper: null, frame: null };

window.external.receiveMessage(text => {
  const m = JSON.parse(text);
  if (m.event === "progress") return show("progress", Math.round(m.data.p * 100) + "% " + m.data.text);
  if (m.frame) return on.frame && on.frame(m.message);
  if (m.id === "hyper") return on.hyper && on.hyper(m.data);
  const w = waiting[m.id];
  if (!w) return;
  delete waiting[m.id];
  if (m.ok) w.resolve(m.result); else w.reject(new Error(m.error));
});

function call(cmd, args) {
  const id = nextId++;
  return new Promise((resolve, reject) => {
    waiting[id] = { resolve, reject };
    window.external.sendMessage(JSON.stringify({ id, cmd, args }));
  });
}

// call, with the outcome in #status: the error's text, or done.
async function act(cmd, args, then) {
  show("status", cmd + "...");
  try {
    const result = await call(cmd, args);
    show("status", cmd + ": done");
    if (then) then(result);
    return result;
  } catch (e) {
    show("status", cmd + ": " + e.message);
  }
}

function $(id) { return document.getElementById(id); }
function show(id, text) { const el = $(id); if (el) el.textContent = text; }
function esc(s) { return String(s ?? "").replace(/[&<>"]/g, c => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c]); }
function mb(bytes) { return (bytes / 1048576).toFixed(1) + " MB"; }
function options(select, list, value) {
  select.innerHTML = list.map(o => `<option value="${esc(o.value)}">${esc(o.label)}</option>`).join("");
  select.value = String(value);
}
