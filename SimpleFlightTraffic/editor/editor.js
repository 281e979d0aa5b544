/*
 * The flight editor page: the user builds a package of daily schedules from the installed aircraft,
 * kept in localStorage, and flies or exports it. It talks to the program only through
 * window.chrome.webview: it posts "ready", "rescan", "addFolder", "fly" and "deleted", and handles
 * "installed", "flown", "deleteFlights" and "useAircraft".
 */
"use strict";

const KEY = "simple-flight-traffic-editor";
const $ = id => document.getElementById(id);
const host = window.chrome && window.chrome.webview;

let model = load();
let installed = [];
let selected = null;

function load() {
  try {
    const m = JSON.parse(localStorage.getItem(KEY));
    if (m && Array.isArray(m.airports) && Array.isArray(m.schedules)) return m;
  } catch (e) { /* a broken store starts over */ }
  return { name: "My traffic", airports: [], schedules: [] };
}

function save() { localStorage.setItem(KEY, JSON.stringify(model)); }

function post(message) { if (host) host.postMessage(message); }

function status(text, problem) {
  $("status").textContent = text;
  $("status").className = problem ? "problem" : "";
}

/** One InstalledAircraft list line: Title|cruise|manufacturer|model|engine[|livery][|H]. */
function parseLine(line) {
  const p = line.split("|");
  return { line, title: p[0], cruise: +p[1] || 0, maker: p[2] || "", model: p[3] || "", engine: p[4] || "",
           livery: p[5] || "", heli: p[6] === "H" };
}

function aircraftText(a) {
  return a.title + (a.livery ? " · " + a.livery : "") + (a.maker || a.model ? " — " + [a.maker, a.model].join(" ").trim() : "")
    + (a.cruise ? ", " + a.cruise + " kt" : "") + (a.heli ? " (helicopter)" : "");
}

function renderPicker() {
  const words = $("search").value.toLowerCase().split(" ").filter(w => w);
  const picker = $("picker");
  picker.innerHTML = "";
  installed.filter(a => words.every(w => a.line.toLowerCase().includes(w))).forEach(a => {
    const o = new Option(aircraftText(a), a.line, false, selected !== null && a.line === selected.line);
    picker.add(o);
  });
}

/** An input bound to one field of an object; changes are saved as they are typed. */
function field(obj, key, cls, placeholder) {
  const input = document.createElement("input");
  input.value = obj[key] === undefined ? "" : obj[key];
  if (cls) input.className = cls;
  if (placeholder) input.placeholder = placeholder;
  input.addEventListener("input", () => { obj[key] = input.value; save(); });
  return input;
}

function button(text, onClick) {
  const b = document.createElement("button");
  b.textContent = text;
  b.addEventListener("click", () => { onClick(); save(); render(); });
  return b;
}

function row(table, cells) {
  const tr = table.insertRow();
  cells.forEach(c => tr.insertCell().append(c));
}

function header(table, names) {
  const tr = table.insertRow();
  names.forEach(n => { const th = document.createElement("th"); th.textContent = n; tr.append(th); });
}

