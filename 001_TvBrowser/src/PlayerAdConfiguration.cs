/*
 * Renames the advertising fields adPlacements, adSlots and playerAds to "__bab_"-prefixed names in
 * YouTube player data. Filter does this natively on intercepted response bytes. Script installs
 * page JavaScript that does the same to two window globals and to JSON.parse results. Both touch
 * only objects whose videoDetails.videoId is 11 URL-safe characters and that have a
 * playabilityStatus object. Filter splices new name bytes into the original buffer instead of
 * re-serializing, so every other byte stays the same. On any rejection it returns the original
 * array with a reason.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
using System.Text.Json;using System.Text.Json.Serialization;namespace DorraVik.TvBrowser;
/// <summary>
/// Native renaming of the advertising fields in player API responses, applied before the page's
/// JavaScript receives them.
/// </summary>
internal static class PlayerAdConfiguration
{
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes. Larger bodies are returned untouched with "size_limit".
    /// </summary>
    internal const int MaximumBytes=2*1024*1024;
    /// <summary>
    /// With throwOnInvalidBytes set, GetCharCount throws DecoderFallbackException on malformed
    /// UTF-8.
    /// </summary>
    static readonly System.Text.UTF8Encoding StrictUtf8=new System.Text.UTF8Encoding(false,true);
    static bool AdKey(string key)=>key=="adPlacements"||key=="adSlots"||key=="playerAds";
    /// <summary>
    /// Accepts only an object with videoDetails.videoId made of exactly 11 characters from A–Z,
    /// a–z, 0–9, "_" and "-", plus a playabilityStatus that is an object.
    /// </summary>
    static bool Recognized(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("videoDetails",out var details)
                &&details.ValueKind==JsonValueKind.Object&&details.TryGetProperty("videoId",out var identifier)
                &&identifier.ValueKind==JsonValueKind.String)
        {
            var id=identifier.GetString();
            if(id!=null&&id.Length==11&&id.All(c=>c is>='A'and<='Z'||c is>='a'and<='z'||c is>='0'and<='9'||c is'_'or'-')
                    &&value.TryGetProperty("playabilityStatus",out var status))
                return status.ValueKind==JsonValueKind.Object;
        }
        return false;
    }
    internal static bool Endpoint(string? address)=>address!=null&&address.Length<=8192
        &&Uri.TryCreate(address,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.UserInfo.Length==0
        &&uri.IsDefaultPort&&uri.Host=="www.youtube.com"
        &&(uri.AbsolutePath=="/youtubei/v1/player"||uri.AbsolutePath=="/youtubei/v1/get_watch");
    internal static byte[] Filter(byte[] original,bool enabled,out int renamed,out string reason)
    {
        renamed=0;reason=enabled?"unchanged":"disabled";
        if(!enabled)return original;
        if(original.Length>MaximumBytes){reason="size_limit";return original;}
        try
        {   // Reject malformed UTF-8 once, then let Utf8JsonReader parse a read-only byte span
            // without first copying the complete response into a string or character array.
            StrictUtf8.GetCharCount(original);
            // Parsing the whole document first throws JsonException on invalid JSON or nesting
            // past 64 before any replacement is gathered.
            using var document=JsonDocument.Parse(original,new JsonDocumentOptions{MaxDepth=64});
            var reader=new Utf8JsonReader(original,new JsonReaderOptions{MaxDepth=64});
            var replacements=new List<(int Offset,int Length,byte[] Value)>();
            // Only top-level alternatives and the immediately-nested playerResponse are candidates.
            var recognizedDepths=new Stack<int>();string? pendingProperty=null;
            while(reader.Read())
            {
                if(reader.TokenType==JsonTokenType.StartObject)
                {
                    // pendingProperty holds the most recent property name, so both the root object
                    // and any object that is the direct value of a playerResponse property are
                    // tested.
                    if(reader.CurrentDepth==0||pendingProperty=="playerResponse")
                    {
                        // Copying the reader struct lets ParseValue consume the subtree without
                        // moving the main reader past this StartObject.
                        var snapshot=reader;using var element=JsonDocument.ParseValue(ref snapshot);
                        if(Recognized(element.RootElement))recognizedDepths.Push(reader.CurrentDepth);
                    }
                    pendingProperty=null;
                }else if(reader.TokenType==JsonTokenType.EndObject)
                {
                    // A recognized object stops applying when its own closing brace is read at the
                    // same depth.
                    if(recognizedDepths.Count>0&&recognizedDepths.Peek()==reader.CurrentDepth)recognizedDepths.Pop();
                    pendingProperty=null;
                }else if(reader.TokenType==JsonTokenType.PropertyName)
                {
                    pendingProperty=reader.GetString();
                    // Only direct properties of the innermost recognized object qualify. The span
                    // starts at the opening quote and covers the raw name plus two quotes. For
                    // example, "adSlots" becomes 9 bytes replaced by the 15-byte
                    // "\"__bab_adSlots\"".
                    if(recognizedDepths.Count>0&&reader.CurrentDepth==recognizedDepths.Peek()+1&&AdKey(pendingProperty))
                        replacements.Add(((int)reader.TokenStartIndex,reader.ValueSpan.Length+2,
                            System.Text.Encoding.UTF8.GetBytes("\"__bab_"+pendingProperty+"\"")));
                }else if(reader.TokenType!=JsonTokenType.Comment)pendingProperty=null;
            }
            // The same array instance is returned when nothing matched.
            if(replacements.Count==0)return original;
            // Each rename adds 6 bytes, so 12 per replacement is enough capacity. Replacements
            // arrive in increasing offset order because the reader only moves forward.
            using var output=new MemoryStream(original.Length+replacements.Count*12);var copied=0;
            foreach(var item in replacements)
            {   // Token locations are UTF-8 byte offsets; copying ranges avoids any substring translation.
                output.Write(original,copied,item.Offset-copied);output.Write(item.Value,0,item.Value.Length);
                copied=item.Offset+item.Length;
            }output.Write(original,copied,original.Length-copied);
            renamed=replacements.Count;reason="filtered";return output.ToArray();
        }catch(Exception error) when(error is JsonException or System.Text.DecoderFallbackException or ArgumentException)
        {reason="invalid_payload";return original;}
    }
    /// <summary>Installed before a page's JavaScript. Future assignments and JSON.parse output are filtered.</summary>
    internal static string Script(bool enabled,string? localOrigin=null)=>"(()=>{'use strict';"+
        "const allowed=location.protocol==='https:'&&location.hostname==='www.youtube.com'"+
            (localOrigin==null?"":"||location.origin==="+System.Text.Json.JsonSerializer.Serialize(localOrigin))+";"+
        "if(!allowed)return;"+
        "window.__babConfigEnabled="+(enabled?"true;":"false;")+"if(window.__babConfigInstalled)return;window.__babConfigInstalled=true;window.__babConfigEdits=0;window.__babConfigInstructions=0;\r\n"+
        "const keys=['adPlacements','adSlots','playerAds'];\r\n"+
        "const recognized=v=>v&&typeof v==='object'&&!Array.isArray(v)&&v.videoDetails&&/^[a-zA-Z0-9_-]{11}$/.test(v.videoDetails.videoId||'')&&v.playabilityStatus&&typeof v.playabilityStatus==='object';\r\n"+
        "const clean=v=>{if(!window.__babConfigEnabled||!recognized(v))return v;const found=keys.filter(k=>Object.prototype.hasOwnProperty.call(v,k));if(!found.length)return v;\r\n"+
        "const copy={...v};for(const k of found){const a=copy[k];if(a&&typeof a==='object'&&Object.keys(a).length)window.__babConfigInstructions=Math.min(1000000,window.__babConfigInstructions+1);copy['__bab_'+k]=a;delete copy[k];}window.__babConfigEdits=Math.min(1000000,window.__babConfigEdits+found.length);return copy;};\r\n"+
        "for(const name of ['ytInitialPlayerResponse','playerResponse']){const descriptor=Object.getOwnPropertyDescriptor(window,name);if(descriptor&&(!descriptor.configurable||descriptor.get||descriptor.set))continue;let stored=window[name];\r\n"+
        "Object.defineProperty(window,name,{configurable:true,enumerable:descriptor?.enumerable??true,get(){return stored;},set(v){stored=clean(v);}});if(stored!==undefined)window[name]=stored;}\r\n"+
        "const parse=JSON.parse;JSON.parse=function(...args){const value=Reflect.apply(parse,this,args);if(typeof args[1]==='function')return value;return clean(value);};\r\n"+
        "})()";
}
