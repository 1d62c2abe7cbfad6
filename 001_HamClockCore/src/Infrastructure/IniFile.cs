/*
 * Holds an INI file in memory as sections of key/value pairs, with section and key names matched
 * ignoring case, and writes it back when asked. Load replaces the map from disk. The typed Read
 * helpers parse stored strings with the invariant culture. Write and RemoveSection mark the map
 * dirty, and Save rewrites the file only when it is dirty or forced. One lock guards every access
 * to the map.
 */
using System.Globalization;
using System.Text;

namespace HamClock.Core.Infrastructure;

public sealed class IniFile
{
    public string FileName { get; }
    /// <summary>
    /// Set when the file could not be read or did not look like INI text; the next Save then copies
    /// the old file to a timestamped .bak before overwriting it.
    /// </summary>
    public bool LoadFailed { get; private set; }
    private bool _dirty;

    private readonly Dictionary<string, Dictionary<string, string>> _data
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public IniFile(string fileName)
    {
        FileName = fileName;
        Load();
    }

    public void Load()
    {
        lock (_sync)
        {
            _data.Clear();
            if (!File.Exists(FileName)) return;

            List<string>? lines = null;
            // Makes up to five read attempts, 100 ms apart, while reading throws IOException.
            for (int attempt = 0; attempt < 5 && lines == null; attempt++)
            {
                try { lines = SharedFile.Lines(SharedFile.ReadAllBytes(FileName)); }
                catch (IOException) { Thread.Sleep(100); }
            }
            if (lines == null)
            {
                LoadFailed = true;
                return;
            }

            Dictionary<string, string>? cur = null;
            bool sawSection = false, sawCandidate = false;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;

                sawCandidate = true;
                // A NUL character marks the content as not text; parsing stops but keeps what was
                // read so far.
                if (line.Contains('\0')) { LoadFailed = true; break; }

                if (line[0] == '[' && line[^1] == ']')
                {
                    string name = line[1..^1].Trim();
                    // A repeated section header reopens the existing section, so their keys merge,
                    // and a repeated key keeps its last value.
                    if (!_data.TryGetValue(name, out cur))
                    {
                        cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _data[name] = cur;
                    }
                    sawSection = true;
                    continue;
                }

                int eq = line.IndexOf('=');
                // Lines without '=', with an empty key (eq == 0), or before the first section
                // header are dropped.
                if (eq > 0 && cur != null)
                    cur[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }

            // For example, a file of bare "key=value" lines with no header counts as a failed
            // load.
            if (sawCandidate && !sawSection)
            {
                LoadFailed = true;
            }
        }
    }

    public string Read(string section, string key, string def = "")
    {
        lock (_sync)
            return _data.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : def;
    }

    public int ReadInt(string section, string key, int def = 0)
        => int.TryParse(Read(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;

    public long ReadLong(string section, string key, long def = 0)
        => long.TryParse(Read(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : def;

    /// <summary>
    /// Commas count as decimal points, so "3,5" and "3.5" both give 3.5.
    /// </summary>
    public double ReadDouble(string section, string key, double def = 0)
        => double.TryParse(Read(section, key, "").Replace(',', '.'), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double v) ? v : def;

    public bool ReadBool(string section, string key, bool def = false)
    {
        string s = Read(section, key, "");
        // Only "1", "true" and "yes" in any case are true; any other non-empty value such as "0"
        // or "on" is false, and only a missing or empty value returns def.
        return s.Length == 0 ? def
             : s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    // bool before IFormattable so the invariant "1"/"0" encoding wins.
    public void Write(string section, string key, object? value)
    {
        string s = value switch
        {
            null => "",
            bool b => b ? "1" : "0",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        // CR is dropped and LF is stored as a backslash followed by n, so each value stays on one
        // line of the file.
        s = s.Replace("\r", "").Replace("\n", "\\n");

        lock (_sync)
        {
            if (!_data.TryGetValue(section, out var sec))
            {
                sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[section] = sec;
            }
            // Writing an unchanged value leaves the map clean, so a Save that is not forced skips
            // the disk.
            if (sec.TryGetValue(key, out var old) && old == s) return;
            sec[key] = s;
            _dirty = true;
        }
    }

    public IReadOnlyDictionary<string, string> ReadSection(string section)
    {
        // Returns a copy, so callers never touch the map outside the lock; a missing section
        // yields an empty dictionary.
        lock (_sync)
            return _data.TryGetValue(section, out var s)
                ? new Dictionary<string, string>(s, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>();
    }

    public void RemoveSection(string section)
    {
        lock (_sync)
            if (_data.Remove(section)) _dirty = true;
    }

    public void Save(bool force = false)
    {
        string content;
        lock (_sync)
        {
            // The text is built under the lock, and the file is written after the lock is
            // released, so disk I/O does not hold up readers.
            if (!_dirty && !force) return;

            var sb = new StringBuilder();
            foreach (var (name, sec) in _data)
            {
                sb.Append('[').Append(name).AppendLine("]");
                foreach (var (k, v) in sec)
                    sb.Append(k).Append('=').AppendLine(v);
                sb.AppendLine();
            }
            content = sb.ToString();
            _dirty = false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);

            if (LoadFailed && File.Exists(FileName))
            {
                File.Copy(FileName,
                    $"{FileName}.{DateTime.Now:yyyy-MM-dd_HHmmss}.bak", true);
                LoadFailed = false;
            }

            // Writing a temporary file and then moving it over the target leaves the old file in
            // place if the write fails partway.
            string tmp = FileName + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            File.Move(tmp, FileName, true);
        }
        catch (Exception e)
        {
            Log.AddException(e, "IniFile.Save");
            // As a last resort the text goes to a sibling file whose .ini extension is replaced by
            // .unsaved.ini; errors there are ignored.
            try { File.WriteAllText(Path.ChangeExtension(FileName, ".unsaved.ini"), content); }
            catch { }
        }
    }
}
