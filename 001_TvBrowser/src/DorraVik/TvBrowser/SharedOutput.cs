using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Drawing.Imaging;
using System.Drawing;

namespace DorraVik.TvBrowser
{
    // The canonical 720p BGRA picture kept under one named lock.
    internal sealed class SharedOutput : IDisposable
    {
        public const int Width = 1280, Height = 720, Fps = 30;
        /// <summary>
        /// 1280 * 4 = 5120 bytes per row, 5120 * 720 = 3,686,400 bytes per frame.
        /// </summary>
        public const int Stride = Width * 4, FrameBytes = Stride * Height;
        public const int Header = 64;
        private readonly MemoryMappedFile frame;
        private readonly MemoryMappedViewAccessor frameView;
        private readonly Mutex frameLock;
        private readonly unsafe byte* pixels;
        private long frameSequence;

        /// <summary>
        /// Interlocked.Read keeps the 64-bit count from being read torn while Paint increments it.
        /// </summary>
        public long FrameCount { get { return Interlocked.Read(ref frameSequence); } }

        public unsafe SharedOutput(string session)
        {
            var prefix = @"Local\bab_tv_" + session;
            // CreateNew throws if the name already exists, so each session string can back only
            // one live instance.
            frame = MemoryMappedFile.CreateNew(prefix + "_frame", Header + FrameBytes);
            frameView = frame.CreateViewAccessor();
            frameLock = new Mutex(false, prefix + "_frame_lock");
            // Header layout: magic at 0, value 1 at 4, then width, height, stride and frame size;
            // 24 holds the sequence, 32 the wall clock in Unix milliseconds, 40 the capture ticks.
            frameView.Write(0, 0x42415456); frameView.Write(4, 1);
            frameView.Write(8, Width); frameView.Write(12, Height);
            frameView.Write(16, Stride); frameView.Write(20, FrameBytes);
            byte* p = null;
            frameView.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            // The pointer skips the view's page-alignment offset and the 64-byte header, so pixel
            // row 0 starts right after the header fields.
            pixels = p + frameView.PointerOffset + Header;
        }

        // A Mutex can be left behind if the browser process dies while holding it.
        // That is still an exclusive lock and the framebuffer is overwritten as a
        // whole every frame, so taking ownership is correct rather than corrupt.
        internal static bool TryLock(Mutex mutex, int milliseconds = 0)
        {
            try { return mutex.WaitOne(milliseconds); }
            catch (AbandonedMutexException) { return true; }
        }

        // Full upload of one frame, row by row; a skipped frame keeps the previous
        // picture rather than blocking or publishing a torn half-upload.
        public unsafe void Paint(IntPtr buffer, int pitch, TimeSpan captured)
        {
            // Must be non-blocking: the caller delivers frames at its own cadence.
            if (!TryLock(frameLock)) { return; }
            try
            {
                var s = (byte*)buffer;
                for (int r = 0; r < Height; r++)
                    Buffer.MemoryCopy(s + r * (long)pitch, pixels + r * (long)Stride, Stride, Stride);
                frameView.Write(32, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // The capture time rides along with the picture.
                frameView.Write(40, captured.Ticks);
                // Published last, under the lock: a reader that sees the new count sees the pixels.
                frameView.Write(24, Interlocked.Increment(ref frameSequence));
            }
            finally { frameLock.ReleaseMutex(); }
        }

        internal unsafe void Save(string path)
        {
            // The picture is 720p BGRA top-down and is written out as a PNG.
            using (var image = new Bitmap(Width, Height, PixelFormat.Format32bppRgb))
            {
                var data = image.LockBits(new Rectangle(0, 0, Width, Height),
                                          ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    // Unlike Paint, a snapshot waits up to one second for a reader or writer to
                    // let go.
                    if (!TryLock(frameLock, 1000)) { throw new TimeoutException("The TV picture is busy."); }
                    try
                    {
                        for (int y = 0; y < Height; y++)
                            Buffer.MemoryCopy(pixels + y * (long)Stride,
                                              (byte*)data.Scan0 + y * (long)data.Stride,
                                              Stride, Stride);
                    }
                    finally { frameLock.ReleaseMutex(); }
                }
                finally { image.UnlockBits(data); }
                image.Save(path, ImageFormat.Png);
            }
        }

        public void Dispose()
        {
            // Balances the AcquirePointer in the constructor; it must come before the view is
            // disposed.
            frameView.SafeMemoryMappedViewHandle.ReleasePointer();
            frameView.Dispose(); frame.Dispose();
            frameLock.Dispose();
        }
    }
}
