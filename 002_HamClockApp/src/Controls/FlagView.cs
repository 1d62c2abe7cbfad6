using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Data.Converters;

using HamClock.Core.Infrastructure;

using System;
using System.Collections.Generic;

namespace HamClock.App.Controls;

/// <summary>
/// Decoded flag PNGs, one per code, shared app-wide (a flag is static for the
/// program's life). The code needs no mapping: the cache looks up
/// Assets/Flags/<c>{code.Trim().ToUpperInvariant()}.png</c>. A code with no file
/// yields no flag, and callers fall back to the unknown flag.
/// </summary>
/// <remarks>
/// Each <c>*.png</c> under Assets/Flags is compiled into the assembly as an Avalonia
/// resource, so nothing loads off disk at runtime.
/// A miss is cached too (as <see langword="null"/>), so the asset is probed once per code.
///
/// Most flags are drawn from <see cref="StandardArea"/> of their PNG. A few codes
/// (CH, VA, NP, PT-20, PT-30, PZ, X2, BQ-BO, BQ1) use their own source area, and NP
/// is not drawn as a rectangle.
/// </remarks>
public static class FlagCache
{
    /// <summary>
    /// The assembly's simple name forms the avares authority; the fallback applies only when the
    /// name is unavailable.
    /// </summary>
    private static readonly string BaseUri =
        $"avares://{typeof(FlagCache).Assembly.GetName().Name ?? "HamClock"}/Assets/Flags/";

    // Several callers can miss the same code. The lock protects the dictionary;
    // a missed PNG is decoded inside it. TryGetValue separates "cached miss" from
    // "not yet probed".
    private static readonly Dictionary<string, Bitmap?> Cache = new(StringComparer.Ordinal);
    private static readonly System.Threading.Lock Sync = new();

    // Source area within a flag PNG; the codes below use their own.
    public static readonly Rect StandardArea = new(1, 6, 30, 20);

    private static readonly Dictionary<string, Rect> SpecialAreas = new(StringComparer.Ordinal)
    {
        ["CH"] = new(6, 6, 20, 20),
        ["VA"] = new(6, 6, 20, 20),
        ["NP"] = new(5, 2, 23, 27),
        ["PT-20"] = new(0, 5, 32, 22),
        ["PT-30"] = new(0, 5, 32, 22),
        ["PZ"] = new(0, 5, 32, 22),
        ["X2"] = new(0, 5, 32, 22),
        ["BQ-BO"] = new(1, 6, 30, 22),
        ["BQ1"] = new(1, 6, 30, 22),
    };

    public static Rect FlagArea(string? code)
    {
        // Normalizing here keeps " ch " and "CH" on the same special area as TryGet uses for the
        // bitmap.
        return code is not null && SpecialAreas.TryGetValue(Normalize(code), out var area)
            ? area
            : StandardArea;
    }

    public static bool IsRectangular(string? code)
    {
        // A null code means the unknown flag is being drawn, which is treated as rectangular.
        return code is null || Normalize(code) != "NP";
    }

    /// <summary>For an <c>&lt;Image Source="{Binding …}"&gt;</c> binding.</summary>
    public static IValueConverter Converter { get; } =
        new FuncValueConverter<string?, Bitmap?>(Get);

    public const string UnknownCode = "_unknown";

    public static Bitmap? Unknown => Load(UnknownCode);

    /// <summary>
    /// Throws no exception itself, but returns null when even the unknown flag asset is absent,
    /// despite the non-nullable return type.
    /// </summary>
    public static Bitmap Get(string? code) => TryGet(code) ?? Unknown!;

    /// <summary>
    /// The flag for <paramref name="code"/>, or <see langword="null"/> when there is
    /// not one to show. <see langword="null"/> or blank means "no flag", and so does
    /// a code without a flag file. Callers fall back to <see cref="Unknown"/>.
    /// </summary>
    public static Bitmap? TryGet(string? code)
    {
        // A blank code is not looked up, so it never creates a cache entry.
        return string.IsNullOrWhiteSpace(code) ? null : Load(Normalize(code));
    }

