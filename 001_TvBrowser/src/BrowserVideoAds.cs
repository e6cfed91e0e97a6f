using System.IO;using System.Text.Json;namespace DorraVik.TvBrowser;
/// <summary>
/// Targeted renderer-side skipping for known YouTube skip controls. This deliberately does not cosmetically
/// hide broad page areas.
/// </summary>
static class BrowserVideoAds
{
    /// <summary>
    /// Per-player state lives on window.__babVideoAdSkip and is reset whenever the player or video
    /// element changes or no ad is showing. This allows at most 6 clicks, at least 1000 ms apart,
    /// for each ad.
    /// </summary>
    internal const string Core=
        "((enabled)=>{const v=document.querySelector('#movie_player video')||document.querySelector('video');"+
        "const p=v?.closest('.html5-video-player');\r\n"+
        // Multiple related classes can be present; only a recognized state marks this as
        // advertisement playback.
        "const marked=!!p&&(p.classList.contains('ad-showing')||p.classList.contains('ad-interrupting'));\r\n"+
        "if(!enabled||!marked){window.__babVideoAdSkip=null;return {clicked:false,reason:enabled?'content':'disabled'};}\r\n"+
        "let s=window.__babVideoAdSkip;if(!s||s.player!==p||s.video!==v)s=window.__babVideoAdSkip={player:p,video:v,lastAttempt:-Infinity,attempts:0};\r\n"+
        "const now=performance.now();if(s.attempts>=6)return {clicked:false,reason:'limit'};if(now-s.lastAttempt<1000)return {clicked:false,reason:'cooldown'};\r\n"+
        "const visible=e=>{if(!e.matches('button,[role=\"button\"]')||e.disabled||e.getAttribute('aria-disabled')==='true')return false;\r\n"+
        // YouTube can leave a skip button mounted but hidden after an advertisement ends. Its stale rectangle
        // still participates in hit testing, so this requires the top composited element to be this control.
        "const r=e.getBoundingClientRect(),c=getComputedStyle(e);if(r.width<2||r.height<2||c.display==='none'||c.visibility!=='visible'||Number(c.opacity)<.05)return false;\r\n"+
        "const x=r.x+r.width/2,y=r.y+r.height/2;if(x<0||y<0||x>=innerWidth||y>=innerHeight)return false;\r\n"+
        "const top=document.elementFromPoint(x,y);return !!top&&(top===e||e.contains(top));};\r\n"+
        "const button=[...p.querySelectorAll('.ytp-skip-ad-button,.ytp-ad-skip-button-modern,.ytp-ad-skip-button')].find(visible);\r\n"+
        "if(!button)return {clicked:false,reason:'unavailable'};\r\n"+
        "s.lastAttempt=now;s.attempts++;window.__babAppliedGeneration=window.__babInputGeneration||0;window.__babApplyingUntil=now+1500;\r\n"+
        "button.click();return {clicked:true,reason:'skip',attempts:s.attempts};})";
    /// <summary>
    /// The result is stored on window.__babAdSkipResult so the host can read it afterwards;
    /// enabled=false only clears the skip state.
    /// </summary>
    internal static string Script(bool enabled)=>"window.__babAdSkipResult=("+Core+")"+(enabled?"(true)":"(false)");
}
