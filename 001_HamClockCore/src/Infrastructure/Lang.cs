using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace HamClock.Core.Infrastructure;

/// <summary>
/// Runtime językowy: tłumaczenia są <b>plikami</b> INI edytowanymi bez rebuildu. Katalog „LANG_HamClock”
/// w katalogu języków, po jednym INI na język (nazwa pliku = kod kultury, np. „pl-PL.ini”).
/// Brak pliku ⇒ teksty wbudowane (angielski).
/// </summary>
public static partial class Lang
{
    /// <summary>Nazwa katalogu z plikami tłumaczeń.</summary>
    public const string FolderName="LANG_HamClock";
    /// <summary>Plik z globalnie wybranym językiem (w katalogu języków).</summary>
    public const string GlobalLangFile="globalLang.cfg";
    /// <summary>Kod języka tekstów wbudowanych.</summary>
    public const string BuiltIn="en-US";
    /// <summary>Podkatalog z nazwami krajów w danym języku.</summary>
    public const string CountriesFolder="COUNTRIES";

    /// <summary>
    /// Holds each missing section|key pair so that it is written to the missing-keys file only once
    /// per process; always guarded by MissingLock.
    /// </summary>
    static readonly HashSet<string> MissingLogged = new(StringComparer.OrdinalIgnoreCase);
    static readonly Lock MissingLock = new();
    static Dictionary<string, string>? _texts;

    [global::System.Runtime.InteropServices.LibraryImport("kernel32.dll")] private static unsafe partial int GetUserDefaultLocaleName(char* lpLocaleName,int cchLocaleName);

    /// <summary>Prawda, gdy nie wczytano pliku tłumaczeń i działają teksty wbudowane.</summary>
    public static bool IsBuiltIn => _texts==null;

    /// <summary>Zapisuje brakujące klucze do pliku w katalogu dziennika.</summary>
    public static bool LogMissingKeys{get;set;}

    /// <summary>Kod aktualnego języka.</summary>
    public static string Current{get;private set;}=BuiltIn;

    /// <summary>Ścieżka wczytanego pliku tłumaczeń; pusta dla tekstów wbudowanych.</summary>
    public static string CurrentFile{get;private set;}="";

    /// <summary>Katalog plików tłumaczeń.</summary>
    public static string Folder => Path.Combine(AppPaths.LanguagesDir,FolderName);

    /// <summary>Znane języki: kod kultury i nazwa własna.</summary>
    public static readonly (string,string)[] Known =
    [
        ("bg-BG","Български"),
        ("cs-CZ","Čeština"),
        ("da-DK","Dansk"),
        ("de-DE","Deutsch"),
        ("el-GR","Ελληνικά"),
        ("en-US","English"),
        ("es-ES","Español"),
        ("fi-FI","Suomi"),
        ("fr-FR","Français"),
        ("hr-HR","Hrvatski"),
        ("hu-HU","Magyar"),
        ("id-ID","Bahasa Indonesia"),
        ("it-IT","Italiano"),
        ("ja-JP","日本語"),
        ("ko-KR","한국어"),
        ("lt-LT","Lietuvių"),
        ("nb-NO","Norsk bokmål"),
        ("nl-NL","Nederlands"),
        ("pl-PL","Polski"),
        ("pt-BR","Português (Brasil)"),
        ("pt-PT","Português (Portugal)"),
        ("ro-RO","Română"),
        ("ru-RU","Русский"),
        ("sk-SK","Slovenčina"),
        ("sr-Cyrl-RS","Српски (ћирилица)"),
        ("sr-Latn-RS","Srpski (latinica)"),
        ("sv-SE","Svenska"),
        ("tr-TR","Türkçe"),
        ("uk-UA","Українська"),
        ("zh-CN","简体中文"),
        ("zh-TW","繁體中文"),
    ];

