/*
 * Turns what the user built in the editor into a schedule package: schedule.json as the program's
 * ScheduleLoader reads it, one MSFS flight plan (.pln) per leg under plans/, and a stored zip of
 * those files (no compression, CRC-32 per entry). No browser API is needed here, so the same code
 * runs in the page and in the program's tests.
 */
"use strict";

/** "HH:MM" to minutes after 00:00 UTC, or an error naming the field. */
function clockMinutes(text, what) {
  const m = /^\s*(\d{1,2}):(\d{2})\s*$/.exec(text || "");
  if (!m || +m[1] > 23 || +m[2] > 59) throw new Error(what + ": enter a time as HH:MM (UTC), not \"" + (text || "") + "\".");
  return +m[1] * 60 + +m[2];
}

/** A latitude or longitude as a .pln writes it, e.g. N51° 28' 12.00". */
function dms(value, positive, negative) {
  const a = Math.abs(value);
  const deg = Math.floor(a), min = Math.floor((a - deg) * 60), sec = ((a - deg) * 60 - min) * 60;
  return (value < 0 ? negative : positive) + deg + "\u00b0 " + min + "' " + sec.toFixed(2) + "\"";
}

function worldPosition(ap) {
  const alt = (ap.elevationFt >= 0 ? "+" : "-") + Math.abs(ap.elevationFt).toFixed(2).padStart(9, "0");
  return dms(ap.lat, "N", "S") + "," + dms(ap.lon, "E", "W") + "," + alt;
}

function xmlText(s) {
  return String(s).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;");
}

/** An IFR flight plan from one airport to another at the leg's cruise altitude. */
function planXml(from, to, cruiseAltFt) {
  const point = ap => "    <ATCWaypoint id=\"" + xmlText(ap.icao) + "\">\n" +
    "      <ATCWaypointType>Airport</ATCWaypointType>\n" +
    "      <WorldPosition>" + worldPosition(ap) + "</WorldPosition>\n" +
    "      <ICAO><ICAOIdent>" + xmlText(ap.icao) + "</ICAOIdent></ICAO>\n" +
    "    </ATCWaypoint>\n";
  return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
    "<SimBase.Document Type=\"AceXML\" version=\"1,0\">\n" +
    "  <Descr>AceXML Document</Descr>\n" +
    "  <FlightPlan.FlightPlan>\n" +
    "    <Title>" + xmlText(from.icao + " to " + to.icao) + "</Title>\n" +
    "    <FPType>IFR</FPType>\n" +
    "    <RouteType>HighAlt</RouteType>\n" +
    "    <CruisingAlt>" + cruiseAltFt + "</CruisingAlt>\n" +
    "    <DepartureID>" + xmlText(from.icao) + "</DepartureID>\n" +
    "    <DepartureLLA>" + worldPosition(from) + "</DepartureLLA>\n" +
    "    <DestinationID>" + xmlText(to.icao) + "</DestinationID>\n" +
    "    <DestinationLLA>" + worldPosition(to) + "</DestinationLLA>\n" +
    "    <Descr>" + xmlText(from.icao + ", " + to.icao) + "</Descr>\n" +
    "    <DepartureName>" + xmlText(from.icao) + "</DepartureName>\n" +
    "    <DestinationName>" + xmlText(to.icao) + "</DestinationName>\n" +
    point(from) + point(to) +
    "  </FlightPlan.FlightPlan>\n" +
    "</SimBase.Document>\n";
}

/**
 * The package's files from the editor's model: { name, airports: [{icao, lat, lon, elevationFt}],
 * schedules: [{registration, title, livery, atcAirline, percent, cruiseKts, legs: [{flightNumber,
 * from, to, depart, arrive, cruiseAltFt}]}] }. Throws an Error that says what to fix.
 */
function isNumber(v) {
  return v !== "" && v !== null && v !== undefined && isFinite(v);
}

