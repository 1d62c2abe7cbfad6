using System.Threading.Tasks;
using Avalonia;

namespace HamClock.App.Controls;

/// <summary>
/// Per-pixel maps for the textured globe, keyed by the view geometry (size, radius, center,
/// latitude, texture size) and the theme. The sphere→texture mapping depends only on those, so
/// <see cref="Prepare"/> computes it once; <see cref="Compose"/> is the per-frame remainder:
/// a bilinear texture sample, the shade, the night overlay, the atmosphere rim and the limb
/// coverage. Both run threaded.
/// </summary>
internal sealed class GlobeTextureView
{
    int[] _rowX0 = [], _rowN = [], _rowStart = [];   // disc extent per row
    int[] _col = [], _off = [], _wgt = [];           // per pixel: texture column ×256, texture row offset,
                                                     // row fraction ×256 | coverage << 16
    float[] _gx = [], _gy = [], _gz = [];            // per pixel: point on the unit sphere
    uint[] _rim = [];                                // per pixel: premultiplied atmosphere colour
    ushort[] _shade = [];                            // per pixel: shade factor, 8.8
    (int W, int H, double R, double Cx, double Cy, double Lat0, int T, bool Light) _key;
    int _rows, _y0;

    /// <summary>
    /// At most 8 workers, and at least 1.
    /// </summary>
    static readonly int Threads = Math.Max(1, Math.Min(8, Environment.ProcessorCount));

    public void Prepare(int w, int h, double r, double cx, double cy, double lat0, int t, bool light)
    {
        var key = (w, h, r, cx, cy, lat0, t, light);
        // An empty map never counts as cached, so the all-default key cannot skip the first build.
        if (key == _key && _col.Length > 0) return;
        _key = key;
        // Disc extent of every row.
        double rad = r + 0.5;
        int yTop = Math.Max(0, (int)Math.Floor(cy - rad));
        int yBot = Math.Min(h - 1, (int)Math.Ceiling(cy + rad));
        int rows = yBot >= yTop ? yBot - yTop + 1 : 0;
        _rows = rows;
        _y0 = yTop;
        _rowX0 = new int[rows];
        _rowN = new int[rows];
        _rowStart = new int[rows];
        int total = 0;
        for (int j = 0; j < rows; j++)
        {
            double py = cy - (yTop + j + 0.5);
            double dr = rad * rad - py * py;
            // Rows outside the disc keep a start index but a zero count, so Compose skips them
            // without a separate check.
            _rowStart[j] = total;
            if (dr <= 0) continue;
            double span = Math.Sqrt(dr);
            // A pixel is included when its center (x + 0.5) lies within ±span of cx.
            int x0 = Math.Max(0, (int)Math.Ceiling(cx - span - 0.5));
            int x1 = Math.Min(w - 1, (int)Math.Floor(cx + span - 0.5));
            if (x1 < x0) continue;
            _rowX0[j] = x0;
            _rowN[j] = x1 - x0 + 1;
            total += _rowN[j];
        }
        var col = _col = new int[total];
        var off = _off = new int[total];
        var wgt = _wgt = new int[total];
        var gx = _gx = new float[total];
        var gy = _gy = new float[total];
        var gz = _gz = new float[total];
        var rim = _rim = new uint[total];
        var shade = _shade = new ushort[total];
        double lat0r = lat0 * Math.PI / 180;
        double sl = Math.Sin(lat0r), cl = Math.Cos(lat0r);
        double rowScale = t / (2 * Math.PI), colScale = t * 256.0 / (2 * Math.PI);
        double a1 = (light ? 70 : 110) / 255.0, a2 = (light ? 90 : 140) / 255.0;
        // Center of the shade highlight, in view space.
        const double lx = -0.28, ly = 0.4;
        int[] rowX0 = _rowX0, rowN = _rowN, rowStart = _rowStart;
        Parallel.For(0, rows, new ParallelOptions { MaxDegreeOfParallelism = Threads }, j =>
        {
            int n = rowN[j], y = rowStart[j], x0 = rowX0[j];
            double pv = (cy - (yTop + j + 0.5)) / r;
            for (int k = 0; k < n; k++, y++)
            {
                double pu = (x0 + k + 0.5 - cx) / r;
                double d2 = pu * pu + pv * pv, d = Math.Sqrt(d2);

                // Edge coverage of the disc over one pixel; 256 = fully inside.
                double c = (1 - d) * r + 0.5;
                // Example: r = 100 and d = 1.0 give c = 0.5, so cov = 128. Partial pixels get at
                // least 1, so they stay distinct from the fully inside value.
                int cov = c >= 1 ? 256 : Math.Max(1, (int)(c * 256));
                double ux = pu, uy = pv;
                // Projecting onto the unit circle puts ring pixels on the limb (dx = 0), so they
                // still get a valid sphere point.
                if (d2 > 1) { ux /= d; uy /= d; d2 = 1; }  // outside: the ring needs the base direction
                double dx = Math.Sqrt(Math.Max(0, 1 - d2));
                var sx = -sl * uy + cl * dx;
                var sy = ux;
                var sz = cl * uy + sl * dx;
                gx[y] = (float)sx;
                gy[y] = (float)sy;
                gz[y] = (float)sz;
                // The column is in 1/256 texture columns, within ±T·128. Compose adds the
                // longitude shift and wraps the result.
                col[y] = (int)Math.Round(Math.Atan2(sy, sx) * colScale);
                double mv = (Math.PI - GlobeTexture.MercOfSin(sz)) * rowScale;  // in texture rows
                // The row is capped below t − 1 so that Compose's next-row read (p0 + ts) stays
                // inside the texture.
                mv = Math.Clamp(mv, 0, t - 1.001);
                int row = (int)mv;
                off[y] = row * t;
                wgt[y] = (int)((mv - row) * 256) | cov << Chunk;

                // Atmosphere rim, premultiplied; only near the limb.
                double inten = d <= 0.62 ? 0 :
                               d <= 0.97 ? (d - 0.62) / 0.35 * a1 : a1 + (a2 - a1) * Math.Min(1, (d - 0.97) / 0.03);
                // Each channel stays at or below the alpha, as premultiplied colour requires.
                // Example in the dark theme: a1 ≈ 0.431 and d = 0.795 give intensity 0.216 and
                // alpha 55.
                rim[y] = inten <= 0 ? 0 :
                    (uint)(255 * inten + 0.5) << 24 | (uint)(2 * inten + 0.5) << Chunk | (uint)(6 * inten + 0.5) << 8 | (uint)(14 * inten + 0.5);

                // Shade falls off with the distance from the highlight.
                double g = Math.Sqrt((pu - lx) * (pu - lx) + (pv - ly) * (pv - ly));
                // The factor is 266 (1.04) at the highlight and drops to 230 (0.90) at a distance
                // of 1.6 or more. Compose clamps each channel to 255 because the factor can exceed
                // 256.
                shade[y] = (ushort)Math.Round(256.0 * (1.04 - 0.14 * Math.Min(1.0, g / 1.6)));
            }
        });
    }

