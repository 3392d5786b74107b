/*
 * Produces 96×96 shell thumbnails for file paths. All callers share one queue, drained in order by
 * a single STA background thread that calls the shell image factory and converts the returned GDI
 * bitmap into a frozen WPF image. LoadAsync enqueues a job and returns a task that yields the
 * image, null when none can be produced, or cancels.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DockLite;

public static class ExplorerImages
{
    static readonly BlockingCollection<Job> Jobs = new();
    static ExplorerImages()
    {
        // The static constructor starts the worker on first use. As a background thread it does
        // not keep the process alive.
        var worker = new Thread(() =>
        {
            foreach (var job in Jobs.GetConsumingEnumerable())
            {
                // Jobs canceled while still queued are skipped without touching the shell.
                if (job.Token.IsCancellationRequested) job.Result.TrySetCanceled(job.Token);
                else
                {
                    try { job.Result.TrySetResult(Read(job.Path)); }
                    catch (Exception) { job.Result.TrySetResult(null); }
                }
            }
        }) { IsBackground = true, Name = "DockLite explorer thumbnails" };
        // The apartment must be set before Start; the shell COM objects are created on this
        // thread.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    public static Task<System.Windows.Media.ImageSource?> LoadAsync(string path, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Continuations run asynchronously so awaiting code never runs on, or blocks, the worker
        // thread.
        var result = new TaskCompletionSource<System.Windows.Media.ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Jobs.Add(new Job(path, cancellation, result));
        // The caller stops waiting on cancellation even if the job is still queued or running.
        return result.Task.WaitAsync(cancellation);
    }

    static System.Windows.Media.ImageSource? Read(string path)
    {
        IShellItemImageFactory? factory = null;
        var bitmap = nint.Zero;
        try
        {
            var id = typeof(IShellItemImageFactory).GUID;
            Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, nint.Zero, ref id, out factory));
            var size = new NativeSize { Width = 96, Height = 96 };
            // If the first request fails, any bitmap it returned is freed and the request is
            // repeated with a different flag.
            var result = factory!.GetImage(size, 0, out bitmap);
            if (result < 0)
            {
                if (bitmap != nint.Zero) { DeleteObject(bitmap); bitmap = nint.Zero; }
                result = factory.GetImage(size, 0x00000004, out bitmap);
            }
            Marshal.ThrowExceptionForHR(result);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from threads other than the worker.
            source.Freeze();
            return source;
        }
        catch (COMException) { return null; }
        finally
        {
            // The GDI bitmap must be freed with DeleteObject, and the COM factory is released
            // right away rather than left to finalization.
            if (bitmap != nint.Zero) DeleteObject(bitmap);
            if (factory is not null) Marshal.ReleaseComObject(factory);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int SHCreateItemFromParsingName(string path, nint bindingContext, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);

    sealed record Job(string Path, CancellationToken Token, TaskCompletionSource<System.Windows.Media.ImageSource?> Result);
    [StructLayout(LayoutKind.Sequential)] struct NativeSize { public int Width, Height; }
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory { [PreserveSig] int GetImage(NativeSize size, uint flags, out nint bitmap); }
}
