/*
 * Blocks requests to a fixed set of advertising hosts and YouTube ad paths, and rewrites YouTube
 * player API JSON responses before the page reads them. Blocking uses WebView2 resource filters
 * and answers matching requests with a 403. Rewriting pauses responses through the DevTools Fetch
 * domain and passes their bodies to PlayerAdConfiguration.Filter. Start must run once after
 * construction. Enabled is volatile and is read on every request, so turning it off takes effect
 * without re-registering anything. Counters change only through Interlocked and are reported by
 * Diagnostics.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DorraVik.TvBrowser
{
    /// <summary>
    /// Local, unpublished hostname list covering advertising requests on YouTube and the
    /// embedded ad services; it performs no permanent network download or update check.
    /// </summary>
    sealed class BrowserAdBlock
    {
        /// <summary>
        /// A host matches exactly or as any subdomain, because of the "." prefix:
        /// ads.doubleclick.net matches, but notdoubleclick.net does not.
        /// </summary>
        static readonly string[] Hosts=new[]{"doubleclick.net","googlesyndication.com","googleadservices.com"};
        /// <summary>
        /// These coarse wildcards only decide which requests raise WebResourceRequested. Matches
        /// then rechecks each URI, so "/api/stats/adsx" passes this filter but is not blocked.
        /// </summary>
        static readonly string[] Patterns=new[]{"*doubleclick.net/*","*googlesyndication.com/*","*googleadservices.com/*",
            "*youtube.com/pagead/*","*youtube.com/api/stats/ads*"};
        readonly CoreWebView2Environment? environment;readonly CoreWebView2? web;internal volatile bool Enabled;
        /// <summary>
        /// The 64-bit counters are read with Interlocked.Read so a read is never torn.
        /// </summary>
        long blocked,observed;long configurationSeen,configurationModified,configurationKeys,configurationBypassed;
        string configurationReason;
        public BrowserAdBlock(CoreWebView2Environment environment,CoreWebView2 web)
        {this.environment=environment;this.web=web;Enabled=true;configurationReason="not_seen";}
        internal long ConfigurationSeen=>Interlocked.Read(ref configurationSeen);
        /// <summary>
        /// Each field is read on its own, so one snapshot can mix values taken at slightly
        /// different moments.
        /// </summary>
        internal object Diagnostics=>new{type="adFilter",enabled=Enabled,
            blocked=Blocked,
            configurationSeen=ConfigurationSeen,
            configurationModified=Interlocked.Read(ref configurationModified),
            configurationKeys=Interlocked.Read(ref configurationKeys),
            configurationBypassed=Interlocked.Read(ref configurationBypassed),
            reason=Volatile.Read(ref configurationReason),
            message="responses="+ConfigurationSeen+", modified="+Interlocked.Read(ref configurationModified)
                +", fields="+Interlocked.Read(ref configurationKeys)+", bypassed="+Interlocked.Read(ref configurationBypassed)
                +", reason="+Volatile.Read(ref configurationReason)};
        internal long Blocked=>Interlocked.Read(ref blocked);
        internal long Observed=>Interlocked.Read(ref observed);
        /// <summary>
        /// Checks a URI without changing any counter, unlike Intercept.
        /// </summary>
        internal bool Blocks(string? value)=>Enabled&&Matches(value);
        static bool Matches(string? value)
        {
            // Rejects null, URIs over 8192 characters, relative URIs and any scheme other than
            // http or https.
            if(value==null||value.Length>8192||!Uri.TryCreate(value,UriKind.Absolute,out var address)
                    ||(address.Scheme!="http"&&address.Scheme!="https"))return false;
            foreach(var host in Hosts)if(address.Host.Equals(host,StringComparison.OrdinalIgnoreCase)
                    ||address.Host.EndsWith("."+host,StringComparison.OrdinalIgnoreCase))return true;
            // AbsolutePath excludes the query, so ".../api/stats/ads?x=1" still matches the exact
            // path test.
            return(address.Host.Equals("youtube.com",StringComparison.OrdinalIgnoreCase)
                    ||address.Host.EndsWith(".youtube.com",StringComparison.OrdinalIgnoreCase))
                &&(address.AbsolutePath.StartsWith("/pagead/",StringComparison.OrdinalIgnoreCase)
                    ||address.AbsolutePath.Equals("/api/stats/ads",StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A matching request is counted as observed even while disabled. It is counted as blocked,
        /// and gets a 403, only when enabled.
        /// </summary>
        bool Intercept(string? value)
        {
            if(!Matches(value))return false;
            Interlocked.Increment(ref observed);
            if(!Enabled)return false;
            Interlocked.Increment(ref blocked);
            return true;
        }
        /// <summary>
        /// Counts every processed player response. Edits above zero mark it modified and add to the
        /// field total. "size_limit" and "invalid_payload" count as bypassed. "unchanged" and
        /// "disabled" change only the seen count and the last reason.
        /// </summary>
        void ConfigurationFinished(int edits,string reason)
        {
            Interlocked.Increment(ref configurationSeen);
            if(edits>0)
            {
                Interlocked.Increment(ref configurationModified);
                Interlocked.Add(ref configurationKeys,edits);
            }else if(reason=="size_limit"||reason=="invalid_payload")
                Interlocked.Increment(ref configurationBypassed);
            Volatile.Write(ref configurationReason,reason);
            if(edits>0||reason=="size_limit"||reason=="invalid_payload")
                Console.Error.WriteLine("TV ad configuration: fields="+edits+", reason="+reason
                    +", responses="+ConfigurationSeen);
        }
        internal async Task Start()
        {
            // Casting -1 sets every source-kind flag. Runtimes that throw NotImplementedException
            // fall back to the overload without source kinds.
            foreach(var pattern in Patterns)try
            {web.AddWebResourceRequestedFilter(pattern,CoreWebView2WebResourceContext.All,
                    unchecked((CoreWebView2WebResourceRequestSourceKinds)(-1)));}
            catch(NotImplementedException)
            {web.AddWebResourceRequestedFilter(pattern,CoreWebView2WebResourceContext.All);}
            // The blocked response has no content and no headers.
            web.WebResourceRequested+=(_,e)=>{if(Intercept(e.Request.Uri))
                e.Response=environment!.CreateWebResourceResponse(null,403,"Blocked","");};
            // Exceptions inside Paused are caught there, so this async handler does not fault the
            // event.
            web.GetDevToolsProtocolEventReceiver("Fetch.requestPaused").DevToolsProtocolEventReceived+=
                async(_,e)=>await Paused(e.ParameterObjectAsJson);
            // Pauses only responses from the two player endpoints, at the Response stage, so
            // headers and status are available. The handler is attached first, so paused events
            // that arrive after Fetch.enable are handled.
            var patterns=JsonSerializer.Serialize(new{patterns=new[]{
                new{urlPattern="https://www.youtube.com/youtubei/v1/player*",requestStage="Response"},
                new{urlPattern="https://www.youtube.com/youtubei/v1/get_watch*",requestStage="Response"}}});
            await web.CallDevToolsProtocolMethodAsync("Fetch.enable",patterns);
        }
        /// <summary>
        /// Returns the first header whose name matches without regard to case. Returns "" if the
        /// header or the headers array is missing.
        /// </summary>
        static string Header(JsonElement paused,string name)
        {
            if(paused.TryGetProperty("responseHeaders",out var headers)
                    &&headers.ValueKind==JsonValueKind.Array)
                foreach(var header in headers.EnumerateArray())if(string.Equals(
                        header.GetProperty("name").GetString(),name,StringComparison.OrdinalIgnoreCase))
                    return header.GetProperty("value").GetString()??"";
            return "";
        }
        /// <summary>
        /// Every paused request must be either fulfilled or continued. The method fulfills only
        /// when fields were renamed. Every other path, including a failure, reaches continueRequest
        /// at the end.
        /// </summary>
        async Task Paused(string json)
        {
            string id="";
            try
            {
                using var document=JsonDocument.Parse(json);var paused=document.RootElement;
                id=paused.GetProperty("requestId").GetString()??"";
                var url=paused.GetProperty("request").GetProperty("url").GetString()??"";
                // Requires a 200 status, an exact player endpoint and a JSON content type. All
                // other responses go unchanged to continueRequest.
                if(Enabled&&paused.TryGetProperty("responseStatusCode",out var status)
                        &&status.GetInt32()==200&&PlayerAdConfiguration.Endpoint(url)
                        &&Header(paused,"content-type").StartsWith("application/json",
                            StringComparison.OrdinalIgnoreCase))
                {
                    var encoded=await web.CallDevToolsProtocolMethodAsync("Fetch.getResponseBody",
                        JsonSerializer.Serialize(new{requestId=id}));
                    using var body=JsonDocument.Parse(encoded);
                    var text=body.RootElement.GetProperty("body").GetString()??"";
                    // getResponseBody reports whether the body is base64. Either form is turned
                    // into raw bytes for Filter.
                    var raw=body.RootElement.GetProperty("base64Encoded").GetBoolean()
                        ?Convert.FromBase64String(text):System.Text.Encoding.UTF8.GetBytes(text);
                    var filtered=PlayerAdConfiguration.Filter(raw,true,out var renamed,out var reason);
                    ConfigurationFinished(renamed,reason);
                    if(renamed>0)
                    {
                        // The filtered body is the decoded payload and each rename makes it
                        // longer, so the old Content-Length and Content-Encoding would misdescribe
                        // it.
                        var headers=paused.GetProperty("responseHeaders").EnumerateArray()
                            .Select(header=>new{name=header.GetProperty("name").GetString()??"",
                                value=header.GetProperty("value").GetString()??""})
                            .Where(header=>!header.name.Equals("content-length",StringComparison.OrdinalIgnoreCase)
                                &&!header.name.Equals("content-encoding",StringComparison.OrdinalIgnoreCase))
                            .ToArray();
                        await web.CallDevToolsProtocolMethodAsync("Fetch.fulfillRequest",
                            JsonSerializer.Serialize(new{requestId=id,responseCode=200,responseHeaders=headers,
                                body=Convert.ToBase64String(filtered)}));
                        // Returning here skips continueRequest, which would be invalid for a
                        // request already fulfilled.
                        return;
                    }
                }
            }catch(Exception error){Console.Error.WriteLine("TV ad configuration: "+error.Message);}
            // The id stays empty if parsing failed before requestId was read, and then there is no
            // request to resume.
            if(id.Length>0)try{await web.CallDevToolsProtocolMethodAsync("Fetch.continueRequest",
                JsonSerializer.Serialize(new{requestId=id}));}catch(Exception){/* The request may have timed out already. */}
        }
    }
}
