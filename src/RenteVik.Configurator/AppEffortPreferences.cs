/*
 * Adds required reasoning-effort names to an Electron application's persisted renderer state.
 * Defaults scans the app's asar archive for the built-in default list of enabled efforts, and
 * IncludeEfforts merges the required names into the state JSON. Ensure ties them together: it
 * computes the updated state, backs up the old file, writes a temporary copy and swaps it in. The
 * app must be closed, which assertExited checks at the start and again just before the swap.
 * Ensure returns false when defaults cannot be found, and throws IOException for state that is
 * invalid, oversized, changed meanwhile or unverifiable on readback.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;
public static class AppEffortPreferences
{
    const string Atom="electron-persisted-atom-state",Key="enabled-reasoning-efforts";
    public static string[]? Defaults(string archive)
    {
        // The int32 at header offset 12 is taken as the JSON index length; anything outside 1 byte
        // to 16 MiB yields null.
        using var stream=File.OpenRead(archive);var header=new byte[16];stream.ReadExactly(header);int length=BitConverter.ToInt32(header,12);if(length is<1 or>16777216)return null;
        var raw=new byte[length];stream.ReadExactly(raw);using var document=JsonDocument.Parse(raw);
        // A missing property along this path throws KeyNotFoundException, which Ensure turns into
        // false.
        var files=document.RootElement.GetProperty("files").GetProperty(".vite").GetProperty("files").GetProperty("build").GetProperty("files");
        foreach(var entry in files.EnumerateObject().Where(f=>f.Name.StartsWith("src-",StringComparison.Ordinal)&&f.Name.EndsWith(".js",StringComparison.Ordinal)))
        {
            // Entries with an out-of-range size are skipped rather than failing. The offset is
            // stored as a string in the index and parsed invariantly.
            int size=entry.Value.GetProperty("size").GetInt32();if(size is<1 or>16777216)continue;long offset=long.Parse(entry.Value.GetProperty("offset").GetString()!,CultureInfo.InvariantCulture);
            // File contents start after 8 bytes plus the uint32 at offset 4. An entry at offset
            // 100 with that value 2000 is read from byte 2108.
            stream.Position=8+BitConverter.ToUInt32(header,4)+offset;var bytes=new byte[size];stream.ReadExactly(bytes);
            // The pattern ties the default array to the enabled-reasoning-efforts key within 250
            // non-brace characters, so a similar array elsewhere is not picked up.
            var definition=Regex.Match(Encoding.UTF8.GetString(bytes),"enabledReasoningEfforts:[A-Za-z0-9_$]+\\(\\{agentAccess:`hidden`,default:\\[(?<values>[^\\]]+)\\],[^{}]{0,250}key:`enabled-reasoning-efforts`");
            if(!definition.Success)continue;var values=Regex.Matches(definition.Groups["values"].Value,"`([a-z]+)`").Select(m=>m.Groups[1].Value).ToArray();
            // Every value must be a known effort name, otherwise the next bundle file is tried.
            // Null means no file matched.
            if(values.Length>0&&values.All(v=>v is "none" or "high" or "minimal" or "low" or "max" or "medium" or "xhigh" or "ultra" or "persistent"))return values;
        }
        return null;
    }
    public static string IncludeEfforts(string json,IReadOnlyList<string> defaults,IReadOnlyList<string> required)
    {
        // Each shape check throws instead of repairing, so state of an unexpected shape is left as
        // it was.
        var root=JsonNode.Parse(json)?.AsObject()??throw new IOException("APP_PREFERENCES_INVALID");
        if(root[Atom] is not null&&root[Atom] is not JsonObject)throw new IOException("APP_PREFERENCES_INVALID");
        var state=root[Atom] as JsonObject??new JsonObject();if(root[Atom]is null)root[Atom]=state;
        if(state[Key] is not null and not JsonArray)throw new IOException("APP_PREFERENCES_INVALID");
        // A missing list starts from the app's own defaults, so adding required names keeps the
        // defaults enabled.
        var stored=state[Key] as JsonArray??new JsonArray(defaults.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray());if(state[Key]is null)state[Key]=stored;
        if(stored.Any(x=>x is not JsonValue value||!value.TryGetValue<string>(out _)))throw new IOException("APP_PREFERENCES_INVALID");
        // With stored [low, medium] and required [medium, xhigh], only xhigh is appended.
        // Duplicates already stored are left alone.
        bool changed=false;foreach(string effort in required)if(!stored.Any(v=>v!.GetValue<string>()==effort)){stored.Add(effort);changed=true;}
        // Returning the input string when nothing was appended lets Ensure detect a no-op by
        // equality. This holds even if the atom or key was created only in memory.
        return changed?root.ToJsonString():json;
    }
    public static bool Ensure(string home,string appExecutable,IReadOnlyList<string> required,Action assertExited)
    {
        assertExited();
        var archive=Path.Combine(Path.GetDirectoryName(appExecutable)!,"resources","app.asar");
        string[]? defaults;
        // Any failure to find defaults gives false before the state file is touched.
        try{defaults=Defaults(archive);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException){return false;}
        if(defaults is null)return false;
        string destination=Path.Combine(home,".codex-global-state.json");ManagedPaths.RejectLinks(destination);
        // The supported path is empty or a small modest state document. Unbounded
        // parsing would let unrelated hostile content exhaust memory before the
        // harmless renderer preference is written.
        if(File.Exists(destination)&&new FileInfo(destination).Length>33_554_432)throw new IOException("APP_PREFERENCES_INVALID");
        // A missing file is treated as an empty JSON object.
        bool existed=File.Exists(destination);string before=existed?File.ReadAllText(destination):"{}";
        string updated=IncludeEfforts(before,defaults,required);
        if(updated==before)return true;

        string state=ManagedPaths.State(home),preferences=Path.Combine(state,"preferences");
        Directory.CreateDirectory(preferences);ManagedPaths.Restrict(preferences);
        // The backup name is random and the copy refuses to overwrite, so each run keeps its own
        // backup.
        if(existed)File.Copy(destination,Path.Combine(preferences,"reasoning-"+Guid.NewGuid().ToString("N")+".json"),false);
        string temporary=destination+".next-"+Guid.NewGuid().ToString("N");File.WriteAllText(temporary,updated,new UTF8Encoding(false));
        // Recheck immediately before the sole mutation. A running application may
        // persist its own preferences; replacing a later snapshot would erase
        // unrelated user settings, so conflicting state is left untouched.
        // A refused recheck removes the temporary file, so none is left beside the state file.
        try{assertExited();
        if(File.Exists(destination)!=existed||existed&&File.ReadAllText(destination)!=before)throw new IOException("APP_PREFERENCES_CHANGED");}
        catch{File.Delete(temporary);throw;}
        // No further backup is kept here, since one was already copied into the preferences
        // folder.
        if(existed)File.Replace(temporary,destination,null);
        else File.Move(temporary,destination);
        // Readback must be a fixed point of the merge: running IncludeEfforts again on the written
        // file should add nothing.
        if(IncludeEfforts(File.ReadAllText(destination),defaults,required)!=File.ReadAllText(destination))throw new IOException("APP_PREFERENCES_READBACK_FAILED");
        return true;
    }
}
