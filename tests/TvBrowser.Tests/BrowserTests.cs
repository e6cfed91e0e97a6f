using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorraVik.TvBrowser;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TvBrowser.Tests;

// These run against the WebView2 stand-in, which plays the page's part.
public class BrowserTests
{
    /// <summary>
    /// A minimal player response with an 11-character video id and one ad key. It is left without
    /// its closing brace so each test can append more keys or the brace; as it stands, it is not
    /// valid JSON.
    /// </summary>
    const string Player = "{\"videoDetails\":{\"videoId\":\"abcdefghijk\",\"playerAds\":1},\"playabilityStatus\":{},\"adSlots\":[]";
    readonly List<(string Method, string Json)> devTools = new();
    readonly List<string> events = new();
    CoreWebView2 web = null!;
    BrowserAdBlock ads = null!;

    async Task<WebsiteBrowser> Start(Func<string, string, string>? page = null)
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, "", null);
        web = (await environment.CreateCoreWebView2ControllerAsync(IntPtr.Zero)).CoreWebView2;
        // Any call the page function does not answer gets an empty object.
        web.DevTools = (method, json) => { devTools.Add((method, json)); return page?.Invoke(method, json) ?? "{}"; };
        ads = new BrowserAdBlock(environment, web);
        await ads.Start();
        return new WebsiteBrowser(web, e => events.Add(JsonSerializer.Serialize(e)), ads);
    }
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
    /// <summary>
    /// Raises a paused Fetch request "r1" with status 200, the given content type and a
    /// Content-Length of 99.
    /// </summary>
    void Pause(string url, string type) => web.GetDevToolsProtocolEventReceiver("Fetch.requestPaused").Raise(JsonSerializer.Serialize(new
    { requestId = "r1", request = new { url }, responseStatusCode = 200, responseHeaders = new[] { new { name = "Content-Type", value = type }, new { name = "Content-Length", value = "99" } } }));

    [Fact]
    public async Task AdHostsGet403AndPlayerResponsesAreRewritten()
    {
        // The page hands back the completed player response, base64-encoded, whenever the response
        // body is requested.
        await Start((method, _) => method == "Fetch.getResponseBody" ? JsonSerializer.Serialize(new { body = Convert.ToBase64String(Encoding.UTF8.GetBytes(Player + "}")), base64Encoded = true }) : "{}");
        Assert.Equal(403, web.Request("https://securepubads.g.doubleclick.net/tag")?.StatusCode);
        Assert.Contains(devTools, c => c.Method == "Fetch.enable" && c.Json.Contains("/youtubei/v1/player*"));
        Pause("https://www.youtube.com/youtubei/v1/player?key=1", "application/json; charset=UTF-8");
        var fulfil = Json(devTools.Single(c => c.Method == "Fetch.fulfillRequest").Json);
        Assert.Equal("r1", fulfil.GetProperty("requestId").GetString());
        // Only the ad key is renamed, and the rest of the body is kept byte for byte.
        Assert.Equal(Player.Replace("\"adSlots\"", "\"__bab_adSlots\"") + "}", Encoding.UTF8.GetString(Convert.FromBase64String(fulfil.GetProperty("body").GetString()!)));
        // Content-Length is dropped from the fulfilled headers because the rewritten body is no
        // longer 99 bytes long.
        Assert.Equal(new[] { "Content-Type" }, fulfil.GetProperty("responseHeaders").EnumerateArray().Select(h => h.GetProperty("name").GetString()));
        Assert.DoesNotContain(devTools, c => c.Method == "Fetch.continueRequest");
        Assert.Equal((1L, 1L), (ads.Blocked, ads.ConfigurationSeen));
    }

    [Fact]
    public async Task AdFilterLetsOtherTrafficPassAndCountsWhileDisabled()
    {
        await Start();
        // A null result means the request went through untouched.
        Assert.Null(web.Request("https://www.youtube.com/api/stats/adsx"));
        // The player URL is matched, but an HTML body is passed on as it is, with only the request
        // id.
        Pause("https://www.youtube.com/youtubei/v1/player", "text/html");
        Assert.Equal("{\"requestId\":\"r1\"}", devTools.Single(c => c.Method == "Fetch.continueRequest").Json);
        ads.Enabled = false;
        Assert.Null(web.Request("https://www.youtube.com/pagead/conversion"));
        // While disabled, nothing is blocked, but the ad URL is still counted as observed.
        Assert.Equal((0L, 1L), (ads.Blocked, ads.Observed));
    }

    [Fact]
    public void FilterRenamesOnlyAdKeysOfRecognisedPlayerResponses()
    {
        // Runs the filter on the text and asserts on the count of renamed keys, the reason and the
        // output. When no expected text is given, the output must equal the input.
        void Check(string json, bool enabled, int renamed, string reason, string? expected = null)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            var output = PlayerAdConfiguration.Filter(bytes, enabled, out var count, out var why);
            Assert.Equal((renamed, reason, expected ?? json), (count, why, Encoding.UTF8.GetString(output)));
        }
        Check(Player + ",\"adPlacements\":[]}", true, 2, "filtered", Player.Replace("\"adSlots\"", "\"__bab_adSlots\"") + ",\"__bab_adPlacements\":[]}");
        // Only the keys inside the nested player response are renamed. The outer adSlots stays as
        // it is, so the count is 1.
        Check("{\"playerResponse\":" + Player + "},\"adSlots\":[]}", true, 1, "filtered", "{\"playerResponse\":" + Player.Replace("\"adSlots\"", "\"__bab_adSlots\"") + "},\"adSlots\":[]}");
        // A 10-character id is not taken for a player response.
        Check(Player.Replace("abcdefghijk", "abcdefghij") + "}", true, 0, "unchanged");
        Check(Player, true, 0, "invalid_payload");
        // Padding of MaximumBytes pushes the payload over the limit before it is parsed.
        Check(new string(' ', PlayerAdConfiguration.MaximumBytes) + Player + "}", true, 0, "size_limit");
        Check(Player + "}", false, 0, "disabled");
    }

    /// <summary>
    /// Only https is allowed, on the default port, without user info, and on a YouTube host itself.
    /// A lookalike such as notyoutube.com is not accepted.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=abcdefghijk", true)]
    [InlineData("https://youtu.be/abcdefghijk", true)]
    [InlineData("http://www.youtube.com/", false)]
    [InlineData("https://www.youtube.com:8443/", false)]
    [InlineData("https://user@www.youtube.com/", false)]
    [InlineData("https://notyoutube.com/", false)]
    public void OnlyYouTubePagesAreAllowed(string url, bool allowed) => Assert.Equal(allowed, WebsiteBrowser.AllowedUrl(url));

    [Fact]
    public async Task CommandsAreCheckedAndDriveThePage()
    {
        var site = await Start();
        // A line as the mod writes it; Program hands its "type" on as the command name.
        Task<bool> Line(object command, long revision) { var c = Json(JsonSerializer.Serialize(command)); return site.Command(c.GetProperty("type").GetString()!, c, revision); }
        // Play before any load returns false.
        Assert.False(await site.Command("play", Json("{}"), 1));
        // A URL outside YouTube throws, and the page stays on about:blank.
        await Assert.ThrowsAsync<InvalidDataException>(() => site.Command("navigate", Json("{\"url\":\"https://example.com/\"}"), 1));
        Assert.Equal("about:blank", web.Source);
        Assert.True(await site.Command("load", Json("{\"videoId\":\"abcdefghijk\"}"), 2));
        Assert.Equal("https://www.youtube.com/watch?v=abcdefghijk", web.Source);
        // 1280 is refused while 1279 and 719 are accepted, which puts the valid area at x 0-1279
        // and y 0-719.
        await Assert.ThrowsAsync<InvalidDataException>(() => site.Command("mouseMove", Json("{\"x\":1280,\"y\":0}"), 3));
        // Mods 6 reach DevTools as modifiers 10, and buttons 1 marks the left button as held.
        Assert.True(await Line(new { type = "mouseButton", x = 1279, y = 719, button = "left", down = true, mods = 6 }, 3));
        Assert.Contains("\"type\":\"mousePressed\",\"x\":1279,\"y\":719,\"modifiers\":10,\"button\":\"left\",\"buttons\":1", devTools.Last().Json);
        // Marks the log position so that only the calls from the next four commands are compared.
        int sent = devTools.Count;
        Assert.True(await Line(new { type = "focus", value = false }, 3));
        Assert.True(await Line(new { type = "key", phase = "down", key = 65, mods = 2 }, 3));
        Assert.True(await Line(new { type = "key", phase = "up", key = 65, mods = 0 }, 3));
        Assert.True(await Line(new { type = "text", value = "hi" }, 3));
        // Four commands give six calls: two enabled toggles, then a key down with mods 2 sent as
        // modifiers 8 and key "A", then a key up as "a", then one char event per letter of "hi".
        Assert.Equal(new[] { "{\"enabled\":false}", "{\"enabled\":true}",
            "{\"type\":\"rawKeyDown\",\"windowsVirtualKeyCode\":65,\"nativeVirtualKeyCode\":65,\"key\":\"A\",\"code\":\"KeyA\",\"modifiers\":8}",
            "{\"type\":\"keyUp\",\"windowsVirtualKeyCode\":65,\"nativeVirtualKeyCode\":65,\"key\":\"a\",\"code\":\"KeyA\",\"modifiers\":0}",
            "{\"type\":\"char\",\"text\":\"h\",\"unmodifiedText\":\"h\",\"modifiers\":0}", "{\"type\":\"char\",\"text\":\"i\",\"unmodifiedText\":\"i\",\"modifiers\":0}" },
            devTools.Skip(sent).Select(c => c.Json));
        var scripts = new List<string>();
        // From here on, page scripts are recorded and answered with null.
        web.Page = script => { scripts.Add(script); return "null"; };
        Assert.True(await Line(new { type = "adBlock", value = false }, 4));
        Assert.Equal((false, "window.__babConfigEnabled=false;"), (ads.Enabled, scripts.Single()));
        Assert.Equal("{\"type\":\"adBlock\",\"enabled\":false,\"blocked\":0}", events.Last());
        // Of the two pause reports, one yields a control event, with userAction true. That event
        // carries revision 2 from the load, not the later command revision 4.
        site.BrowserControl(Json("{\"action\":\"pause\",\"videoId\":\"abcdefghijk\",\"position\":5,\"userAction\":false}"));
        site.BrowserControl(Json("{\"action\":\"pause\",\"videoId\":\"abcdefghijk\",\"position\":5,\"userAction\":true}"));
        Assert.Equal("{\"type\":\"control\",\"action\":\"pause\",\"videoId\":\"abcdefghijk\",\"position\":5,\"revision\":2}", events.Single(e => e.Contains("control")));
    }

    [Fact]
    public async Task PollReportsThePageAndAppliesAPendingLoadOnce()
    {
        var site = await Start();
        int applied = 0, polls = 0;
        using var stop = new CancellationTokenSource();
        // Serialised twice because page scripts return their result as a JSON-encoded string.
        var telemetry = JsonSerializer.Serialize(JsonSerializer.Serialize(new { url = "https://www.youtube.com/watch?v=abcdefghijk", title = "T", videoId = "abcdefghijk", ready = true, position = 1.5, duration = 10.0,
            paused = false, ended = false, buffering = false, advertisement = false, configurationKeys = 0, configurationInstructions = 0, skipReason = "content", skipAttempts = 0 }));
        // The page answers telemetry, and the pending load's apply script; the second poll is the last.
        var scripts = new List<string>();
        web.Page = script =>
        {
            scripts.Add(script);
            // The second telemetry poll cancels the token, so Poll stops after two rounds.
            if (script.Contains("JSON.stringify({url:location.href")) { if (++polls == 2) stop.Cancel(); return telemetry; }
            // The apply script for the pending load is recognised by its start settings and
            // answered true, and each call is counted.
            return script.Contains("const c={\"position\":-1,\"paused\":false}") && ++applied > 0 ? "true" : "null";
        };
        await site.Command("load", Json("{\"videoId\":\"abcdefghijk\"}"), 7);
        // A volume of 35 becomes the gain that each poll applies again, so the page keeps it.
        await site.Command("volume", Json("{\"value\":35}"), 8);
        // Runs until the page function cancels the token on the second poll.
        await site.Poll(stop.Token);
        // A volume of 35 becomes a gain of 0.35 at the head of a poll script.
        Assert.Contains(scripts, s => s.StartsWith("window.__babGain=0.35;"));
        // The pending load is applied once and not again on the second poll.
        Assert.Equal(1, applied);
        Assert.Contains(events, e => e.StartsWith("{\"type\":\"navigation\",\"url\":\"https://www.youtube.com/watch?v=abcdefghijk\""));
        Assert.Contains(events, e => e.StartsWith("{\"type\":\"adBlock\",\"enabled\":true"));
        // Each of the two polls raises one state event with the telemetry's position.
        Assert.Equal(2, events.Count(e => e.StartsWith("{\"type\":\"state\",\"ready\":true,\"videoId\":\"abcdefghijk\",\"position\":1.5")));
    }
}
