/*
 * Runs a WebView2 browser helper that a parent process drives over a per-session named pipe. Main
 * checks the session id and the parent PID. Once the window is shown, it starts the pipe server
 * and then builds the browser, the ad blocker, the website controller and the window capture in
 * that order. Commands arrive as one JSON object per line and are handled one at a time, while
 * replies are serialized into a bounded channel that a single send loop writes out. The stop token
 * is the shared shutdown signal: parent exit, pipe end, shutdown commands and fatal browser
 * failures all cancel it, and a UI-thread timer then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace DorraVik.TvBrowser;
static class Program {
    /// <summary>
    /// Chromium switches for the environment: media may autoplay without a user gesture, and
    /// rendering and timers keep full rate while the window is occluded or in the background.
    /// </summary>
    const string Flags="--autoplay-policy=no-user-gesture-required --disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling";
    /// <summary>
    /// With DropOldest, TryWrite on a full channel discards the oldest of the 64 messages instead
    /// of failing, so Emit never blocks the UI thread; the pipe send loop is the only reader.
    /// </summary>
    static readonly Channel<string> events=Channel.CreateBounded<string>(new BoundedChannelOptions(64){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true});
    static readonly CancellationTokenSource stop=new();
    /// <summary>
    /// Completed once the browser stack exists. Command awaits it, so early non-shutdown commands
    /// wait instead of running against null fields.
    /// </summary>
    static readonly TaskCompletionSource<bool> started=new(TaskCreationOptions.RunContinuationsAsynchronously);
    static CoreWebView2Controller? controller;
    static CoreWebView2? browser;
    static SharedOutput? output;
    static WebsiteBrowser? website;
    static BrowserAdBlock? adBlock;
    /// <summary>
    /// Highest revision accepted so far; commands carrying a lower one are ignored.
    /// </summary>
    static long lastRevision;
    static bool pageLoaded;
    internal const string MissingRuntime="YouTube on TVs needs Microsoft Edge WebView2. Install the WebView2 Runtime from Microsoft, then restart the game.";
    [DllImport("user32.dll")]static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    static void Emit(object data)=>events.Writer.TryWrite(JsonSerializer.Serialize(data));
    /// <summary>
    /// An empty version string, a missing runtime and a missing loader DLL all count as not
    /// installed.
    /// </summary>
    static bool RuntimeInstalled() { try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); } catch(WebView2RuntimeNotFoundException) {return false;} catch(DllNotFoundException) {return false;} }
    /// <summary>
    /// Emitted after setup and again when a client connects after that, so a late client still
    /// learns the capture size and frame rate.
    /// </summary>
    static void Ready() => Emit(new{type="ready",protocol=1,width=SharedOutput.Width,height=SharedOutput.Height,captureFps=SharedOutput.Fps,audio="speakers",lipSync=true,available=true});
    [STAThread] static int Main(string[] args) {
        string? session=null;int parent=0;
        // Any unknown or value-less argument exits with code 2. An unparsable PID leaves parent at
        // 0, which the next check rejects.
        for(int i=0;i<args.Length;i++) switch(args[i]){case "--session" when i+1<args.Length:session=args[++i];break;case "--parent-pid" when i+1<args.Length:int.TryParse(args[++i],out parent);break;default:Console.Error.WriteLine("Unknown or incomplete helper argument.");return 2;}
        if(session is null||!Regex.IsMatch(session,"^[a-fA-F0-9]{32}$")||parent<=0){Console.Error.WriteLine("Expected --session <32 hex GUID> --parent-pid <PID>.");return 2;}
        // Exit codes: 2 for bad arguments, 3 when browser setup fails, 4 for other errors, 5 when
        // the runtime is missing, 0 otherwise.
        SetProcessDpiAwarenessContext(new IntPtr(-4));using var parentProcess=Process.GetProcessById(parent);int code=0;
        SharedOutput? shared=null;BrowserProfileLease? profile=null;WindowCapture? capture=null;
        try{
            shared=new SharedOutput(session);output=shared;
            profile=BrowserProfileLease.Acquire(AppContext.BaseDirectory);
            using var window=new HiddenWindow();
            using var watchdog=new System.Windows.Forms.Timer{Interval=100};
            // Ticks on the UI thread every 100 ms; this is how a cancellation from any thread,
            // including the parent exiting, ends Application.Run.
            watchdog.Tick+=(_,_)=>{if(parentProcess.HasExited)stop.Cancel();if(stop.IsCancellationRequested)window.Close();};
            window.Shown+=async(_,_)=>{
                watchdog.Start();_=RunPipe(session);
                // The 4 s pause before cancelling leaves time for a connecting client to receive
                // the queued fatal error.
                if(!RuntimeInstalled()){Emit(new{type="error",code="webview2_missing",message=MissingRuntime,fatal=true});Console.Error.WriteLine(MissingRuntime);code=5;await Task.Delay(4000);stop.Cancel();return;}
                try{
                    var environment=await CoreWebView2Environment.CreateAsync(null,profile.ProfilePath,new CoreWebView2EnvironmentOptions(Flags));
                    controller=await environment.CreateCoreWebView2ControllerAsync(window.Handle);
                    // Keep the controller at scale 1 and a fixed size regardless of the monitor's DPI.
                    controller.ShouldDetectMonitorScaleChanges=false;
                    controller.RasterizationScale=1.0;
                    controller.Bounds=new Rectangle(0,0,1280,720);
                    controller.IsVisible=true;browser=controller.CoreWebView2;
                    browser.Settings.AreDefaultContextMenusEnabled=false;browser.Settings.IsStatusBarEnabled=false;
                    browser.Settings.IsZoomControlEnabled=false;browser.Settings.AreBrowserAcceleratorKeysEnabled=false;
                    // The ad blocker is started before the site controller, the event handlers and
                    // any navigation exist.
                    var ads=new BrowserAdBlock(environment,browser);
                    adBlock=ads;
                    await ads.Start();
                    var site=new WebsiteBrowser(browser,Emit,ads);
                    website=site;
                    // Only about:blank and URLs accepted by AllowedUrl may load; any other
                    // navigation is cancelled with a non-fatal error.
                    browser.NavigationStarting+=(_,e)=>{if(e.Uri!="about:blank"&&!WebsiteBrowser.AllowedUrl(e.Uri)){e.Cancel=true;Emit(new{type="error",code="navigation_blocked",message="This TV browser opens YouTube pages only.",fatal=false});}};
                    browser.NewWindowRequested+=(_,e)=>{e.Handled=true;Emit(new{type="error",code="popup_blocked",message="Open YouTube links in this TV's current page; separate browser popups are disabled.",fatal=false});};
                    // Cancelled navigations, including those stopped by the handler above, are not
                    // reported a second time.
                    browser.NavigationCompleted+=(_,e)=>{if(!e.IsSuccess&&e.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled)Emit(new{type="error",code=e.WebErrorStatus.ToString(),message="The page didn't load ("+e.WebErrorStatus+").",fatal=false});};
                    // Messages count only from allowed sources. A non-string message makes
                    // TryGetWebMessageAsString throw ArgumentException, which is ignored.
                    browser.WebMessageReceived+=(_,e)=>{if(WebsiteBrowser.AllowedUrl(e.Source)) try{OnBrowserMessage(e.TryGetWebMessageAsString());}catch(ArgumentException){}};
                    // Only exit of the browser or renderer process is fatal; other failure kinds
                    // are ignored.
                    browser.ProcessFailed+=(_,e)=>{if(e.ProcessFailedKind==CoreWebView2ProcessFailedKind.BrowserProcessExited||e.ProcessFailedKind==CoreWebView2ProcessFailedKind.RenderProcessExited){Emit(new{type="error",code="browser_failed",message="The TV browser closed.",fatal=true});stop.Cancel();}};
                    await browser.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled","{\"enabled\":true}");
                    capture=new WindowCapture(window.Handle,SharedOutput.Width,SharedOutput.Height,shared.Paint);
                    site.Poll(stop.Token);
                    // Runs last, so pageLoaded and started signal a fully built stack. An
                    // exception before this point leaves started unset, sets code 3 and cancels
                    // stop.
                    pageLoaded=true;started.TrySetResult(true);Ready();
                }catch(Exception ex){Console.Error.WriteLine(ex);code=3;stop.Cancel();}
            };
            Application.Run(window);capture?.Dispose();capture=null;
            // Read while the browser object is still set; any failure leaves it 0 and skips the
            // wait below.
            int browserPid=0;try{browserPid=(int)(browser?.BrowserProcessId??0);}catch(Exception){}
            website=null;browser=null;output=null;controller?.Close();controller=null;
            // Waits up to 5 s for the browser process to end before the finally block disposes the
            // shared output and then the profile lease.
            if(browserPid>0){try{using var browserProcess=Process.GetProcessById(browserPid);browserProcess.WaitForExit(5000);}catch(ArgumentException){}}
            return code;
        }catch(Exception ex){Console.Error.WriteLine(ex);return 4;}
        finally{stop.Cancel();capture?.Dispose();try{shared?.Dispose();}finally{profile?.Dispose();}}
    }
    static void OnBrowserMessage(string? text){
        // Messages over 4096 characters are dropped without parsing.
        if(text is null||text.Length>4096)return;
        // Only websiteControl messages are forwarded. A missing or non-string type, or a root that
        // is not an object, throws one of the exceptions below and the message is dropped.
        try{using var document=JsonDocument.Parse(text);if(document.RootElement.GetProperty("type").GetString()=="websiteControl")website?.BrowserControl(document.RootElement);}
        catch(JsonException){}catch(KeyNotFoundException){}catch(InvalidOperationException){}
    }
    static async Task RunPipe(string session){
        try{
            var security=new PipeSecurity();
            // The ACL holds a single allow rule for the current user's SID.
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,PipeAccessRights.FullControl,AccessControlType.Allow));
            using var pipe=new NamedPipeServerStream("bab_tv_"+session,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security);
            // If no client connects within 30 s, the wait throws OperationCanceledException, which
            // cancels stop and ends the helper.
            using var connectTimeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);connectTimeout.CancelAfter(30000);await pipe.WaitForConnectionAsync(connectTimeout.Token);
            using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};
            // The decoder throws on invalid UTF-8, which reaches the general catch and stops the
            // helper.
            using var reader=new StreamReader(pipe,new UTF8Encoding(false,true),false,4096,true);
            if(pageLoaded)Ready();
            // Drains everything queued, then waits for more. When stop is cancelled,
            // WaitToReadAsync throws, and the await below absorbs that.
            var send=Task.Run(async()=>{while(!stop.IsCancellationRequested){while(events.Reader.TryRead(out var e))await writer.WriteLineAsync(e);if(!await events.Reader.WaitToReadAsync(stop.Token))break;}});
            while(!stop.IsCancellationRequested){
                string? line=await BoundedLine(reader);if(line is null)break;
                // Each command is awaited before the next line is read, so commands never overlap.
                await Command(line);
            }
            stop.Cancel();try{await send;}catch(OperationCanceledException){}
        }catch(OperationCanceledException){stop.Cancel();}
        catch(Exception ex){Console.Error.WriteLine("TV pipe: "+ex.Message);stop.Cancel();}
    }
    /// <summary>
    /// Reads one character at a time so the 4096-character limit applies before more is buffered.
    /// For example, "abc\r\n" yields "abc". An overlong line throws and ends the pipe session. At
    /// end of stream it returns the pending text, or null if there is none.
    /// </summary>
    static async Task<string?> BoundedLine(StreamReader reader){
        var line=new StringBuilder(256);var character=new char[1];
        while(await reader.ReadAsync(character,0,1)!=0){var c=character[0];if(c=='\n')return line.ToString();if(c!='\r')line.Append(c);if(line.Length>4096)throw new InvalidDataException("TV command exceeds protocol limit.");}
        return line.Length==0?null:line.ToString();
    }
    static string? Script(string raw){try{return JsonSerializer.Deserialize<string>(raw);}catch(JsonException){return null;}}
    static async Task Command(string line){
        try{using var document=JsonDocument.Parse(line);var root=document.RootElement;var op=root.GetProperty("type").GetString();
            // Shutdown is checked before waiting on started, so it works while the browser is
            // still being created.
            if(op=="shutdown"){stop.Cancel();return;}
            await started.Task;if(browser is null){Emit(new{type="error",code="not_ready",message="TV browser is not ready.",fatal=false});return;}
            // audioDelay and gain return here, before the command whitelist and the revision
            // check, so they never change lastRevision.
            if(op=="audioDelay"){if(!root.TryGetProperty("value",out var parsedDelay)||!parsedDelay.TryGetInt32(out var delayMilliseconds)||delayMilliseconds<0||delayMilliseconds>400)throw new InvalidDataException("Sound delay must be 0 to 400 ms.");
                string result=website is null?"no page":await website.SetAudioDelay(delayMilliseconds);Emit(new{type="lipSync",milliseconds=delayMilliseconds,message=result});return;}
            // Gain arrives in thousandths: 500 becomes 0.5.
            if(op=="gain"){if(!root.TryGetProperty("value",out var parsedGain)||!parsedGain.TryGetInt32(out var gainPerMille)||gainPerMille<0||gainPerMille>1000)throw new InvalidDataException("Gain must be 0 to 1000.");website?.SetGain(gainPerMille/1000.0);return;}
            if(op is not("load"or"play"or"pause"or"seek"or"volume"or"stop"or"home"or"mouseMove"or"mouseButton"or"wheel"or"key"or"text"or"focus"or"back"or"forward"or"navigate"or"adBlock"))throw new InvalidDataException("Unknown TV command.");
            if(op=="load"&&(!root.TryGetProperty("videoId",out var v)||!Regex.IsMatch(v.GetString()??"","^[a-zA-Z0-9_-]{11}$")))throw new InvalidDataException("A valid YouTube video ID is required.");
            if(root.TryGetProperty("position",out var p)&&(!p.TryGetDouble(out double start)||double.IsNaN(start)||double.IsInfinity(start)||start<0||start>86400))throw new InvalidDataException("Invalid playback position.");
            if(op=="volume"&&(!root.TryGetProperty("value",out var vol)||!vol.TryGetInt32(out int volume)||volume<0||volume>100))throw new InvalidDataException("Volume must be 0 to 100.");
            // Equal revisions pass: with lastRevision at 7, revision 5 is ignored and 7 is
            // accepted. Validation runs first, so a rejected command never advances the revision.
            // A non-integer revision throws and is reported as invalid_command.
            if(root.TryGetProperty("revision",out var rev)){long next=rev.GetInt64();if(next<lastRevision){Emit(new{type="ignored",code="stale_revision",revision=next});return;}lastRevision=next;}
            // Navigating commands refresh the ad configuration before the site acts on them; a
            // handled adBlock command refreshes it afterwards.
            if(website is not null&&op is "home"or"navigate"or"back"or"forward"or"load")await website.PrepareAdConfiguration(stop.Token);
            bool handled=website is not null&&await website.Command(op,root,lastRevision);
            if(handled&&op=="adBlock")await website.PrepareAdConfiguration(stop.Token);
            // Input commands the site handled get no ack; every other command, including unhandled
            // input, is acknowledged with the current revision.
            if(!handled||op is not("mouseMove"or"mouseButton"or"wheel"or"key"or"text"or"focus"))Emit(new{type="ack",command=op,revision=lastRevision});
        }catch(OperationCanceledException)when(stop.IsCancellationRequested){}
        catch(Exception ex){Emit(new{type="error",code="invalid_command",message=ex.Message,fatal=false});}
    }
}
