/*
 * Checks SharedOutput's named shared-memory frame by opening it read-only, as an outside reader
 * would: a 64-byte header followed by Height rows of Stride bytes. Tests cover row-by-row copying
 * from a source with a wider pitch, the header fields and paint counter, and the PNG export. They
 * also cover Paint giving up while another thread holds the frame's named lock mutex. A last test
 * has WindowCapture feed a shown window's pixels through Paint.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DorraVik.TvBrowser;
using Xunit;

namespace TvBrowser.Tests;

// The picture in the named shared frame, as the game's reader opens it, and the PNG snapshot.
public class PictureTests
{
    const int W = SharedOutput.Width, H = SharedOutput.Height;
    // The reader's view: header, then the pixels.
    static MemoryMappedViewAccessor Reader(string session) =>
        MemoryMappedFile.OpenExisting(@"Local\bab_tv_" + session + "_frame", MemoryMappedFileRights.Read).CreateViewAccessor(0, 64 + SharedOutput.FrameBytes, MemoryMappedFileAccess.Read);
    /// <summary>
    /// A pixel sits at 64 + y*Stride + x*4. For example, (1, 300) is read at 64 + 300*Stride + 4.
    /// </summary>
    static int Pixel(MemoryMappedViewAccessor frame, int x, int y) => frame.ReadInt32(64 + y * SharedOutput.Stride + x * 4);

    [Fact]
    public void PaintPublishesHeaderPixelsAndSequenceAndSaveWritesPng()
    {
        var session = Guid.NewGuid().ToString("N");
        using var shared = new SharedOutput(session);
        // A source with a wider pitch than the frame: each row's first pixel holds its row number.
        var pitch = SharedOutput.Stride + 32; var source = Marshal.AllocHGlobal(pitch * H);
        try
        {
            // In each row, the first pixel is opaque with the row number in its low bits, and the
            // second pixel is opaque green.
            for (var y = 0; y < H; y++) { Marshal.WriteInt32(source, y * pitch, unchecked((int)0xFF000000) | y); Marshal.WriteInt32(source, y * pitch + 4, unchecked((int)0xFF00FF00)); }
            // Two paints with different timestamps should leave the counter at 2 and the later
            // timestamp of 5678 ticks in the header.
            shared.Paint(source, pitch, TimeSpan.FromTicks(1234));
            shared.Paint(source, pitch, TimeSpan.FromTicks(5678));
        }
        finally { Marshal.FreeHGlobal(source); }
        using var frame = Reader(session);
        // These are the header's first six int32 values: a constant tag, the value 1, the width,
        // the height, the stride and the frame size.
        Assert.Equal(new[] { 0x42415456, 1, W, H, SharedOutput.Stride, SharedOutput.FrameBytes }, new[] { 0, 4, 8, 12, 16, 20 }.Select(o => frame.ReadInt32(o)));
        Assert.Equal(2, frame.ReadInt64(24));
        // The int64 at offset 32 holds Unix milliseconds of the last publish, so it must fall
        // within the past minute.
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - frame.ReadInt64(32), 0, 60000);
        Assert.Equal(5678, frame.ReadInt64(40));
        // Row 719 still holding its own number shows that rows were copied using the source pitch,
        // not Stride.
        Assert.Equal(unchecked((int)0xFF000000) | 719, Pixel(frame, 0, 719));
        Assert.Equal(unchecked((int)0xFF00FF00), Pixel(frame, 1, 300));
        var png = Path.Combine(Path.GetTempPath(), session + ".png");
        shared.Save(png);
        using var image = new Bitmap(png);
        Assert.Equal((W, H), (image.Width, image.Height));
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), image.GetPixel(1, 10).ToArgb());
        // 719 is 0x2CF, so the PNG pixel has red 0, green 2 and blue 207, while pixel (1,10) comes
        // out as pure green.
        Assert.Equal(Color.FromArgb(0, 2, 207).ToArgb(), image.GetPixel(0, 719).ToArgb());
    }

    [Fact]
    public void PaintSkipsAFrameWhileTheReaderHoldsTheLock()
    {
        var session = Guid.NewGuid().ToString("N");
        using var shared = new SharedOutput(session);
        // The mutex created by the SharedOutput constructor is opened by name, the way the reader
        // would take it.
        using var held = Mutex.OpenExisting(@"Local\bab_tv_" + session + "_frame_lock");
        var source = Marshal.AllocHGlobal(SharedOutput.FrameBytes);
        try
        {
            Assert.True(held.WaitOne(0));
            // Paint runs on another thread because a Mutex is reentrant for its owner, so painting
            // from the test thread would get straight through the lock.
            var painter = new Thread(() => shared.Paint(source, SharedOutput.Stride, TimeSpan.Zero)); painter.Start(); painter.Join();
            held.ReleaseMutex();
            // FrameCount staying 0 shows that Paint skipped the frame rather than waiting for the
            // lock.
            Assert.Equal(0, shared.FrameCount);
        }
        finally { Marshal.FreeHGlobal(source); }
    }

    [Fact]
    public void WindowCaptureDeliversTheWindowIntoTheSharedFrame()
    {
        var session = Guid.NewGuid().ToString("N");
        using var shared = new SharedOutput(session);
        using var window = new HiddenWindow { BackColor = Color.FromArgb(10, 20, 30) };
        window.Show();
        using (new WindowCapture(window.Handle, W, H, shared.Paint))
            for (var until = DateTime.UtcNow.AddSeconds(10); shared.FrameCount < 3 && DateTime.UtcNow < until; Thread.Sleep(5)) Application.DoEvents();
        Assert.True(shared.FrameCount >= 3);
        using var frame = Reader(session);
        // The centre and the bottom-right pixel both show the back color, so the capture fills the
        // whole W by H frame.
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), Pixel(frame, 640, 360));
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), Pixel(frame, W - 1, H - 1));
    }
}
