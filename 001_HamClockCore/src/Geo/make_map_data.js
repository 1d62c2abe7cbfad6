// Makes world.mapv and map_labels.csv (this folder) and ../Dxcc/dxcc.csv from the Natural Earth
// outlines of the npm package world-atlas and the country file cty.csv (Debian: hamradio-files).
//   npm install --prefix /tmp/wa world-atlas topojson-client i18n-iso-countries
//   NODE_PATH=/tmp/wa/node_modules node make_map_data.js [/usr/share/hamradio-files/cty.csv]
// world.mapv is read by MapData.Load (MapData.cs): "MAPV", uint16 version 1, then sections of
// tag (MapLayerKind), LOD, int32 count, int32 length; each feature has minZoom (byte, 0.1),
// minLon, minLat, maxLon, maxLat (int16, 0.01°), a varint length, a varint ring count and per
// ring a varint point count and zigzag varint deltas of lon/lat in 0.0001°.
const fs = require('fs'), path = require('path'), topo = require('topojson-client'), iso = require('i18n-iso-countries');
const atlas = n => require('world-atlas/' + n + '.json');

function varint(out, v) { while (v >= 0x80) { out.push((v & 0x7f) | 0x80); v = Math.floor(v / 128); } out.push(v); }
const zig = v => v >= 0 ? 2 * v : -2 * v - 1;
// Points in 0.0001°, snapped onto ±180°/±90° so the reader finds the seams there.
function quant([lon, lat]) {
    let x = Math.round(lon * 1e4), y = Math.round(lat * 1e4);
    if (Math.abs(x) > 1799900) x = Math.sign(x) * 1800000;
    if (Math.abs(y) > 899900) y = Math.sign(y) * 900000;
    return [x, y];
}

function feature(rings, closed) {
    const rs = [];
    for (const r of rings) {
        const pts = [];
        for (const p of r.map(quant)) if (!pts.length || p[0] !== pts.at(-1)[0] || p[1] !== pts.at(-1)[1]) pts.push(p);
        if (closed && pts.length > 1 && pts[0][0] === pts.at(-1)[0] && pts[0][1] === pts.at(-1)[1]) pts.pop();
        if (pts.length >= (closed ? 3 : 2)) rs.push(pts);
    }
    if (!rs.length) return null;
    const body = [], box = [Infinity, Infinity, -Infinity, -Infinity];
    let cx = 0, cy = 0;
    varint(body, rs.length);
    for (const r of rs) {
        varint(body, r.length);
        for (const [x, y] of r) {
            varint(body, zig(x - cx)); varint(body, zig(y - cy)); cx = x; cy = y;
            box[0] = Math.min(box[0], x); box[1] = Math.min(box[1], y); box[2] = Math.max(box[2], x); box[3] = Math.max(box[3], y);
        }
    }
    const head = Buffer.alloc(9), len = [];
    head.writeInt16LE(Math.floor(box[0] / 100), 1); head.writeInt16LE(Math.floor(box[1] / 100), 3);
    head.writeInt16LE(Math.ceil(box[2] / 100), 5); head.writeInt16LE(Math.ceil(box[3] / 100), 7);
    varint(len, body.length);
    return Buffer.concat([head, Buffer.from(len), Buffer.from(body)]);
}

function section(kind, lod, features) {
    features = features.filter(f => f);
    const head = Buffer.alloc(10), body = Buffer.concat(features);
    head[0] = kind; head[1] = lod; head.writeInt32LE(features.length, 2); head.writeInt32LE(body.length, 6);
    return Buffer.concat([head, body]);
}

