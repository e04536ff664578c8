/*
 * Decides whether a recorded tool path may be replaced by one in the current runtime directory,
 * and returns false whenever a check fails or throws one of the caught exception types. The new
 * path must be an existing tool executable in the current runtime folder or in its components
 * folder. The old path must have the same file name and lie inside a "runtime-" generation folder
 * directly under one of the owned roots.
 */
using RenteVik.Next.Domain;
namespace RenteVik.Configurator;

/// <summary>Conservative replacement guard for Codex-written managed tool metadata.</summary>
public static class ManagedToolMigration
{
    public static bool CanReplace(string previous,string next,string currentRuntime,IEnumerable<string> ownedRoots)
    {
        try
        {
            // Relative inputs are refused here because GetFullPath would otherwise resolve them
            // against the process working directory.
            if(!Path.IsPathFullyQualified(previous)||!Path.IsPathFullyQualified(next)) return false;
            var oldPath=Path.GetFullPath(previous);
            var newPath=Path.GetFullPath(next);
            var current=Path.GetFullPath(currentRuntime);
            RenteVik.Next.Adapters.Windows.ManagedPaths.RejectLinks(oldPath);
            RenteVik.Next.Adapters.Windows.ManagedPaths.RejectLinks(newPath);
            if(!File.Exists(newPath)||!IsComponent(Path.GetRelativePath(current,newPath))) return false;
            if(!Path.GetFileName(oldPath).Equals(Path.GetFileName(newPath),StringComparison.OrdinalIgnoreCase)) return false;
            foreach(var root in ownedRoots)
            {
                var parent=Path.GetFullPath(root);
                var relative=Path.GetRelativePath(parent,oldPath).Replace('\\','/');
                var separator=relative.IndexOf('/');
                if(separator<0) continue;
                var generation=relative[..separator];
                // Example: an old path of root\runtime-a1\components\RenteVik.Next.Tools.exe gives
                // the generation "runtime-a1". Its length of 10 is over the 8 of the prefix, so a
                // suffix is required. The remainder, "components/RenteVik.Next.Tools.exe", passes
                // IsComponent. Paths outside a root begin with "..", which fails the prefix test.
                if(generation.StartsWith("runtime-",StringComparison.Ordinal)&&generation.Length>8&&generation.Length<=100&&!generation.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'))&&IsComponent(relative[(separator+1)..])) return true;
            }
            return false;
        }
        catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException){return false;}
    }
    private static bool IsComponent(string relative)=>new[]{"RenteVik.Next.Tools.exe","RenteVik.Next.SearchTools.exe","components/RenteVik.Next.Tools.exe","components/RenteVik.Next.SearchTools.exe"}.Contains(relative.Replace('\\','/'),StringComparer.OrdinalIgnoreCase);
}
