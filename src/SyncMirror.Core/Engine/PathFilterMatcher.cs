/*
 * Turns relative paths into a canonical form with forward slashes and no leading, trailing or
 * repeated separators, then tests them against filter lists, a hot list and fixed leaf names.
 * MatchesAnyFilter normalizes the path once and passes each non-blank filter to MatchesFilter.
 * MatchesFilter normalizes the pattern and chooses between regex matching for wildcards and
 * literal prefix matching. Wildcard regexes come from CompilePattern through a process-wide cache
 * that is guarded by a lock and cleared completely once it reaches 512 entries. Every comparison
 * ignores case.
 */
using System.Text;
using System.Text.RegularExpressions;
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Engine;

/// <summary>
/// Wildcard matching for relative paths using forward slashes.
/// <c>*</c> matches any run of characters and <c>?</c> matches a single character; both may cross separators.
/// Compiled patterns are cached.
/// </summary>
public static class PathFilterMatcher
{
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, Regex> PatternCache = new(StringComparer.Ordinal);

    public static string Normalize(string path)
    {
        // Null, empty or whitespace-only input becomes empty, and MatchesFilter treats an empty
        // pattern as one that never matches.
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Trimming happens before slashes are converted and stripped, e.g. " \a\\b\ " becomes
        // "/a//b/", then "a//b" after stripping, and finally "a/b" after the collapse below.
        var normalized = path.Trim().Replace('\\', '/');
        while (normalized.StartsWith('/'))
        {
            normalized = normalized[1..];
        }

        while (normalized.EndsWith('/'))
        {
            normalized = normalized[..^1];
        }

        var builder = new StringBuilder(normalized.Length);
        var previousWasSeparator = false;
        // Collapses runs of separators into one, so "a///b" yields "a/b".
        foreach (var c in normalized)
        {
            if (c == '/')
            {
                if (!previousWasSeparator)
                {
                    builder.Append(c);
                }

                previousWasSeparator = true;
                continue;
            }

            builder.Append(c);
            previousWasSeparator = false;
        }

        return builder.ToString();
    }

    public static string LeafName(string normalizedPath)
    {
        var lastSlash = normalizedPath.LastIndexOf('/');
        // With no slash the whole path is the leaf, e.g. "readme.txt"; "a/b/c.txt" yields "c.txt".
        return lastSlash < 0 ? normalizedPath : normalizedPath[(lastSlash + 1)..];
    }

    public static string ParentDirectory(string normalizedPath)
    {
        var lastSlash = normalizedPath.LastIndexOf('/');
        // A top-level path has no parent and yields empty, e.g. "file" gives "" while "a/b/c"
        // gives "a/b".
        return lastSlash > 0 ? normalizedPath[..lastSlash] : string.Empty;
    }

    public static bool MatchesFilter(string normalizedPath, string pattern)
    {
        var normalizedPattern = Normalize(pattern);
        if (normalizedPattern.Length == 0)
        {
            return false;
        }

        if (normalizedPattern.Contains('*') || normalizedPattern.Contains('?'))
        {
            var regex = GetOrCreateRegex(normalizedPattern);
            // A pattern that failed to compile matches nothing; a regex timeout is not caught here
            // and surfaces to the caller.
            return regex is not null && regex.IsMatch(normalizedPath);
        }

        // A literal pattern matches the path itself or anything beneath it: "logs" matches "logs"
        // and "logs/x.txt" but not "logs2/x.txt".
        return string.Equals(normalizedPath, normalizedPattern, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedPattern + "/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesAnyFilter(string relativePath, IEnumerable<string>? filters)
    {
        if (filters is null)
        {
            return false;
        }

        var normalized = Normalize(relativePath);
        foreach (var filter in filters)
        {
            // Blank filters are skipped rather than rejected, so a list of only blanks matches
            // nothing.
            if (string.IsNullOrWhiteSpace(filter))
            {
                continue;
            }

            if (MatchesFilter(normalized, filter))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsLocallyCloaked(string relativePath, IReadOnlyList<string> localCloak)
    {
        if (MatchesAnyFilter(relativePath, localCloak))
        {
            return true;
        }

        // Besides the configured list, these two leaf names count as cloaked at any depth, even
        // when the list is empty.
        var name = LeafName(Normalize(relativePath));
        return string.Equals(name, ".DS_Store", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, ".gitignore", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsHotListed(string relativePath, IReadOnlyList<HotListItem> hotList)
    {
        if (hotList is null)
        {
            return false;
        }

        var normalized = Normalize(relativePath);
        foreach (var item in hotList)
        {
            // Each hot-list entry is normalized on every call, so entries stored with backslashes
            // or extra slashes still match.
            if (string.Equals(Normalize(item.RelativePath), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsServerProtected(string relativePath, IReadOnlyList<string> serverCloak)
    {
        if (MatchesAnyFilter(relativePath, serverCloak))
        {
            return true;
        }

        // These two leaf names are protected at any depth regardless of the server list.
        var name = LeafName(Normalize(relativePath));
        return string.Equals(name, ".htaccess", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, ".user.ini", StringComparison.OrdinalIgnoreCase);
    }

    private static Regex? GetOrCreateRegex(string normalizedPattern)
    {
        lock (CacheLock)
        {
            if (PatternCache.TryGetValue(normalizedPattern, out var cached))
            {
                return cached;
            }

            var compiled = CompilePattern(normalizedPattern);
            // Clears everything before inserting, so the cache never holds more than 512 patterns.
            if (PatternCache.Count >= 512)
            {
                PatternCache.Clear();
            }

            // Null results are cached too, so a pattern that failed to compile is not retried.
            PatternCache[normalizedPattern] = compiled;
            return compiled;
        }
    }

    /// <summary>
    /// Translates a wildcard pattern into a regular expression: <c>*</c> matches any run of characters,
    /// <c>?</c> matches any single character. The match is anchored to the whole path.
    /// </summary>
    private static Regex? CompilePattern(string normalizedPattern)
    {
        var builder = new StringBuilder();
        for (var i = 0; i < normalizedPattern.Length; i++)
        {
            var c = normalizedPattern[i];
            if (c == '*')
            {
                builder.Append(".*");
                continue;
            }

            if (c == '?')
            {
                builder.Append('.');
                continue;
            }

            // Every other character is escaped so it matches literally, e.g. the dot in "*.log".
            builder.Append(Regex.Escape(c.ToString()));
        }

        if (builder.Length == 0)
        {
            return null;
        }

        // Anchoring forces a whole-path match: "*.log" becomes "^.*\.log$", so "a.log.bak" does
        // not match.
        var expression = "^" + builder + "$";
        try
        {
            // The 250 ms timeout bounds each match, and IgnoreCase with CultureInvariant keeps
            // wildcard matches case-insensitive like the literal branch.
            return new Regex(
                expression,
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(250));
        }
        catch (RegexParseException)
        {
            return null;
        }
    }
}