function packageFiles(model) {
  const airports = {};
  for (const a of model.airports) {
    const icao = String(a.icao || "").trim().toUpperCase();
    if (!icao) continue;
    if (!isNumber(a.lat) || !isNumber(a.lon))
      throw new Error("Airport " + icao + ": enter its latitude and longitude.");
    airports[icao] = { icao, lat: +a.lat, lon: +a.lon, elevationFt: +a.elevationFt || 0 };
  }
  if (!model.schedules.length) throw new Error("Add a schedule first.");
  const files = [];
  const schedules = model.schedules.map((s, i) => {
    const reg = String(s.registration || "").trim();
    if (!reg) throw new Error("Schedule " + (i + 1) + ": enter a registration.");
    if (!s.title) throw new Error(reg + ": choose an aircraft.");
    if (!s.legs.length) throw new Error(reg + ": add a leg.");
    // Cycle minutes count from 00:00 UTC of the schedule's day. A time earlier than the one before
    // it is on the next day, so every leg departs after the previous arrival and arrives after it
    // departs.
    let day = 0, last = -1;
    const legs = s.legs.map((l, j) => {
      const what = reg + " leg " + (j + 1);
      const from = airports[String(l.from || "").trim().toUpperCase()];
      const to = airports[String(l.to || "").trim().toUpperCase()];
      if (!from || !to) throw new Error(what + ": add both airports to the airport list.");
      let dep = clockMinutes(l.depart, what + " departure") + day;
      if (dep < last) { day += 1440; dep += 1440; }
      let arr = clockMinutes(l.arrive, what + " arrival") + day;
      if (arr <= dep) { day += 1440; arr += 1440; }
      last = arr;
      const cruiseAltFt = Math.round(+l.cruiseAltFt) || 0;
      const pln = "plans/s" + (i + 1) + "_leg" + (j + 1) + "_" + from.icao.replace(/[^A-Z0-9]/g, "") +
        "-" + to.icao.replace(/[^A-Z0-9]/g, "") + ".pln";
      files.push({ name: pln, text: planXml(from, to, cruiseAltFt) });
      return {
        leg: j + 1, flightNumber: String(l.flightNumber || "").trim(), from: from.icao, to: to.icao,
        depart: { time: l.depart.trim(), cycleMinute: dep }, arrive: { time: l.arrive.trim(), cycleMinute: arr },
        cruiseAltFt, pln,
      };
    });
    return {
      registration: reg, aircraftTitle: s.title, aircraftLivery: s.livery || "",
      atcAirline: String(s.atcAirline || "").trim(), percent: isNumber(s.percent) ? Math.round(+s.percent) : 100,
      period: "daily", periodMinutes: 1440, cruiseKts: +s.cruiseKts || undefined, legs,
    };
  });
  const used = new Set();
  schedules.forEach(s => s.legs.forEach(l => { used.add(l.from); used.add(l.to); }));
  const schedule = {
    format: "simple-traffic-schedule", version: 1, package: String(model.name || "").trim() || "My traffic",
    airports: Object.values(airports).filter(a => used.has(a.icao)), schedules,
  };
  files.unshift({ name: "schedule.json", text: JSON.stringify(schedule, null, 2) });
  return files;
}

function utf8(text) {
  const out = [];
  for (const ch of text) {
    const c = ch.codePointAt(0);
    if (c < 0x80) out.push(c);
    else if (c < 0x800) out.push(0xc0 | c >> 6, 0x80 | c & 63);
    else if (c < 0x10000) out.push(0xe0 | c >> 12, 0x80 | c >> 6 & 63, 0x80 | c & 63);
    else out.push(0xf0 | c >> 18, 0x80 | c >> 12 & 63, 0x80 | c >> 6 & 63, 0x80 | c & 63);
  }
  return out;
}

function crc32(bytes) {
  let crc = -1;
  for (const b of bytes) {
    crc ^= b;
    for (let k = 0; k < 8; k++) crc = crc >>> 1 ^ (crc & 1 ? 0xedb88320 : 0);
  }
  return (crc ^ -1) >>> 0;
}

/** A zip of the files, stored without compression: local entries, central directory, end record. */
function zipBytes(files) {
  const out = [], central = [];
  const u16 = (a, v) => a.push(v & 255, v >> 8 & 255);
  const u32 = (a, v) => a.push(v & 255, v >> 8 & 255, v >> 16 & 255, v >>> 24);
  const add = (a, bytes) => { for (const b of bytes) a.push(b); };
  for (const f of files) {
    const name = utf8(f.name), data = utf8(f.text), crc = crc32(data), offset = out.length;
    // Version 2.0, UTF-8 names, stored, 1980-01-01 00:00, sizes.
    const common = a => { u16(a, 20); u16(a, 0x800); u16(a, 0); u16(a, 0); u16(a, 33); u32(a, crc); u32(a, data.length); u32(a, data.length); u16(a, name.length); u16(a, 0); };
    u32(out, 0x04034b50); common(out); add(out, name); add(out, data);
    u32(central, 0x02014b50); u16(central, 20); common(central);
    u16(central, 0); u16(central, 0); u16(central, 0); u32(central, 0); u32(central, offset); add(central, name);
  }
  const start = out.length;
  add(out, central);
  u32(out, 0x06054b50); u16(out, 0); u16(out, 0); u16(out, files.length); u16(out, files.length);
  u32(out, central.length); u32(out, start); u16(out, 0);
  return out;
}

function base64(bytes) {
  const abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
  let s = "";
  for (let i = 0; i < bytes.length; i += 3) {
    const n = bytes[i] << 16 | (bytes[i + 1] || 0) << 8 | (bytes[i + 2] || 0);
    s += abc[n >> 18] + abc[n >> 12 & 63] + (i + 1 < bytes.length ? abc[n >> 6 & 63] : "=") + (i + 2 < bytes.length ? abc[n & 63] : "=");
  }
  return s;
}

/** The package zip in base64, as the "fly" message carries it. */
function packageZipBase64(model) {
  return base64(zipBytes(packageFiles(model)));
}
