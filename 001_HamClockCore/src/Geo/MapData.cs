/*
 * Loads a compact binary world map into layers of features, but only indexes it: Load checks the
 * header and walks tagged sections, and ReadGeometry records each feature's bounding box plus the
 * offset of its encoded outline. Outlines are decoded later, on demand, by Decode, which
 * MapFeature calls while holding SyncRoot, so the byte array must stay alive and unchanged for the
 * whole lifetime of the instance. Layers are looked up by kind and level of detail through Get or
 * GetBest. MapLabels separately reads country label positions from an embedded CSV once and sorts
 * them by minimum zoom.
 */
using System.Buffers.Binary;
using System.Text;
using HamClock.Core.Dxcc;
using HamClock.Core.Infrastructure;
namespace HamClock.Core.Geo;

public sealed class MapData
{
    /// <summary>
    /// Coordinates are integers in units of 0.0001°, so XMax and YMax mean ±180° longitude and ±90°
    /// latitude.
    /// </summary>
    private const double Unit = 0.0001;
    private const int XMax = 1800000;
    private const int YMax = 900000;

    public const string ResourceName = "HamClock.Core.Geo.world.mapv";
    /// <summary>
    /// A failed load is logged and leaves Default as null instead of throwing; Lazy caches that
    /// null, so the load is not retried.
    /// </summary>
    private static readonly Lazy<MapData?> DefaultLazy = new(LoadDefault, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Kept for the instance's lifetime because every MapFeature offset points into it.
    /// </summary>
    private readonly byte[] _data;
    private readonly List<MapLayer> _layers = new();
    /// <summary>
    /// One lock shared by all features of this instance for their lazy decoding.
    /// </summary>
    internal readonly object SyncRoot = new();

    private MapData(byte[] data)
    {
        _data = data;
    }

    public static MapData? Default => DefaultLazy.Value;
    public IReadOnlyList<MapLayer> Layers => _layers;
    /// <summary>
    /// -1 when no layer was read.
    /// </summary>
    public int MaxLod => _layers.Count == 0 ? -1 : _layers.Max(l => l.Lod);

    private static MapData? LoadDefault()
    {
        try
        {
            return LoadEmbedded();
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "MapData");
            return null;
        }
    }

    public static MapData LoadEmbedded()
    {
        using Stream s = typeof(MapData).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new FileNotFoundException("Brak zasobu mapy " + ResourceName);
        return Load(s);
    }

    public static MapData Load(Stream s)
    {
        using MemoryStream ms = new();
        s.CopyTo(ms);
        return Load(ms.ToArray());
    }

