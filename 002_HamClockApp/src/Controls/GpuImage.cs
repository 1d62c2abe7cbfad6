using System.Collections.Concurrent;
using SkiaSharp;

namespace HamClock.App.Controls;

/// <summary>GPU images retired outside the draw lease; they are queued here and disposed
/// by <see cref="Drain"/> at the next draw lease.</summary>
internal static class GpuTrash
{
    static readonly ConcurrentQueue<SKImage> Queue = new();  // retired GPU images; disposed on the draw thread

    public static SKImage Own(SKImage? gpu, SKImage raster)
    {
        // If no texture was made, the raster image is used and never queued.
        if (gpu == null) return raster;
        if (!ReferenceEquals(gpu, raster)) GC.SuppressFinalize(gpu);  // freed through Retire and Drain, not the finalizer
        return gpu;
    }

    /// <summary>Queues a GPU image for disposal unless it is the raster image itself.</summary>
    public static void Retire(SKImage? gpu, SKImage raster)
    {
        if (gpu != null && !ReferenceEquals(gpu, raster)) Queue.Enqueue(gpu);
    }

    public static void Drain(GRContext? ctx)
    {
        // Without a context the queue is left for a later lease.
        if (ctx == null) return;
        while (Queue.TryDequeue(out var image))
            try { image.Dispose(); } catch { }
    }
}

/// <summary>GPU-resident twin of a raster <see cref="SKImage"/>. The raster image is the source
/// of truth; the texture is uploaded per GRContext and replaced when the context changes.</summary>
internal sealed class GpuImage(SKImage raster)
{
    readonly System.Threading.Lock _sync = new();
    SKImage? _gpu;
    nint _ctx;

    public SKImage Raster { get; } = raster;

    /// <param name="ctx">The lease's GRContext; null returns the raster image. Thread-safe.</param>
    public SKImage For(GRContext? ctx)
    {
        if (ctx == null) return Raster;  // no GPU context: draw the raster image
        // The lock guards against For on the render thread racing Retire.
        using (_sync.EnterScope())
        {
            // A different context handle means the cached texture belongs to another context, so
            // the image is uploaded again.
            if (_gpu == null || _ctx != ctx.Handle)
            {
                if (_gpu != null && !ReferenceEquals(_gpu, Raster)) _gpu.Dispose();
                _gpu = GpuTrash.Own(Raster.ToTextureImage(ctx), Raster);
                _ctx = ctx.Handle;
            }
            return _gpu;
        }
    }

    /// <summary>Drop the cached texture when the raster is replaced.</summary>
    public void Retire()
    {
        using (_sync.EnterScope())
        {
            GpuTrash.Retire(_gpu, Raster);
            _gpu = null;
        }
    }

    ~GpuImage() => GpuTrash.Retire(_gpu, Raster);
}