    const int Chunk = 16;  // rows per threaded unit

    /// <summary>
    /// Textured globe composed straight into the frame bitmap's rows. Bilinear sample of the
    /// texture via (_col,_off,_wgt), the shade, the night overlay from <paramref name="nightLut"/>
    /// (may be null), the atmosphere rim, then the limb coverage over what the bitmap already holds.
    /// </summary>
    public unsafe void Compose(nint dest, int stride, int width, GlobeTexture tex, double lon0,
        double sunX, double sunY, double sunZ, uint[] nightLut)
    {
        if (_rows == 0) return;
        int ts = tex.Size, T = ts * 256;
        double lon0n = (lon0 + 180) / 360;
        // lon0 is turned into a fraction of a turn and then into 1/256 columns. Example: lon0 = 0
        // gives 0.5, so shift = T/2.
        int shift = (int)Math.Round((lon0n - Math.Floor(lon0n)) * T);
        // Rounding a fraction just below 1 can give T.
        if (shift >= T) shift -= T;

        // View-space sun direction (undo the rotation by lon0) for the night lookup.
        double lon0r = lon0 * Math.PI / 180, cl = Math.Cos(lon0r), sl = Math.Sin(lon0r);
        float sx = (float)(sunX * cl + sunY * sl), sy = (float)(-sunX * sl + sunY * cl), sz = (float)sunZ;

        // Row chunks in parallel.
        int chunks = (_rows + Chunk - 1) / Chunk;
        var texPx = tex.Px;
        // Each chunk writes only its own bitmap rows and reads shared maps, so no locking is
        // needed.
        Parallel.For(0, chunks, new ParallelOptions { MaxDegreeOfParallelism = Threads }, ch =>
        {
            int from = ch * Chunk, to = Math.Min(_rows, from + Chunk);
            fixed (uint* tp = texPx) fixed (int* cp = _col) fixed (int* op = _off) fixed (int* wp = _wgt)
            fixed (float* gx = _gx) fixed (float* gy = _gy) fixed (float* gz = _gz)
            fixed (uint* rp = _rim) fixed (ushort* hp = _shade) fixed (uint* np = nightLut)
            for (int j = from; j < to; j++)
            {
                // Clips to the bitmap width when it is narrower than the width the maps were
                // prepared for.
                int x0 = _rowX0[j], n = Math.Min(_rowN[j], width - x0);
                if (n <= 0) continue;
                int i = _rowStart[j];
                // The multiply is widened to 64 bits so that row × stride cannot overflow for tall
                // bitmaps.
                var row = (uint*)((int*)(dest + (nint)(long)(_y0 + j) * stride) + x0);
                for (int k = 0; k < n; k++, i++)
                {
                    // Texture sample: column shifted by the longitude, modulo T.
                    int sc = cp[i] + shift;
                    // sc lies within [−T/2, 1.5T), so one add or one subtract brings it into [0,
                    // T).
                    if (sc >= T) sc -= T;
                    if (sc < 0) sc += T;
                    // The right neighbour wraps to column 0 at the seam.
                    int scF = sc >> 8, scC = scF + 1 == ts ? 0 : scF + 1;
                    uint cfu = (uint)(sc & 255), cu = 256 - cfu;
                    int wge = wp[i];
                    uint cfv = (uint)(wge & 65535), cv = 256 - cfv;
                    uint* p0 = tp + op[i], p1 = p0 + ts;
                    uint a = p0[scF], b = p0[scC], c = p1[scF], d = p1[scC];
                    // Red/blue and green are blended in separate lanes. Weights sum to 256, so no
                    // lane carries into the next. Texture alpha is dropped.
                    uint topRb = (a & 0xFF00FFu) * cu + (b & 0xFF00FFu) * cfu >> 8 & 0xFF00FFu,
                         topG = (a & 0xFF00u) * cu + (b & 0xFF00u) * cfu >> 8 & 0xFF00u,
                         botRb = (c & 0xFF00FFu) * cu + (d & 0xFF00FFu) * cfu >> 8 & 0xFF00FFu,
                         botG = (c & 0xFF00u) * cu + (d & 0xFF00u) * cfu >> 8 & 0xFF00u;
                    uint smpRb = topRb * cv + botRb * cfv >> 8 & 0xFF00FFu;
                    uint smpG = topG * cv + botG * cfv >> 8 & 0xFF00u;

                    // Shade, 8.8 per channel.
                    uint hf = hp[i];
                    uint rr = Math.Min(255u, (smpRb >> 16) * hf >> 8);
                    uint bb = Math.Min(255u, (smpRb & 0xFFu) * hf >> 8);
                    uint gg = Math.Min(255u, (smpG >> 8) * hf >> 8);
                    uint ground = 0xFF000000u | rr << Chunk | gg << 8 | bb;

                    // Night overlay, looked up by the angle to the sun.
                    if (np != null)
                    {
                        var dot = gx[i] * sx + gy[i] * sy + gz[i] * sz;
                        // A dot product of −1…1 maps to LUT slots 0…2047, with dot = 0 landing on
                        // slot 1023. The clamp absorbs float error.
                        ground = OverOpaque(
                            np[Math.Clamp((int)((dot + 1f) * 1023.5f), 0, 2047)], ground);
                    }
                    uint ring = rp[i];
                    if (ring != 0) ground = OverOpaque(ring, ground);  // premult atmo, over everything

                    // Limb coverage: out = src·cov + dst·(1−cov).
                    uint cov = (uint)(wge >>> Chunk);
                    // Pixels fully inside are written directly. Edge pixels blend with the
                    // background already in the bitmap.
                    if (cov >= 256) { row[k] = ground; continue; }
                    uint dd = row[k], o = 256 - cov;
                    uint orr = (ground & 0xFF00FFu) * cov + (dd & 0xFF00FFu) * o >> 8 & 0xFF00FFu;
                    uint og = (ground & 0xFF00u) * cov + (dd & 0xFF00u) * o >> 8 & 0xFF00u;
                    row[k] = 0xFF000000u | orr | og;
                }
            }
        });
    }

    /// <summary>Premultiplied <paramref name="top"/> over an opaque <paramref name="under"/>.</summary>
    static uint OverOpaque(uint top, uint under)
    {
        uint a = top >> 24;
        if (a == 0) return under;
        uint inv = 255 - a;
        uint rb = (under & 0xFF00FFu) * inv >> 8 & 0xFF00FFu;
        uint g = (under & 0xFF00u) * inv >> 8 & 0xFF00u;
        // Because top is premultiplied, its channels are added unscaled. The result is always
        // opaque.
        return 0xFF000000u | ((top & 0xFF00FFu) + rb & 0xFF00FFu) | ((top & 0xFF00u) + g & 0xFF00u);
    }
}
