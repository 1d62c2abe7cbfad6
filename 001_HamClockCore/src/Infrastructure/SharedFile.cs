using System.Text;

namespace HamClock.Core.Infrastructure;

/// <summary>
/// Odczyt plików współdzielonych z zewnętrznym generatorem, który może je w tej chwili zapisywać lub podmieniać.
/// Plik jest otwierany z pełnym współdzieleniem (odczyt, zapis, usuwanie), a przejściowe błędy wejścia/wyjścia
/// są ponawiane (domyślnie do 5 prób co 200 ms), dopóki plik istnieje.
/// </summary>
public static class SharedFile
{
    /// <summary>Odczyt pliku bez blokowania zapisu i usuwania przez inne procesy.</summary>
    public static byte[] ReadAllBytes(string path)
    {
        // Buffer size 1 turns off FileStream's own buffer; CopyTo supplies a 64 KB one. Delete
        // sharing lets the generator replace the file while it is being read.
        using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,
            FileShare.ReadWrite|FileShare.Delete,1,FileOptions.SequentialScan);
        var estimate=fs.Length;           // wstępna pojemność bufora = rozmiar pliku (poniżej 2 GB)
        // An empty or unknown length (0) or one of 2 GB or more starts with an empty buffer that
        // grows as needed.
        using var ms=new MemoryStream(estimate>0&&estimate<int.MaxValue?(int)estimate:0);
        fs.CopyTo(ms,65536);
        // When the file length matched the estimate exactly, the buffer is returned without a
        // copy. Otherwise it is trimmed to the real length.
        return ms.Length==ms.Capacity?ms.GetBuffer():ms.ToArray();
    }

    /// <summary>Odczyt z ponawianiem przy przejściowych błędach, dopóki plik istnieje.</summary>
    public static byte[] ReadAllBytesRetry(string path,int attempts=5,int delayMs=200)
    {
        for(int i=0;;i++)
        {
            // Retries only IOException, and only while attempts remain and the file still exists.
            // A missing file or the last failure is rethrown to the caller.
            try { return ReadAllBytes(path); }
            catch(IOException) when(i+1<attempts&&File.Exists(path)) { Thread.Sleep(delayMs); }
        }
    }

    /// <summary>Odczyt pliku tekstowego z tolerancją.</summary>
    public static string ReadAllText(string path) => Text(ReadAllBytesRetry(path));
    /// <summary>Odczyt pliku tekstowego linia po linii z tolerancją.</summary>
    public static List<string> ReadAllLines(string path) => Lines(ReadAllBytesRetry(path));

    /// <summary>Dekodowanie bajtów jako UTF-8, jak <c>File.ReadAllText</c>: na BOMie pomija wskaźnik kolejności bajtów.</summary>
    public static string Text(byte[] data)
    {
        using var sr=new StreamReader(new MemoryStream(data,0,data.Length,false),
            Encoding.UTF8,detectEncodingFromByteOrderMarks:true);
        return sr.ReadToEnd();
    }
    /// <summary>Jak <see cref="Text"/>, linie jako lista (rozdzielacz CRLF/LF uwzględniany bezpośrednio).</summary>
    /// <param name="count">Ograniczenie do pierwszych <c>count</c> bajtów; &lt;0, gdy bez ograniczenia.</param>
    public static List<string> Lines(byte[] data,int count=-1)
    {
        // A count limit truncates the input to that many bytes before decoding, which can cut a
        // multi-byte character at the end.
        using var sr=new StreamReader(new MemoryStream(data,0,count<0?data.Length:count,false),
            Encoding.UTF8,detectEncodingFromByteOrderMarks:true);
        var lines=new List<string>();
        while(sr.ReadLine() is {} line) lines.Add(line);
        return lines;
    }
}
