/*
 * Holds process-wide helpers, a profile lock and a hidden host window. Compat supplies a
 * millisecond clock, clamping and a task timeout. BrowserProfileLease claims one of eight numbered
 * profile directories under the base directory. It holds an exclusive lease file and checks or
 * writes an owner marker, and refuses links, files and foreign data anywhere on the path. The
 * caller keeps the lease for the life of the process and disposes it to release the profile.
 * HiddenWindow is a borderless form that stays out of the taskbar and does not take activation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using Microsoft.Web.WebView2.Core;

namespace DorraVik.TvBrowser
{
    static class Compat
    {
        /// <summary>
        /// Converts Stopwatch counts to milliseconds. For example, a frequency of 10,000,000 and a
        /// timestamp of 25,000,000 give 2500.
        /// </summary>
        internal static long Ticks=>(long)(Stopwatch.GetTimestamp()*(1000.0/Stopwatch.Frequency));
        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        internal static double Clamp(double value,double min,double max)=>value<min?min:(value>max?max:value);
        /// <summary>
        /// Races the task against a delay tied to the caller's token. If the delay wins, the method
        /// throws OperationCanceledException when the caller cancelled, and otherwise
        /// TimeoutException. The original task is left running. On success the delay is cancelled
        /// to free its timer, and the task is awaited to pass on its result or exception.
        /// </summary>
        internal static async Task<T> WaitAsync<T>(this Task<T> task,TimeSpan timeout,CancellationToken token)
        {
            using var cancel=CancellationTokenSource.CreateLinkedTokenSource(token);
            if(await Task.WhenAny(task,Task.Delay(timeout,cancel.Token))!=task)
            {token.ThrowIfCancellationRequested();throw new TimeoutException("The TV page didn't answer in time.");}
            cancel.Cancel();return await task;
        }
    }

    /// <summary>
    /// Finds one of a small set of named local profiles. If another copy of this program currently owns
    /// one, the worker uses the next profile rather than letting WebView2 fail or share mutable Chromium data.
    /// </summary>
    internal sealed class BrowserProfileLease:IDisposable
    {
        internal const int ProfileLimit=8;
        internal const string ManagedDirectory="webview2-v1";
        internal const string OwnerFile="build-a-base-profile.owner";
        readonly FileStream lease;
        internal string ProfilePath{get;}
        BrowserProfileLease(string profilePath,FileStream lease){ProfilePath=profilePath;this.lease=lease;}
        /// <summary>
        /// The base path is made absolute and trailing separators are trimmed, so the prefix checks
        /// in EnsureSafeDirectory compare consistent strings.
        /// </summary>
        internal static BrowserProfileLease Acquire(string baseDirectory)
        {
            // Never follow a junction, symlink, reparse point, or attacker-created file in place of a profile.
            var basis=Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            var root=Path.Combine(basis,"profiles",ManagedDirectory);
            EnsureSafeDirectory(basis,root);
            // Tries profile-00 through profile-07 in order and returns the first one it can lock
            // and own.
            for(var number=0;number<ProfileLimit;number++)
            {
                var name="profile-"+number.ToString("00");
                var profile=Path.Combine(root,name);
                var leasePath=Path.Combine(root,name+".lease");
                if(IsReparsePoint(leasePath))continue;
                // FileShare.None makes the open throw IOException while another process holds this
                // lease, so that profile is skipped. OpenOrCreate leaves the lease file on disk
                // after release.
                FileStream candidate;try
                {candidate=new FileStream(leasePath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
                catch(IOException){continue;}
                // This exact lease stream remains our process-life lock once ownership is proven.
                try
                {
                    // Any exception releases the lock before it propagates, so a failed attempt
                    // never keeps a profile locked.
                    if(!OwnsOrCreatesProfile(basis,profile,name))
                    {candidate.Dispose();continue;}
                    return new BrowserProfileLease(profile,candidate);
                }catch{candidate.Dispose();throw;}
            }
            throw new IOException("All controlled TV browser profiles are in use or contain unrecognized data.");
        }
        /// <summary>
        /// Returns true when the owner marker holds exactly the expected text, or when the
        /// directory is empty and a new marker is written. A non-empty directory without a marker
        /// is refused.
        /// </summary>
        static bool OwnsOrCreatesProfile(string basis,string profile,string name)
        {
            if(IsReparsePoint(profile)||File.Exists(profile))return false;
            EnsureSafeDirectory(basis,profile);
            var owner=Path.Combine(profile,OwnerFile);
            var signature="Build-A-Base TV browser profile (WebView2) v1\n"+name+"\n";
            // The parent was checked above. Reject a link, directory, or ambiguous non-file marker before
            // opening or creating anything beneath this managed profile.
            if(IsReparsePoint(owner)||Directory.Exists(owner))return false;
            // Comparing byte length first avoids reading a large file just to reject it.
            if(File.Exists(owner))
                return new FileInfo(owner).Length==System.Text.Encoding.UTF8.GetByteCount(signature)
                    &&File.ReadAllText(owner)==signature;
            if(Directory.EnumerateFileSystemEntries(profile).Any())return false;
            // CreateNew fails if a marker appeared after the checks above. Flush(true) writes the
            // marker through to disk.
            using var stream=new FileStream(owner,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            var utf8=System.Text.Encoding.UTF8.GetBytes(signature);
            stream.Write(utf8,0,utf8.Length);stream.Flush(true);return true;
        }
        /// <summary>
        /// The path must be the basis or lie under basis plus a separator, so a sibling such as
        /// "C:\app2" fails for basis "C:\app". It then walks up from the path to the basis and
        /// rejects any existing link or file on the way, and only then creates the directory.
        /// </summary>
        static void EnsureSafeDirectory(string basis,string path)
        {
            var separator=basis.EndsWith(Path.DirectorySeparatorChar.ToString(),StringComparison.Ordinal)
                ?basis:basis+Path.DirectorySeparatorChar;
            if(!string.Equals(path,basis,StringComparison.OrdinalIgnoreCase)
                    &&!path.StartsWith(separator,StringComparison.OrdinalIgnoreCase))
                throw new IOException("TV browser profile path escaped its controlled directory.");
            for(var parent=path;parent!=null;parent=Path.GetDirectoryName(parent))
            {
                if(IsReparsePoint(parent)||File.Exists(parent))
                    throw new IOException("TV browser profiles require ordinary directories, not links or files.");
                if(string.Equals(parent,basis,StringComparison.OrdinalIgnoreCase))break;
            }
            Directory.CreateDirectory(path);
        }
        /// <summary>
        /// A missing path counts as not a link. Other errors such as access denial propagate.
        /// </summary>
        static bool IsReparsePoint(string path)
        {
            try{return(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;}
            catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;}
        }
        /// <summary>
        /// Closing the lease stream releases the profile for other processes.
        /// </summary>
        public void Dispose()=>lease.Dispose();
    }

    /// <summary>
    /// Application-owned top-level window. Its screen position can be elsewhere while the WebView2 input
    /// endpoint remains a hidden, never-activated tool window.
    /// </summary>
    internal sealed class HiddenWindow:System.Windows.Forms.Form
    {
        internal HiddenWindow()
        {
            FormBorderStyle=System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar=false;StartPosition=System.Windows.Forms.FormStartPosition.Manual;
            Location=new System.Drawing.Point(-25000,-25000);ClientSize=new System.Drawing.Size(1280,720);Text="Build-A-Base TV";
        }
        // Avoid foreground activation when the window is shown.
        protected override bool ShowWithoutActivation=>true;
        /// <summary>
        /// The extra extended styles are applied when the native window is created.
        /// </summary>
        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get{var values=base.CreateParams;values.ExStyle|=0x08000080/*WS_EX_NOACTIVATE|WS_EX_TOOLWINDOW*/;return values;}
        }
    }
}
