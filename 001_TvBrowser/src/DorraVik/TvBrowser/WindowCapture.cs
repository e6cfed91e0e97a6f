using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DorraVik.TvBrowser
{
    // Captures a window of this program at SharedOutput.Fps on the window's own thread and hands
    // each top-down 32-bit BGRA picture to paint (buffer, pitch, capture time on the Stopwatch clock).
    internal sealed class WindowCapture : IDisposable
    {
        private readonly Control window;
        private readonly Bitmap picture;
        private readonly Action<IntPtr, int, TimeSpan> paint;
        private readonly Timer timer = new Timer { Interval = 1000 / SharedOutput.Fps };

        public WindowCapture(IntPtr handle, int width, int height, Action<IntPtr, int, TimeSpan> paint)
        {
            window = Control.FromHandle(handle) ?? throw new ArgumentException("Not a window of this program.", nameof(handle));
            picture = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            this.paint = paint;
            timer.Tick += (_, _) => Capture();
            timer.Start();
        }

        private void Capture()
        {
            // The same clock the reader compares the header's capture ticks with (100 ns units).
            var captured = TimeSpan.FromTicks((long)(Stopwatch.GetTimestamp() * (1e7 / Stopwatch.Frequency)));
            var area = new Rectangle(0, 0, picture.Width, picture.Height);
            window.DrawToBitmap(picture, area);
            var data = picture.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { paint(data.Scan0, data.Stride, captured); }
            finally { picture.UnlockBits(data); }
        }

        public void Dispose() { timer.Dispose(); picture.Dispose(); }
    }
}