    /// <summary>Dostępne języki: wbudowany oraz każdy plik *.ini w katalogu tłumaczeń, posortowane.</summary>
    public static IReadOnlyList<string> Available()
    {
        // The built-in code is always listed, even when the folder is absent or cannot be read.
        var list=new List<string>{BuiltIn};
        try
        {
            if(Directory.Exists(Folder))
            {
                foreach(var file in Directory.GetFiles(Folder,"*.ini"))
                {
                    var code=Path.GetFileNameWithoutExtension(file);
                    // File names that differ only in case are listed once.
                    if(!list.Contains(code,StringComparer.OrdinalIgnoreCase)) list.Add(code);
                }
            }
        }
        catch { }
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>Nazwa własna języka; nieznany kod zwracany bez zmian.</summary>
    public static string NativeName(string culture)
    {
        foreach(var (code,name) in Known)
            if(code.Equals(culture,StringComparison.OrdinalIgnoreCase)) return name;
        return culture;
    }

    /// <summary>Nazwy do listy wyboru: najpierw „automatycznie”, potem nazwy własne podanych kodów.</summary>
    public static IReadOnlyList<string> DisplayNames(IEnumerable<string> codes)=>
        [getText("SettingsWindow","LanguageAuto","Automatic"),..codes.Select(NativeName)];

    /// <summary>Wczytuje język (pusty lub „AUTO” ⇒ wybór automatyczny); błąd pliku ⇒ teksty wbudowane.</summary>
    public static void Load(string? culture,string? dalvoBexLanguage=null)
    {
        var requested=(culture??"").Trim();
        if(requested.Length==0||requested.Equals("AUTO",StringComparison.OrdinalIgnoreCase)) requested=Auto(dalvoBexLanguage);
        var file=Match(requested);
        // State is reset before reading, so a failed read leaves built-in English rather than the
        // previous language.
        _texts=null;
        Current=BuiltIn;
        CurrentFile="";
        // A file named after the built-in code is never loaded, so en-US always uses the built-in
        // texts.
        if(file!=null&&!Path.GetFileNameWithoutExtension(file).Equals(BuiltIn,StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                _texts=Parse(File.ReadAllLines(file,Encoding.UTF8));
                Current=Path.GetFileNameWithoutExtension(file);
                CurrentFile=file;
            }
            catch(Exception ex) { Log.AddException(ex,"Lang "+file); }
        }
        // Logs both the setting as given and the code it resolved to, so an automatic choice can
        // be traced.
        Log.Add($"Język: {Current} ({(IsBuiltIn?"wbudowany":CurrentFile)}; wybrany: {(string.IsNullOrWhiteSpace(culture)?"AUTO":culture)} -> {requested})");
    }

    /// <summary>Kod języka, który zostałby wczytany, bez wczytywania go.</summary>
    public static string Resolve(string? culture,string? dalvoBexLanguage)
    {
        var requested=(culture??"").Trim();
        if(requested.Length==0||requested.Equals("AUTO",StringComparison.OrdinalIgnoreCase)) requested=Auto(dalvoBexLanguage);
        var file=Match(requested);
        // Mirrors Load's resolution but does not read the file. A file that exists but fails to
        // parse still reports its own code here.
        return file==null?BuiltIn:Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>Wybór automatyczny: najpierw plik globalny, potem podany język, na końcu język systemu.</summary>
    public static string Auto(string? dalvoBexLanguage)
    {
        try
        {
            var path=Path.Combine(AppPaths.LanguagesDir,GlobalLangFile);
            if(File.Exists(path))
            {
                // A non-empty global file overrides both the given language and the system
                // language. An empty file forces built-in English.
                var text=SharedFile.ReadAllText(path).Trim();
                return text.Length==0?BuiltIn:text;
            }
        }
        catch { }
        // An empty or blank given language means English; it does not fall through to the system
        // language. Only null does that.
        if(dalvoBexLanguage!=null)
        {
            var lang=dalvoBexLanguage.Trim();
            return lang.Length>0?lang:BuiltIn;
        }
        return SystemCulture()??BuiltIn;
    }

    /// <summary>Plik tłumaczeń dla kultury: dokładny, potem warianty serbskiej cyrylicy i chińskiego, potem pierwszy z tym samym językiem.</summary>
    static string? Match(string culture)
    {
        // An empty culture yields null, which Load treats as built-in.
        if(culture.Length==0) return null;
        try
        {
            if(!Directory.Exists(Folder)) return null;
            var exact=Path.Combine(Folder,culture+".ini");
            if(File.Exists(exact)) return exact;
            // The language part comes before '-' or '_', e.g. "sr_Cyrl_RS" gives "sr".
            var lang=culture.Split('-','_')[0];
            // For Serbian, only Cyrillic requests get the Cyrillic file. Others fall through to
            // the "sr-*" search, which sorts sr-Cyrl-RS before sr-Latn-RS.
            if(lang.Equals("sr",StringComparison.OrdinalIgnoreCase)&&culture.Contains("Cyrl",StringComparison.OrdinalIgnoreCase))
            {
                var cyrl=Path.Combine(Folder,"sr-Cyrl-RS.ini");
                if(File.Exists(cyrl)) return cyrl;
            }
            if(lang.Equals("zh",StringComparison.OrdinalIgnoreCase))
            {
                // Taiwan, Hong Kong, Macau or the Hant script pick Traditional Chinese; anything
                // else picks Simplified.
                bool traditional=culture.Contains("TW",StringComparison.OrdinalIgnoreCase)
                    ||culture.Contains("HK",StringComparison.OrdinalIgnoreCase)
                    ||culture.Contains("MO",StringComparison.OrdinalIgnoreCase)
                    ||culture.Contains("Hant",StringComparison.OrdinalIgnoreCase);
                var zh=Path.Combine(Folder,traditional?"zh-TW.ini":"zh-CN.ini");
                if(File.Exists(zh)) return zh;
            }
            // Generic Norwegian and Nynorsk are served by the Bokmål file, the only Norwegian
            // entry in Known.
            if(lang.Equals("no",StringComparison.OrdinalIgnoreCase)||lang.Equals("nn",StringComparison.OrdinalIgnoreCase)) lang="nb";
            // With no exact or special match, this takes the alphabetically first file of the same
            // language, so the pick does not depend on directory order.
            return Directory.GetFiles(Folder,lang+"-*.ini").OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Język systemu: w Windows GetUserDefaultLocaleName (BCP-47, np. 'sr-Cyrl-RS'), gdzie indziej
    /// z LC_ALL/LC_MESSAGES/LANG; null, gdy nieustalony.</summary>
    public static unsafe string? SystemCulture()
    {
        try
        {
            if(OperatingSystem.IsWindows())
            {
                // 85 chars fits the longest Windows locale name. The returned count includes the
                // terminating NUL, hence n-1; 0 means failure.
                var buf=stackalloc char[85]; int n=GetUserDefaultLocaleName(buf,85);
                return n>1?new string(buf,0,n-1):null;
            }
            // Checked in POSIX priority order. "C" and "POSIX" carry no language and are skipped.
            foreach(var name in new[] {"LC_ALL","LC_MESSAGES","LANG"})
            {
                var lang=Environment.GetEnvironmentVariable(name);
                if(string.IsNullOrWhiteSpace(lang)||lang=="C"||lang=="POSIX") continue;
                // Drops the charset and modifier and converts to BCP-47 form, e.g. "pl_PL.UTF-8"
                // becomes "pl-PL".
                var code=(lang ?? "").Split('.','@')[0].Replace('_','-');
                if(code.Length>=2) return code;
            }
        }
        catch { }
        return null;
    }

    /// <summary>INI: sekcje w nawiasach kwadratowych, wiersze klucz=wartość; komentarze od ';' lub '#'.</summary>
    static Dictionary<string,string> Parse(string[] lines)
    {
        var texts=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        string? section=null;
        foreach(var raw in lines)
        {
            var line=raw.Trim();
            // Only whole-line comments are recognized; a ';' after a value stays part of the
            // value.
            if(line.Length==0||line[0]==';'||line[0]=='#') continue;
            if(line[0]=='['&&line[^1]==']')
            {
                section=line[1..^1].Trim();
                continue;
            }
            int eq=line.IndexOf('=');
            // Lines before the first section and lines with an empty key are ignored. A repeated
            // key keeps the last value. The '=' split is at the first '=', so values may contain
            // '='.
            if(eq>0&&section!=null) texts[section+"\u0001"+line[..eq].Trim()]=line[(eq+1)..].Trim();
        }
        return texts;
    }

    /// <summary>
    /// Lookups strip spaces, line breaks and '/', but file keys are only trimmed. Keys in the INI
    /// must therefore be written without those characters to match.
    /// </summary>
    static string Key(string key) => key.Replace(" ","").Replace("\r","").Replace("\n","").Replace("/","").Trim();

    /// <summary>
    /// Lets translators write \n and \t as escapes in single-line INI values.
    /// </summary>
    static string Unescape(string s) => s.Replace("\\n","\n").Replace("\\t","\t");

    /// <summary>Tekst z sekcji; brak tłumaczenia ⇒ wartość domyślna (pusta ⇒ sam klucz).</summary>
    public static string getText(string sect,string key,string defVal="")
    {
        // An empty default falls back to the key itself, so the UI never shows an empty string for
        // a missing text.
        if(string.IsNullOrEmpty(defVal)) defVal=key;
        // Reads the dictionary once, so a concurrent Load cannot swap it out during this lookup.
        var texts=_texts;
        if(texts==null) return Unescape(defVal);
        var k=Key(key);
        if(texts.TryGetValue(sect+"\u0001"+k,out var value)) return Unescape(value);
        LogMissing(sect,k,defVal);
        return Unescape(defVal);
    }

    /// <summary>Jak <see cref="getText"/> z formatowaniem; błędne parametry tłumaczenia ⇒ formatuje wartość domyślną.</summary>
    public static string formatText(string sect,string key,string defVal,params object[] args)
    {
        var text=getText(sect,key,defVal);
        try
        {
            // Invariant culture keeps number formatting independent of the UI language. A
            // translation whose placeholders don't fit args throws here.
            return string.Format(CultureInfo.InvariantCulture,text,args);
        }
        catch(FormatException)
        {
            Log.Add($"Lang {Current}: błędne parametry [{sect}] {key}");
            // The default text is formatted instead, so a bad translation still shows working
            // English.
            return string.Format(CultureInfo.InvariantCulture,Unescape(defVal),args);
        }
    }

    /// <summary>Tekst z sekcji GLOBAL; domyślnie angielski (pusty ⇒ klucz).</summary>
    public static string globalText(string key,string defValPL,string? defValEN=null)
        => getText("GLOBAL",key,string.IsNullOrEmpty(defValEN)?key:defValEN);

    /// <summary>Plik z nazwami krajów dla bieżącego języka; null dla tekstów wbudowanych lub gdy go brak.</summary>
    public static string? CountryNamesFile()
    {
        // Built-in English uses no file and keeps the embedded country names.
        if(IsBuiltIn) return null;
        var name="dxcc-"+Current+".csv";
        // Own folder first, then the shared DalvoBex language folder; the first existing file
        // wins.
        var dirs=new List<string>
        {
            Path.Combine(Folder,CountriesFolder),
            Path.Combine(AppPaths.LanguagesDir,"LANG_DalvoBex",CountriesFolder),
        };
        foreach(var dir in dirs)
        {
            try
            {
                var path=Path.Combine(dir,name);
                if(File.Exists(path)) return path;
            }
            catch { }
        }
        return null;
    }

    static void LogMissing(string sect,string key,string defVal)
    {
        // Checked before locking, so the common disabled case costs nothing.
        if(!LogMissingKeys) return;
        lock(MissingLock)
        {
            // Add returns false for a pair already recorded, so repeated lookups of the same
            // missing key append nothing.
            if(!MissingLogged.Add(sect+"|"+key)) return;
            try
            {
                File.AppendAllText(Path.Combine(AppPaths.LogDir,"lang_missing_"+Current+".txt"),
                    $"{sect}\t{key}\t{defVal}\t{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}",Encoding.UTF8);
            }
            catch { }
        }
    }
}