function render() {
  $("name").value = model.name;
  const airports = $("airports");
  airports.innerHTML = "";
  if (model.airports.length) header(airports, ["ICAO", "Latitude", "Longitude", "Elevation (ft)", ""]);
  model.airports.forEach((a, i) => row(airports, [field(a, "icao", "short"), field(a, "lat", "", "51.4700"),
    field(a, "lon", "", "-0.4543"), field(a, "elevationFt", "short"), button("Delete", () => model.airports.splice(i, 1))]));

  const list = $("schedules");
  list.innerHTML = "";
  model.schedules.forEach((s, i) => {
    const box = document.createElement("fieldset");
    const legend = document.createElement("legend");
    legend.textContent = "Schedule " + (i + 1);
    const aircraft = document.createElement("div");
    aircraft.textContent = "Aircraft: " + (s.title ? s.title + (s.livery ? " · " + s.livery : "") + (s.cruiseKts ? " (cruise " + s.cruiseKts + " kt)" : "") : "none chosen");
    aircraft.append(" ", button("Use the selected aircraft", () => {
      if (!selected) return status("Select an aircraft in the list first.", true);
      Object.assign(s, { title: selected.title, livery: selected.livery, cruiseKts: selected.cruise || undefined });
    }));
    const details = document.createElement("div");
    details.append("Registration ", field(s, "registration", "short"), " ATC airline callsign ", field(s, "atcAirline", "", "Speedbird"),
      " Chance it flies (%) ", field(s, "percent", "short"));
    const legs = document.createElement("table");
    header(legs, ["Flight", "From", "To", "Departs (UTC)", "Arrives (UTC)", "Cruise altitude (ft)", ""]);
    s.legs.forEach((l, j) => row(legs, [field(l, "flightNumber", "short"), field(l, "from", "short"), field(l, "to", "short"),
      field(l, "depart", "short", "08:00"), field(l, "arrive", "short", "09:30"), field(l, "cruiseAltFt", "short"),
      button("Delete", () => s.legs.splice(j, 1))]));
    box.append(legend, aircraft, details, legs,
      button("Add leg", () => {
        const last = s.legs[s.legs.length - 1];
        s.legs.push({ flightNumber: "", from: last ? last.to : "", to: last ? last.from : "", depart: "", arrive: "", cruiseAltFt: last ? last.cruiseAltFt : "24000" });
      }),
      button("Delete schedule", () => model.schedules.splice(i, 1)));
    list.append(box);
  });
  list.append(button("Add schedule", addSchedule));
}

function addSchedule() {
  const a = selected || { title: "", livery: "", cruise: 0 };
  model.schedules.push({ registration: "", title: a.title, livery: a.livery, cruiseKts: a.cruise || undefined,
    atcAirline: "", percent: "100", legs: [{ flightNumber: "", from: "", to: "", depart: "", arrive: "", cruiseAltFt: "24000" }] });
}

/** Builds the package with make, or shows what to fix and returns null. */
function build(make) {
  try {
    return make(model);
  } catch (e) {
    status(e.message, true);
    return null;
  }
}

$("name").addEventListener("input", () => { model.name = $("name").value; save(); });
$("search").addEventListener("input", renderPicker);
$("picker").addEventListener("change", () => { selected = installed.find(a => a.line === $("picker").value) || null; });
$("newSchedule").addEventListener("click", () => {
  if (!selected) return status("Select an aircraft in the list first.", true);
  addSchedule(); save(); render();
});
$("addAirport").addEventListener("click", () => {
  model.airports.push({ icao: "", lat: "", lon: "", elevationFt: "0" }); save(); render();
});
$("rescan").addEventListener("click", () => post({ type: "rescan" }));
$("addFolder").addEventListener("click", () => post({ type: "addFolder" }));
$("fly").addEventListener("click", () => {
  const zip = build(packageZipBase64);
  if (!zip) return;
  status("Sending the flights to Simple Flight Traffic…");
  post({ type: "fly", name: model.name, zip });
});
$("export").addEventListener("click", () => {
  const bytes = build(m => zipBytes(packageFiles(m)));
  if (!bytes) return;
  const link = document.createElement("a");
  link.href = URL.createObjectURL(new Blob([new Uint8Array(bytes)], { type: "application/zip" }));
  link.download = (model.name.trim() || "My traffic") + ".zip";
  link.click();
  status("Exported " + link.download + ". Open it in Simple Flight Traffic with Open schedule…");
});

if (host) host.addEventListener("message", e => {
  const m = e.data;
  if (m.type === "installed") {
    installed = m.lines.map(parseLine);
    $("installedInfo").textContent = m.scanning ? "Scanning for installed aircraft…" : installed.length + " aircraft installed.";
    renderPicker();
  } else if (m.type === "flown") {
    status(m.message, !m.ok);
  } else if (m.type === "useAircraft") {
    selected = parseLine(m.line);
    $("search").value = "";
    renderPicker();
    status("Selected " + aircraftText(selected) + ". New schedule with this aircraft uses it.");
  } else if (m.type === "deleteFlights") {
    // Deleted in the main window: the schedule with that registration, first origin and first departure.
    const same = (a, b) => String(a || "").trim().toUpperCase() === String(b || "").trim().toUpperCase();
    model.schedules = model.schedules.filter(s => !m.items.some(d => same(s.registration, d.reg)
      && s.legs.length && same(s.legs[0].from, d.from) && same(s.legs[0].depart, d.dep)));
    save();
    render();
    post({ type: "deleted" });
  }
});

render();
post({ type: "ready" });