    public static MapData Load(byte[] data)
    {
        if (data.Length < 16 || data[0] != 'M' || data[1] != 'A' || data[2] != 'P' || data[3] != 'V')
            throw new InvalidDataException("To nie jest plik danych mapy (brak nagłówka MAPV).");
        // The version is in bytes 4–5, and sections start right after it, at offset 6.
        if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)) != 1)
            throw new InvalidDataException("Nieobsługiwana wersja pliku danych mapy.");
        MapData md = new(data);
        int p = 6;
        // Each section has a 10-byte little-endian header: tag, level of detail, feature count
        // (int32) and payload length (int32). The loop ends when fewer than 10 bytes remain.
        while (p + 10 <= data.Length)
        {
            int tag = data[p], lod = data[p + 1];
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p + 2));
            int len = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p + 6));
            p += 10;
            if (tag == 0) break;
            if (len < 0 || count < 0 || p + len > data.Length)
                throw new InvalidDataException("Uszkodzony plik danych mapy.");
            // Tag 0 has already ended the loop, so only tags 1–5 become layers; higher tags are
            // skipped by their length.
            if (tag <= 5) md.ReadGeometry((MapLayerKind)tag, lod, count, p, p + len);
            p += len;
        }
        return md;
    }

    public MapLayer? Get(MapLayerKind kind, int lod)
    {
        foreach (MapLayer l in _layers)
            if (l.Kind == kind && l.Lod == lod) return l;
        return null;
    }

    /// <summary>Najlepszy dostępny zestaw przy żądanym LOD (najpierw niższe poziomy, potem wyższe do 2).</summary>
    public MapLayer? GetBest(MapLayerKind kind, int lod)
    {
        // Example: lod 1 tries 1, then 0, then 2; lod 3 tries 3, 2, 1, 0 and never searches
        // upward.
        for (int l = lod; l >= 0; l--)
        {
            MapLayer? m = Get(kind, l);
            if (m != null) return m;
        }
        for (int l = lod + 1; l <= 2; l++)
        {
            MapLayer? m = Get(kind, l);
            if (m != null) return m;
        }
        return null;
    }

    private void ReadGeometry(MapLayerKind kind, int lod, int count, int p, int end)
    {
        byte[] d = _data;
        // Only land and lake layers are closed polygons that get orientation and seam flags.
        bool polygons = kind is MapLayerKind.Land or MapLayerKind.Lakes;
        MapFeature[] arr = new MapFeature[count];
        for (int i = 0; i < count; i++)
        {
            // Each feature has a 9-byte bounding header: minZoom from one unsigned byte in tenths,
            // the bounding box as int16 in hundredths of a degree; a varint length of the encoded
            // outline follows.
            if (p + 9 > end) throw new InvalidDataException("Uszkodzony plik danych mapy.");
            float minZoom = d[p] / 10f;
            float minLon = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + 1)) / 100f;
            float minLat = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + 3)) / 100f;
            float maxLon = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + 5)) / 100f;
            float maxLat = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p + 7)) / 100f;
            p += 9;
            int len = (int)ReadVar(d, ref p);
            if (len < 0 || p + len > end) throw new InvalidDataException("Uszkodzony plik danych mapy.");
            // The feature keeps only the offset where its ring count starts, and len is used here
            // just to reach the next feature.
            arr[i] = new MapFeature(this, polygons, minZoom, minLon, minLat, maxLon, maxLat, p);
            p += len;
        }
        _layers.Add(new MapLayer(kind, lod, arr));
    }

    /// <summary>
    /// Unsigned base-128 varint with the low seven bits first; a set high bit means another byte
    /// follows. Example: 0xAC 0x02 gives 44 + 2·128 = 300. If the fifth byte also has its high bit
    /// set, the shift exceeds 28 and decoding throws.
    /// </summary>
    private static uint ReadVar(byte[] d, ref int p)
    {
        uint r = 0;
        int shift = 0;
        while (true)
        {
            byte b = d[p++];
            r |= (uint)(b & 0x7F) << shift;
            if (b < 0x80) break;
            shift += 7;
            if (shift > 28) throw new InvalidDataException("Uszkodzony plik danych mapy (varint).");
        }
        return r;
    }

    /// <summary>
    /// Zigzag decoding maps 0→0, 1→−1, 2→1, 3→−2, so small deltas of either sign fit in one byte.
    /// </summary>
    private static int UnZig(uint v) => (int)((v >> 1) ^ (uint)-(int)(v & 1));

    /// <summary>Dekoduje kontury o offsetcie; dla wielokątów zwraca wskazania szwów (krawędzie na ±180° dł. lub ±90° szer.).</summary>
    internal void Decode(int offset, bool polygons, out float[][] rings, out bool[][]? seams, out bool[] ccw)
    {
        byte[] d = _data;
        int p = offset;
        int n = (int)ReadVar(d, ref p);
        rings = new float[n][];
        seams = new bool[n][];
        ccw = new bool[n];
        // The running position is not reset between rings, so each ring's first point is a delta
        // from the last point of the previous ring.
        int cx = 0, cy = 0;
        for (int ri = 0; ri < n; ri++)
        {
            int m = (int)ReadVar(d, ref p);
            float[] pts = new float[m * 2];
            int[]? px = polygons ? new int[m] : null;
            int[]? py = polygons ? new int[m] : null;
            for (int i = 0; i < m; i++)
            {
                cx += UnZig(ReadVar(d, ref p));
                cy += UnZig(ReadVar(d, ref p));
                pts[2 * i] = (float)(cx * Unit);
                pts[2 * i + 1] = (float)(cy * Unit);
                if (px != null) { px![i] = cx; py![i] = cy; }
            }
            rings[ri] = pts;
            // For line layers, every seams entry stays null and every ccw entry stays false.
            if (px != null && m > 0)
            {
                // Shoelace sum (twice the signed area), closing the ring from the last point back
                // to the first. Example: (0,0),(1,0),(1,1),(0,1) sums to 2, which is positive, so
                // the ring is counterclockwise with longitude as x.
                double area = 0;
                bool[]? seam = null;
                for (int i = 0; i < m; i++)
                {
                    int j = i + 1 == m ? 0 : i + 1;
                    area += (double)px![i] * py![j] - (double)px[j] * py[i];
                    // An edge from point i to the next is a seam when both ends lie on the same
                    // ±180° meridian or on the same ±90° parallel.
                    if ((px[i] == px[j] && (px[i] == XMax || px[i] == -XMax)) ||
                        (py[i] == py[j] && (py[i] == YMax || py[i] == -YMax)))
                    {
                        // Allocated only at the first seam, so a ring without seams keeps null.
                        seam ??= new bool[m];
                        seam[i] = true;
                    }
                }
                seams[ri] = seam;
                ccw[ri] = area > 0;
            }
        }
    }
}

public sealed record MapLabel(int Dxcc, double MinZoom, double Lat, double Lon, string Name);

/// <summary>Nazwy krajów na mapie (map_labels.csv): dxcc;min_zoom;lat;lon;nazwa.</summary>
public static class MapLabels
{
    private static readonly Lazy<IReadOnlyList<MapLabel>> AllLabels = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    public static IReadOnlyList<MapLabel> All => AllLabels.Value;

    private static IReadOnlyList<MapLabel> Load()
    {
        List<MapLabel> list = new();
        try
        {
            using Stream? s = typeof(MapLabels).Assembly.GetManifestResourceStream("HamClock.Core.Geo.map_labels.csv");
            // A missing resource gives an empty list.
            if (s == null) return list;
            using StreamReader r = new(s, System.Text.Encoding.UTF8);
            DxccDatabase db = DxccDatabase.Shared;
            string? l;
            while ((l = r.ReadLine()) != null)
            {
                if (l.Length == 0 || l[0] == '#') continue;
                string[] f = l.Split(';');
                if (f.Length < 5 || !int.TryParse(f[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int dxcc)) continue;
                // A local name from the DXCC database takes precedence; the CSV name field is used
                // only when the database gives none.
                string? name = db.Get(dxcc)?.LocalName;
                list.Add(new MapLabel(dxcc, D(f[1]), D(f[2]), D(f[3]), string.IsNullOrEmpty(name) ? f[4].Trim() : name!));
            }
        }
        catch (Exception ex)
        {
            // A malformed number makes D throw, which stops reading at that line; labels read
            // before it are kept and still sorted.
            Log.AddException(ex, "Etykiety krajów");
        }
        list.Sort((a, b) => a.MinZoom.CompareTo(b.MinZoom));
        double D(string v) => double.Parse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        return list;
    }
}
