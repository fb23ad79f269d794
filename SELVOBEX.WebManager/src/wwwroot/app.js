/*
 * SELVOBEX web manager page. Reads /api/session for the antiforgery token, signs in through
 * /api/login, then shows what /api/reports, /api/stock, /api/products, /api/shifts and
 * /api/documents return as plain tables, and sends /api/stock-adjust and /api/quick-product.
 * Every POST carries the token in the X-SELVOBEX-CSRF header.
 */
"use strict";
let csrf = "";
const $ = (selector) => document.querySelector(selector);
const say = (text) => { $("#message").textContent = text || ""; };

async function call(method, url, body) {
  const response = await fetch(url, {
    method, credentials: "same-origin",
    headers: method === "GET" ? {} : { "Content-Type": "application/json", "X-SELVOBEX-CSRF": csrf },
    body: body === undefined ? undefined : JSON.stringify(body)
  });
  const text = await response.text();
  let data = null;
  try { data = text ? JSON.parse(text) : null; } catch { data = text; }
  if (!response.ok) {
    const reason = data && data.error ? data.error : { 400: "طلب غير صالح / Bad request", 401: "سجل الدخول / Sign in", 403: "لا توجد صلاحية / Not permitted", 429: "محاولات كثيرة / Too many attempts" }[response.status];
    throw new Error(reason || "HTTP " + response.status);
  }
  return data;
}

/* Builds a table from an array of objects; nested values are shown as JSON text. */
function table(rows) {
  const list = Array.isArray(rows) ? rows : [rows];
  const element = document.createElement("table");
  if (list.length === 0) { element.textContent = "لا توجد بيانات / No data"; return element; }
  const keys = [...new Set(list.flatMap((row) => row && typeof row === "object" ? Object.keys(row) : ["value"]))];
  const head = element.createTHead().insertRow();
  keys.forEach((key) => { const th = document.createElement("th"); th.textContent = key; head.appendChild(th); });
  const body = element.createTBody();
  list.forEach((row) => {
    const tr = body.insertRow();
    keys.forEach((key) => {
      const value = row && typeof row === "object" ? row[key] : row;
      tr.insertCell().textContent = value === null || value === undefined ? "" : typeof value === "object" ? JSON.stringify(value) : String(value);
    });
  });
  return element;
}

/* Shows an array as one table, or an object as one table per array member plus a table of the rest. */
function show(section, data) {
  const out = $("#" + section + " .out");
  out.replaceChildren();
  if (Array.isArray(data)) { out.appendChild(table(data)); return; }
  if (data && typeof data === "object") {
    const rest = {};
    for (const [key, value] of Object.entries(data)) {
      if (Array.isArray(value)) {
        const title = document.createElement("h3"); title.textContent = key;
        out.append(title, table(value));
      } else rest[key] = value;
    }
    if (Object.keys(rest).length) out.prepend(table(rest));
    return;
  }
  out.textContent = data === null ? "" : String(data);
}

function query(form) {
  const params = new URLSearchParams();
  for (const [key, value] of new FormData(form)) if (value !== "") params.set(key, value);
  return params.toString();
}

async function session() {
  const state = await call("GET", "/api/session");
  csrf = state.csrf;
  $("#company").textContent = state.company || "";
  $("#who").textContent = state.authenticated ? state.name : "";
  $("#login").hidden = state.authenticated;
  $("#app").hidden = !state.authenticated;
  $("#logout").hidden = !state.authenticated;
  return state;
}

async function options() {
  try {
    const data = await call("GET", "/api/options");
    for (const [name, items] of [["categoryId", data.categories], ["unitId", data.units]]) {
      const select = $("#quick-form [name=" + name + "]");
      select.replaceChildren(...items.map((item) => new Option(item.name, item.id)));
    }
  } catch { /* without catalogue rights the quick form simply stays empty */ }
}

function tab(name) {
  document.querySelectorAll(".tab").forEach((section) => { section.hidden = section.id !== name; });
  document.querySelectorAll("nav button").forEach((button) => button.setAttribute("aria-current", String(button.dataset.tab === name)));
}

function on(id, handler) {
  $("#" + id).addEventListener("submit", async (event) => {
    event.preventDefault();
    say("");
    try { await handler(event.target); } catch (error) { say(error.message); }
  });
}

document.addEventListener("DOMContentLoaded", async () => {
  document.querySelectorAll("nav button").forEach((button) => button.addEventListener("click", () => tab(button.dataset.tab)));
  on("login", async (form) => {
    const data = Object.fromEntries(new FormData(form));
    await call("POST", "/api/login", { userName: data.userName, password: data.password });
    form.reset();
    // The antiforgery token is bound to the signed-in user, so a fresh one is read now.
    await session();
    await options();
    $("#reports-form").requestSubmit();
  });
  $("#logout").addEventListener("click", async () => {
    try { await call("POST", "/api/logout"); } catch (error) { say(error.message); }
    await session();
  });
  on("reports-form", async (form) => show("reports", await call("GET", "/api/reports?" + query(form))));
  on("stock-form", async (form) => show("stock", await call("GET", "/api/stock?" + query(form))));
  on("products-form", async (form) => show("products", await call("GET", "/api/products?" + query(form))));
  on("shifts-form", async () => show("shifts", await call("GET", "/api/shifts")));
  on("documents-form", async (form) => show("documents", await call("GET", "/api/documents?" + query(form))));
  on("adjust-form", async (form) => {
    const data = Object.fromEntries(new FormData(form));
    show("adjust", await call("POST", "/api/stock-adjust", { productId: data.productId, newQuantity: Number(data.newQuantity), notes: data.notes }));
  });
  on("quick-form", async (form) => {
    const data = Object.fromEntries(new FormData(form));
    show("quick", await call("POST", "/api/quick-product", {
      nameAr: data.nameAr, categoryId: data.categoryId, unitId: data.unitId, salePrice: Number(data.salePrice),
      purchasePrice: data.purchasePrice === "" ? null : Number(data.purchasePrice), barcode: data.barcode, openingQuantity: Number(data.openingQuantity || 0)
    }));
  });
  tab("reports");
  try {
    const state = await session();
    if (state.authenticated) { await options(); $("#reports-form").requestSubmit(); }
  } catch (error) { say(error.message); }
});
