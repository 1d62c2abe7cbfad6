/*
 * Decides where the app keeps writable data and exposes its folder and config-file paths. Root is
 * resolved once and cached: the executable folder if a probe file can be written there, otherwise
 * a HamClock folder under the user's application-data folder, or the profile folder if that is
 * empty. ConfigDir and LogDir sit under Root and are created on every access.
 */
namespace HamClock.Core.Infrastructure;

public static class AppPaths
{
    public const string AppName = "HamClock";

    public static string ExeDir => AppContext.BaseDirectory;

    private static string? _root;

    public static string Root => _root ??= ResolveRoot();

    public static string ConfigDir => Ensure(Path.Combine(Root, "CONFIGS"));
    public static string LogDir => Ensure(Path.Combine(Root, "LOGS", "LOG_HamClock"));
    public static string LanguagesDir => Path.Combine(ExeDir, "LANGUAGES");

    public static string ConfigFile => Path.Combine(ConfigDir, "Config_HamClock.ini");

    /// <summary>
    /// Compares full paths without a trailing separator and ignoring case, so Root resolved to the
    /// executable folder counts as portable.
    /// </summary>
    public static bool IsPortable =>
        string.Equals(Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(ExeDir).TrimEnd(Path.DirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    private static string ResolveRoot()
    {
        string exe = ExeDir;
        if (IsWritable(exe)) return exe;

        string fallback = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrEmpty(fallback))
            fallback = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Ensure(Path.Combine(fallback, AppName));
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            // A folder inside a macOS app bundle is treated as read-only without probing.
            if (OperatingSystem.IsMacOS() && dir.Contains(".app/Contents/"))
                return false;
            string probe = Path.Combine(dir, ".write_test_" + Environment.ProcessId);
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static string Ensure(string dir)
    {
        // Creation errors are swallowed, so callers still get the path even if it was not created.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }
}