    private static string Normalize(string code)
    {
        // The unknown code is lower case with a leading underscore; uppercasing it would probe a
        // different file name.
        return code == UnknownCode ? code : code.Trim().ToUpperInvariant();
    }

    private static Bitmap? Load(string code)
    {
        // Held for the whole load, so two callers missing the same code decode it only once.
        using var _ = Sync.EnterScope();
        if (Cache.TryGetValue(code, out var bitmap))
            return bitmap;

        Bitmap? loaded = null;

        try
        {
            // The code goes into the URI unescaped; a code that forms an invalid URI throws and is
            // logged below as a miss.
            var uri = new Uri(BaseUri + code + ".png");

            // Checking first turns an absent file into a quiet miss instead of a logged exception.
            if (AssetLoader.Exists(uri))
            {
                using var stream = AssetLoader.Open(uri);

                loaded = new Bitmap(stream);
            }
        }
        catch (Exception ex)
        {
            Log.Add($"Flaga {code}: {ex.Message}");
        }

        // Stored even when null, including after a failed decode, so a bad asset is not retried or
        // logged again.
        Cache[code] = loaded;

        return loaded;
    }
}

/// <summary>
/// One flag, scaled to fit and centred in the control. A code with no flag shows
/// the unknown flag; rectangular flags get rounded corners and a thin border.
/// </summary>
public sealed class FlagView : Control
{
    public static readonly StyledProperty<string?> CodeProperty =
        AvaloniaProperty.Register<FlagView, string?>(nameof(Code));

    static FlagView()
    {
        AffectsRender<FlagView>(CodeProperty);
    }

    public string? Code
    {
        get => GetValue(CodeProperty);

        set => SetValue(CodeProperty, value);
    }

    // Flag PNGs are small at source size, so the flag slot has a preferred size.
    protected override Size MeasureOverride(Size availableSize)
    {
        // Never asks for more than it is offered, so a tight layout shrinks the slot instead of
        // overflowing it.
        return new Size(Math.Min(24, availableSize.Width), Math.Min(16, availableSize.Height));
    }

    public FlagView()
    {
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
    }

    // A translucent ring: a pure-black flag would disappear into a dark
    // background without it.
    private static readonly ImmutablePen BorderPen = new(
        new ImmutableSolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)));

    public override void Render(DrawingContext ctx)
    {
        var code = Code;
        var bitmap = FlagCache.TryGet(code);

        if (bitmap is null)
        {
            // Clearing the code makes the unknown flag use the standard area and the rectangular
            // style.
            code = null;
            bitmap = FlagCache.Unknown;

            if (bitmap is null)
                return;
        }

        // FlagCache.FlagArea is the source bitmap area, scaled uniformly into the
        // centre of the control. A zero-size layout draws nothing.
        var source = FlagCache.FlagArea(code);
        var all = Bounds;
        // Uniform scale from the smaller ratio keeps the aspect; a 48x24 control with the 30x20
        // area gives min(1.6, 1.2) = 1.2, so 36x24.
        var scale = Math.Min(all.Width / source.Width, all.Height / source.Height);

        if (scale <= 0)
        {
            return;
        }

        var w = Math.Round(source.Width * scale);
        var h = Math.Round(source.Height * scale);
        // Rounding size and offset to whole pixels keeps the edges and the border crisp.
        var dest = new Rect(
            Math.Round((all.Width - w) / 2),
            Math.Round((all.Height - h) / 2),
            w,
            h);

        if (FlagCache.IsRectangular(code))
        {
            using (ctx.PushClip(new RoundedRect(dest, 2)))
            {
                ctx.DrawImage(bitmap, source, dest);
            }

            // Deflating by half the 1-pixel pen width keeps the stroke inside the clipped flag.
            ctx.DrawRectangle(null, BorderPen, dest.Deflate(0.5), 2, 2);
        }
        else
        {
            // NP is not a rectangle: drawn as is, without clip or border.
            ctx.DrawImage(bitmap, source, dest);
        }
    }
}
