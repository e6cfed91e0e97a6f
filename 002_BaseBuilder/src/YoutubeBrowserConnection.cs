/*
 * Starts a companion browser process for a fresh session id, exchanges newline-delimited JSON with
 * it over a named pipe, and reads its video frames from shared memory. The constructor launches
 * the process and a background Connect task, which opens the pipe, starts a writer loop that
 * drains queued commands once the page reports ready, and turns each incoming line into a Status
 * that callers take with TryStatus. Send may be called from any thread and keeps at most 64
 * commands pending. ReadFrame maps the frame buffer on demand and copies each new frame under a
 * named mutex, and FrameShown feeds that frame's timing into audio delay adjustments. Dispose
 * cancels the work and shuts the process down in the background.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace BaseBuilder;

internal sealed class YoutubeBrowserConnection : IDisposable
{
    internal const string ExecutableName = "DorraVik.TvBrowser.exe";
    internal const int FrameWidth = 1280;
    internal const int FrameHeight = 720;
    internal const int FrameStride = 5120;
    /// <summary>
    /// 5120 is 1280 × 4, and 3686400 is 5120 × 720; ReadFrame rejects any shared header whose
    /// values differ from these.
    /// </summary>
    internal const int FrameBytes = 3686400;
    /// <summary>
    /// The pixel data starts after this many bytes; ReadFrame reads header fields at offsets 0 to
    /// 40.
    /// </summary>
    private const int HeaderLength = 64;

    private readonly Task _connectionTask;
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the same id names the pipe, the
    /// memory-mapped file, the frame mutex and the process argument, so both sides find the same
    /// objects.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _cancel = new();
    private readonly ConcurrentQueue<string> _commands = new();
    private readonly ConcurrentQueue<Status> _events = new();
    private readonly LipSync _lipSync = new();
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private MemoryMappedFile? _frameFile;
    private MemoryMappedViewAccessor? _frame;
    private Mutex? _frameMutex;
    private bool _disposed;
    /// <summary>
    /// Number of commands waiting in _commands: Send increments it and the writer loop decrements
    /// it, which keeps the 64-command cap exact across threads.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Set by the Connect task and read from other threads, hence volatile.
    /// </summary>
    private volatile bool _pageReady;
    private volatile bool _lipSyncReady;
    /// <summary>
    /// Composition time from frame header offset 40, used on the same 100-nanosecond scale as the
    /// converted Stopwatch time in FrameShown; zero means no frame has supplied one yet.
    /// </summary>
    private long _composed;
    /// <summary>
    /// Next value of FrameShown's now argument at which an audioDelay command may go out; each send
    /// moves it 2 ahead.
    /// </summary>
    private double _nextLipSync;
    /// <summary>
    /// Starts at -1 so a first frame with sequence 0 is accepted.
    /// </summary>
    private long _lastSequence = -1;
    private string _stderr = "";
    private string _lastStatus = "";
    private string _adFilter = "not_seen";
    private string _adHandling = "not_seen";
    private string _lipSyncState = "not started";

    internal bool Connected { get; private set; }
    internal bool Failed { get; private set; }
    internal long FrameSequence => _lastSequence;
    internal long FrameCaptureAgeMilliseconds { get; private set; }
    internal long MaxFrameCaptureAgeMilliseconds { get; private set; }
    internal bool PageReady => _pageReady;
    internal int ProcessId => _process?.Id ?? 0;
    internal int GainSent { get; private set; }
    internal int LastGain { get; private set; } = -1;
    /// <summary>
    /// LastGain is in tenths of a percent, so 1000 prints as 100.0%.
    /// </summary>
    internal string Diagnostics =>
        $"connected={Connected}, pageReady={PageReady}, failed={Failed}, process={ProcessId}, queued={Volatile.Read(ref _queued)}, lastStatus={_lastStatus}, pictureBehindSoundMs={_lipSync.Measured:F0}, soundDelayMs={_lipSync.Applied} ({(_lipSyncReady ? Volatile.Read(ref _lipSyncState) : "helper can't delay sound")}), frameAgeMs={FrameCaptureAgeMilliseconds}, maxFrameAgeMs={MaxFrameCaptureAgeMilliseconds}, sound=browser speakers, gain={LastGain / 10.0:F1}%, gainUpdates={GainSent}, adFilter={Volatile.Read(ref _adFilter)}, adHandling={Volatile.Read(ref _adHandling)}, stderr={_stderr}";

    /// <summary>
    /// Records one timing sample per shown frame: the Stopwatch timestamp is scaled to
    /// 100-nanosecond ticks, the gap to the composition time is divided by 10000 to give
    /// milliseconds, and the frame's own time is added. For example, a frame composed 50000 ticks
    /// ago with frameSeconds 0.016 gives 5 + 16 = 21 ms. Samples are added on every call, while
    /// commands go out only when the helper reported delay support and the throttle allows.
    /// </summary>
    internal void FrameShown(double frameSeconds, double now)
    {
        long composed = Interlocked.Read(ref _composed);
        if (composed <= 0) return;
        double ticks = Stopwatch.GetTimestamp() * (1e7 / Stopwatch.Frequency);
        _lipSync.Add((ticks - composed) / 10000.0 + frameSeconds * 1000.0);
        if (!_lipSyncReady || now < _nextLipSync) return;
        _nextLipSync = now + 2;
        // With lip sync switched off, a delay already applied is reset once to 0 and no further
        // commands follow.
        if (!LipSync.Enabled)
        {
            if (_lipSync.Applied > 0)
            {
                _lipSync.Stop();
                Send(new { type = "audioDelay", value = 0 });
            }
            return;
        }
        int? delay = _lipSync.Next();
        if (delay.HasValue) Send(new { type = "audioDelay", value = delay.Value });
    }

    internal static string StandardLocation(string userData) => Path.Combine(userData, "BaseBuilder", "TvBrowser", ExecutableName);

    /// <summary>
    /// Checks the standard path first, then two layouts under userData named after the folder that
    /// holds the mod assembly. For an assembly in ...\Mods\X the folder is "X"; an assembly
    /// directly in Mods yields "Mods" and skips the extra candidates. When nothing exists it still
    /// returns the standard path, so the constructor reports the companion as not installed.
    /// </summary>
    internal static string Locate(string userData, string modAssembly)
    {
        string standard = StandardLocation(userData);
        if (File.Exists(standard)) return standard;
        string? folder = string.IsNullOrEmpty(modAssembly) ? null : Path.GetFileName(Path.GetDirectoryName(modAssembly));
        if (string.IsNullOrEmpty(folder) || string.Equals(folder, "Mods", StringComparison.OrdinalIgnoreCase)) return standard;
        string[] candidates =
        {
            Path.Combine(userData, folder, "BaseBuilder", "TvBrowser", ExecutableName),
            Path.Combine(userData, folder, "UserData", "BaseBuilder", "TvBrowser", ExecutableName)
        };
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate)) return candidate;
        }
        return standard;
    }

    /// <summary>
    /// Returns as soon as the process is started; Connected stays false until Connect opens the
    /// pipe, and the host's process id is passed along with the session.
    /// </summary>
    internal YoutubeBrowserConnection(string executable)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The YouTube browser companion currently supports Windows only.");
        if (!File.Exists(executable)) throw new FileNotFoundException("The YouTube browser companion is not installed.", executable);
        _process = Process.Start(new ProcessStartInfo(executable)
        {
            Arguments = "--session " + _session + " --parent-pid " + Environment.ProcessId,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        }) ?? throw new InvalidOperationException("The YouTube browser companion could not start.");
        // Only the latest non-empty stderr line is kept, cut to 1024 characters, and it is
        // appended to the error statuses.
        _process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) _stderr = e.Data.Length > 1024 ? e.Data[..1024] : e.Data;
        };
        _process.BeginErrorReadLine();
        _connectionTask = Task.Run(Connect);
    }

    /// <summary>
    /// Runs until the pipe closes, an error occurs or cancellation. A pipe not connected within
    /// 15000 ms, an oversized line or unparsable JSON all end in the catch block as one fatal error
    /// status, and the finally block marks the connection failed unless Dispose caused the end.
    /// </summary>
    private async Task Connect()
    {
        Task? writing = null;
        bool reported = false;
        try
        {
            _pipe = new NamedPipeClientStream(".", "bab_tv_" + _session, PipeDirection.InOut, PipeOptions.Asynchronous);
            await _pipe.ConnectAsync(15000, _cancel.Token).ConfigureAwait(false);
            Connected = true;
            using StreamReader reader = new(_pipe, new UTF8Encoding(false), false, 4096, true);
            using StreamWriter writer = new(_pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            // Polls every 10 ms; commands queued before the page reports ready are held, not
            // dropped, and the count is lowered before each write so the cap counts only commands
            // still waiting.
            writing = Task.Run(async () =>
            {
                while (!_cancel.IsCancellationRequested)
                {
                    if (!_pageReady)
                    {
                        await Task.Delay(10, _cancel.Token).ConfigureAwait(false);
                        continue;
                    }
                    while (_commands.TryDequeue(out string? command))
                    {
                        Interlocked.Decrement(ref _queued);
                        await writer.WriteLineAsync(command).ConfigureAwait(false);
                    }
                    await Task.Delay(10, _cancel.Token).ConfigureAwait(false);
                }
            }, _cancel.Token);
            while (!_cancel.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync().WaitAsync(_cancel.Token).ConfigureAwait(false);
                // A null line means the other end closed the pipe; leaving the loop lets the
                // finally block report that the browser closed.
                if (line is null) break;
                if (line.Length > 4096) throw new InvalidDataException("The browser returned an oversized status message.");
                JsonDocument document = JsonDocument.Parse(line);
                try
                {
                    JsonElement root = document.RootElement;
                    // Missing or wrongly typed fields become "", 0 or false through the helpers
                    // below, so a partial message still yields a full Status.
                    Status status = new()
                    {
                        type = GetText(root, "type"), videoId = GetText(root, "videoId"),
                        title = GetText(root, "title"), message = GetText(root, "message"), code = GetText(root, "code"),
                        url = GetText(root, "url"), action = GetText(root, "action"),
                        canGoBack = GetBool(root, "canGoBack"), canGoForward = GetBool(root, "canGoForward"), enabled = GetBool(root, "enabled"),
                        position = GetNumber(root, "position"), duration = GetNumber(root, "duration"), paused = GetBool(root, "paused"),
                        buffering = GetBool(root, "buffering"), ready = GetBool(root, "ready"), ended = GetBool(root, "ended"),
                        advertisement = GetBool(root, "advertisement"), fatal = GetBool(root, "fatal"), revision = (int)GetNumber(root, "revision")
                    };
                    // For example, type "error" with code "150" is kept as "error/150".
                    _lastStatus = status.type + (status.code.Length > 0 ? "/" + status.code : "");
                    switch (status.type)
                    {
                        case "ready":
                            _pageReady = true;
                            // The ready message also states whether the helper can delay sound,
                            // which gates the audioDelay commands in FrameShown.
                            _lipSyncReady = GetBool(root, "lipSync");
                            break;
                        case "lipSync":
                            Volatile.Write(ref _lipSyncState, status.message.Length <= 128 ? status.message : status.message[..128]);
                            break;
                        case "adFilter":
                        case "adHandling":
                            if (status.message.Length > 0)
                            {
                                string detail = status.message.Length <= 256 ? status.message : status.message[..256];
                                if (status.type == "adFilter") Volatile.Write(ref _adFilter, detail);
                                else Volatile.Write(ref _adHandling, detail);
                            }
                            break;
                    }
                    // Once 128 statuses are unread, later ones are dropped; the error statuses
                    // enqueued below do not check this limit.
                    if (_events.Count < 128) _events.Enqueue(status);
                }
                finally
                {
                    document.Dispose();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // After Dispose, failures are shutdown side effects and are not reported; reported
            // keeps the finally block from adding a second message.
            if (!_disposed)
            {
                _events.Enqueue(new Status
                {
                    type = "error", fatal = true,
                    message = "YouTube browser unavailable: " + exception.Message + (_stderr.Length > 0 ? ". " + _stderr : "")
                });
                reported = true;
            }
        }
        finally
        {
            if (!_disposed && !reported)
            {
                _events.Enqueue(new Status { type = "error", fatal = true, message = "The YouTube browser closed." + (_stderr.Length > 0 ? " " + _stderr : "") });
            }
            Connected = false;
            // Failed makes Send ignore further commands; cancelling then stops the writer loop,
            // whose expected shutdown exceptions are swallowed while awaiting it.
            Failed = !_disposed;
            _cancel.Cancel();
            if (writing != null)
            {
                try { await writing.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }

    private static string GetText(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out JsonElement value)) return "";
        // Non-string values are rendered as their JSON text, so a numeric code 150 becomes "150".
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
    }
    /// <summary>
    /// Anything other than a finite JSON number, including a numeric string, yields 0.
    /// </summary>
    private static double GetNumber(JsonElement root, string key) =>
        root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number) && double.IsFinite(number) ? number : 0;
    /// <summary>
    /// Only a literal JSON true counts; "true" as a string or 1 gives false.
    /// </summary>
    private static bool GetBool(JsonElement root, string key) => root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.True;

#pragma warning disable IDE1006
    internal sealed class Status
    {
        public string type { get; set; } = "";
        public string videoId { get; set; } = "";
        public string title { get; set; } = "";
        public string message { get; set; } = "";
        public string code { get; set; } = "";
        public string url { get; set; } = "";
        public string action { get; set; } = "";
        public bool canGoBack { get; set; }
        public bool canGoForward { get; set; }
        public bool enabled { get; set; }
        public double position { get; set; }
        public double duration { get; set; }
        public bool paused { get; set; }
        public bool buffering { get; set; }
        public bool ready { get; set; }
        public bool ended { get; set; }
        public bool advertisement { get; set; }
        public bool fatal { get; set; }
        public int revision { get; set; }
    }
#pragma warning restore IDE1006

    /// <summary>
    /// Returns false with a null status when nothing is queued.
    /// </summary>
    internal bool TryStatus(out Status status) => _events.TryDequeue(out status!);

    /// <summary>
    /// Silently ignores commands after Dispose or failure. Oversized messages throw, while a full
    /// queue drops the command quietly: the count is raised first and lowered again when it passes
    /// 64, so concurrent callers cannot push it past the cap.
    /// </summary>
    internal void Send(object command)
    {
        if (_disposed || Failed) return;
        string message = JsonSerializer.Serialize(command);
        if (message.Length > 4096) throw new InvalidOperationException("YouTube command exceeds the companion limit.");
        if (Interlocked.Increment(ref _queued) > 64)
        {
            Interlocked.Decrement(ref _queued);
            return;
        }
        _commands.Enqueue(message);
    }

    internal void SendGain(int value)
    {
        // The value sent is clamped, so 1500 goes out as 1000 and -5 as 0.
        Send(new { type = "gain", value = Math.Clamp(value, 0, 1000) });
        LastGain = value;
        GainSent++;
    }

    /// <summary>
    /// Called from each ReadFrame until the mapping exists; the helper may not have created the
    /// shared objects yet, so a missing file or mutex leaves _frame null and the next call tries
    /// again.
    /// </summary>
    private void OpenFrame()
    {
        if (!OperatingSystem.IsWindows()) return;
        if (_frame != null || _disposed) return;
        try
        {
            _frameFile = MemoryMappedFile.OpenExisting("Local\\bab_tv_" + _session + "_frame", MemoryMappedFileRights.Read);
            _frame = _frameFile.CreateViewAccessor(0, HeaderLength + (long)FrameBytes, MemoryMappedFileAccess.Read);
            _frameMutex = Mutex.OpenExisting("Local\\bab_tv_" + _session + "_frame_lock");
        }
        catch (FileNotFoundException)
        {
            _frame?.Dispose(); _frame = null;
            _frameFile?.Dispose(); _frameFile = null;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            _frame?.Dispose(); _frame = null;
            _frameFile?.Dispose(); _frameFile = null;
        }
    }

    /// <summary>
    /// Copies at most one new frame per call without blocking: if the helper holds the mutex, the
    /// header does not match or the sequence has not grown, it returns false and the caller tries
    /// later. The pointer handed to load points past the header and is only valid during the
    /// callback.
    /// </summary>
    internal bool ReadFrame(Action<IntPtr, int> load)
    {
        OpenFrame();
        if (_frame == null || _frameMutex == null) return false;
        bool locked = false;
        try
        {
            // An abandoned mutex still hands its ownership over.
            try { locked = _frameMutex.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) return false;
            // Offsets 0 to 20 must hold the expected marker, the value 1, width, height, stride
            // and byte count; a mismatch leaves _lastSequence unchanged.
            if (_frame.ReadInt32(0) != 0x42415456 || _frame.ReadInt32(4) != 1 || _frame.ReadInt32(8) != FrameWidth || _frame.ReadInt32(12) != FrameHeight || _frame.ReadInt32(16) != FrameStride || _frame.ReadInt32(20) != FrameBytes) return false;
            long sequence = _frame.ReadInt64(24);
            if (sequence <= _lastSequence) return false;
            SafeMemoryMappedViewHandle handle = _frame.SafeMemoryMappedViewHandle;
            bool referenced = false;
            try
            {
                // The added reference keeps the mapped view alive while load reads from it, even
                // if Dispose runs meanwhile.
                handle.DangerousAddRef(ref referenced);
                load(handle.DangerousGetHandle() + (nint)(_frame.PointerOffset + HeaderLength), FrameBytes);
            }
            finally
            {
                if (referenced) handle.DangerousRelease();
            }
            _lastSequence = sequence;
            long captured = _frame.ReadInt64(32);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Offset 32 holds the capture time in Unix milliseconds; the age is clamped to 0–5000,
            // so a frame captured 8 s ago reports 5000, and 0 means no capture time.
            FrameCaptureAgeMilliseconds = captured > 0 ? Math.Clamp(now - captured, 0L, 5000L) : 0;
            // Published atomically because FrameShown may read it on another thread.
            Interlocked.Exchange(ref _composed, _frame.ReadInt64(40));
            MaxFrameCaptureAgeMilliseconds = Math.Max(MaxFrameCaptureAgeMilliseconds, FrameCaptureAgeMilliseconds);
            return true;
        }
        finally
        {
            if (locked) _frameMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Safe to call twice; disposing the pipe ends the pending read in Connect, and the shared
    /// frame objects are released at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancel.Cancel();
        try { _pipe?.Dispose(); }
        catch { }
        _frame?.Dispose();
        _frameFile?.Dispose();
        _frameMutex?.Dispose();

        Process? process = _process;
        _process = null;
        // Only a browser that has not exited within two seconds is killed.
        _ = Task.Run(async () =>
        {
            try
            {
                if (process is { HasExited: false })
                {
                    using CancellationTokenSource timeout = new(2000);
                    try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { if (!process.HasExited) process.Kill(); }
                }
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally
            {
                process?.Dispose();
                // Connect's finally block still calls _cancel.Cancel, so the token source is
                // disposed only after that task has ended.
                try { await _connectionTask.ConfigureAwait(false); }
                catch { }
                _cancel.Dispose();
            }
        });
    }
}