const polygonsOf = g => g.type === 'Polygon' ? [g.coordinates] : g.type === 'MultiPolygon' ? g.coordinates : [];
// world-atlas keeps rings whole across the antimeridian; the map is flat, so each ring is unwrapped
// (a ring around a pole is closed along it) and cut into the -180°..180° window.
function clip(r, keep, edge) {
    const out = [];
    r.forEach((a, i) => {
        const b = r[(i + 1) % r.length];
        if (keep(a[0])) out.push(a);
        if (keep(a[0]) !== keep(b[0])) out.push([edge, a[1] + (b[1] - a[1]) * (edge - a[0]) / (b[0] - a[0])]);
    });
    return out;
}
function flat(polygon) {
    const rings = [];
    for (const ring of polygon) {
        const r = [ring[0]];
        for (const [x, y] of ring.slice(1)) r.push([x + 360 * Math.round((r.at(-1)[0] - x) / 360), y]);
        const end = r.at(-1)[0];
        if (Math.abs(end - r[0][0]) > 180) { const pole = r[0][1] < 0 ? -90 : 90; r.push([end, pole], [r[0][0], pole]); } else r.pop();
        for (const k of [-360, 0, 360]) {
            const c = clip(clip(r.map(([x, y]) => [x + k, y]), x => x <= 180, 180), x => x >= -180, -180);
            if (c.length >= 3) rings.push(c);
        }
    }
    return rings;
}
const LAND = 1, BORDERS = 3;   // MapLayerKind; world-atlas has no lakes or rivers, no border crosses 180°
const parts = [Buffer.from('MAPV'), Buffer.from([1, 0])];
['110m', '50m'].forEach((res, lod) => {
    const land = atlas('land-' + res), countries = atlas('countries-' + res);
    parts.push(section(LAND, lod, polygonsOf(topo.feature(land, land.objects.land).features[0].geometry).map(p => feature(flat(p), true))));
    const mesh = topo.mesh(countries, countries.objects.countries, (a, b) => a !== b);
    parts.push(section(BORDERS, lod, mesh.coordinates.map(l => feature([l], false))));
});
fs.writeFileSync(path.join(__dirname, 'world.mapv'), Buffer.concat(parts));

// Countries of the 50m set: the one holding an entity's point gives its flag (ISO 3166 alpha-2)
// when the name does not, and the size of the polygon holding it (or the largest one of its name)
// the label's zoom; entities inside a polygon owned by a country of that name (Vatican in Italy)
// get the last zoom.
const c50 = atlas('countries-50m');
const shapes = topo.feature(c50, c50.objects.countries).features
    .flatMap(f => polygonsOf(f.geometry).map(p => ({ flag: iso.numericToAlpha2(f.id) || '', rings: flat(p) })));
function inside(s, x, y) {
    let c = false;
    for (const r of s.rings)
        for (let i = 0, j = r.length - 1; i < r.length; j = i++)
            if ((r[i][1] > y) !== (r[j][1] > y) && x < (r[j][0] - r[i][0]) * (y - r[i][1]) / (r[j][1] - r[i][1]) + r[i][0]) c = !c;
    return c;
}
function areaKm2(s) {
    let a = 0;
    for (const r of s.rings)
        for (let i = 0, j = r.length - 1; i < r.length; j = i++) a += r[j][0] * r[i][1] - r[i][0] * r[j][1];
    return Math.abs(a / 2) * 111.32 * 111.32 * Math.cos(s.rings[0][0][1] * Math.PI / 180);
}
function nearest(x, y) {
    let best = null, d = 1.5 * 1.5;
    for (const s of shapes) for (const [px, py] of s.rings.flat()) {
        const e = (px - x) ** 2 + (py - y) ** 2;
        if (e < d) { d = e; best = s; }
    }
    return best;
}

const ctyPath = process.argv[2] || '/usr/share/hamradio-files/cty.csv';
const entities = new Map();
for (const line of fs.readFileSync(ctyPath, 'utf8').split(/\r?\n/)) {
    const c = line.split(',');
    if (c.length < 10 || entities.has(c[2])) continue;
    const lat = +c[6], lon = -c[7], named = iso.getAlpha2Code(c[1], 'en');
    const hit = shapes.find(s => inside(s, lon, lat)) || shapes.filter(s => s.flag === named).sort((a, b) => areaKm2(b) - areaKm2(a))[0];
    if (hit && named === hit.flag) hit.owner = c[2];
    entities.set(c[2], { c, lat: lat.toFixed(2), lon: lon.toFixed(2), hit, flag: named || (hit || nearest(lon, lat) || {}).flag || '' });
}
const dxcc = ['# number;name;deleted;flag;continent;cq;itu;lat;lon (made by ../Geo/make_map_data.js from cty.csv)'];
const labels = ['# dxcc;min_zoom;lat;lon;name (made by make_map_data.js)'];
for (const [n, { c, lat, lon, hit, flag }] of entities) {
    const area = hit && (hit.owner ?? n) === n ? areaKm2(hit) : 0;
    const zoom = area > 1e6 ? 2 : area > 1e5 ? 3 : area > 1e4 ? 4 : 5;
    dxcc.push([n, c[1], 'N', flag, c[3], c[4], c[5], lat, lon].join(';'));
    labels.push([n, zoom, lat, lon, c[1]].join(';'));
}
fs.writeFileSync(path.join(__dirname, '../Dxcc/dxcc.csv'), dxcc.join('\n') + '\n');
fs.writeFileSync(path.join(__dirname, 'map_labels.csv'), labels.join('\n') + '\n');
