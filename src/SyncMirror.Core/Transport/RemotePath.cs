namespace SyncMirror.Core.Transport;

/// <summary>
/// Remote-path helpers. Paths are always handled with POSIX (forward-slash) separators.
/// </summary>
public static class RemotePath
{
    /// <summary>
    /// Convert <paramref name="path"/> to a canonical POSIX path: backslashes
    /// become forward slashes, repeated slashes collapse.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var result = path.Replace('\\', '/');
        // A single Replace pass halves a run of slashes, so the loop repeats until no "//" is
        // left, e.g. "a////b" becomes "a//b" and then "a/b".
        while (result.Contains("//", StringComparison.Ordinal))
        {
            result = result.Replace("//", "/", StringComparison.Ordinal);
        }

        return result;
    }

    /// <summary>
    /// Joins one or more path segments into a normalized POSIX path without
    /// duplicate separators or trailing slashes.
    /// </summary>
    public static string Combine(params string[] segments)
    {
        // Blank segments, and segments made only of slashes, drop out, so Combine("", "/a/", "b")
        // gives "a/b" with no leading slash.
        IEnumerable<string> parts =
            segments
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => Normalize(s).Trim('/'))
            .Where(s => s.Length > 0);
        return string.Join('/', parts);
    }

    /// <summary>
    /// Resolves a path (which may be relative or already absolute) against a
    /// remote root, returning a normalized absolute POSIX path beginning with '/'.
    /// </summary>
    public static string Resolve(string relativeOrFullPath, string remoteRoot)
    {
        var rel = Normalize(relativeOrFullPath).Trim('/');
        var root = Normalize(remoteRoot).Trim('/');

        if (string.IsNullOrEmpty(rel))
        {
            return string.IsNullOrEmpty(root) ? "/" : "/" + root;
        }

        if (string.IsNullOrEmpty(root))
        {
            return "/" + rel;
        }

        // Root matching ignores case, so a path already under the root is not prefixed a second
        // time: Resolve("/Var/www/x", "var/www") gives "/Var/www/x".
        if (string.Equals(rel, root, StringComparison.OrdinalIgnoreCase))
        {
            return "/" + root;
        }

        // The trailing "/" keeps a sibling such as "wwwdata" from counting as under root "www".
        if (rel.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
        {
            return "/" + rel;
        }

        return "/" + root + "/" + rel;
    }

    /// <summary>
    /// Convert a remote path into a project-relative POSIX path, stripping the
    /// effective or configured remote root if present.
    /// <para>
    /// The function strips known root prefixes wherever they appear in the path,
    /// not only at position 0, as long as the root matches whole path segments -
    /// for example "/base/project/app/bin" with root "app" becomes "bin".
    /// </para>
    /// </summary>
    public static string ToRelative(string remoteFullPath, string effectiveRemoteRoot, string configuredRemoteRoot)
    {
        var full = Normalize(remoteFullPath).Trim('/');
        if (full.Length == 0)
        {
            return string.Empty;
        }

        var effectiveRoot = Normalize(effectiveRemoteRoot).Trim('/');
        var configuredRoot = Normalize(configuredRemoteRoot).Trim('/');

        // Candidate strip prefixes: effective root first (preferred), configured root
        // second only when it is non-empty and distinct so we never double-iterate.
        var candidates = new List<string>(6);
        if (!string.IsNullOrEmpty(effectiveRoot))
        {
            candidates.Add(effectiveRoot);
        }

        // Duplicates are compared ignoring case, so roots differing only in case are tried once.
        if (!string.IsNullOrEmpty(configuredRoot) && !candidates.Contains(configuredRoot, StringComparer.OrdinalIgnoreCase))
        {
            candidates.Add(configuredRoot);
        }

        // Also add the multi-segment trailing parts of each root as candidates,
        // e.g. "var/www/app" contributes "www/app".
        foreach (var root in candidates.ToArray())
        {
            var segs = root.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < segs.Length; i++)
            {
                var suffix = string.Join('/', segs.Skip(i));
                // Single-segment suffixes are left out, so a bare "app" taken from "var/www/app"
                // is never tried on its own; a one-segment root that was configured directly is
                // still a candidate.
                if (suffix.Contains('/') &&
                    !candidates.Contains(suffix, StringComparer.OrdinalIgnoreCase))
                {
                    candidates.Add(suffix);
                }
            }
        }

        if (candidates.Count == 0)
        {
            return full;
        }

        // The stripping loop below is intentionally iterative so nested configurations
        // and server echoes both collapse until no known root prefix remains.
        bool stripped;
        // Each pass strips at most one root and then starts again from the first candidate, so the
        // effective root keeps priority; the loop ends because every strip shortens the path.
        do
        {
            stripped = false;
            foreach (var root in candidates)
            {
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }

                if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                // Known root at the start of the path - the common case.
                if (full.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // TrimStart drops any slash left behind by the strip, so the result never
                    // starts with "/".
                    full = full.Substring(root.Length + 1).TrimStart('/');
                    if (full.Length == 0)
                    {
                        return string.Empty;
                    }

                    stripped = true;
                    break;
                }

                // Known root appearing somewhere in the middle. Strip everything up to
                // and including the root and the following slash.
                // Guard: the match must start at a segment boundary (preceded by start or
                // '/') and end at one (followed by '/' or end).
                var idx = full.IndexOf(root, StringComparison.OrdinalIgnoreCase);
                while (idx >= 0)
                {
                    var rootIsSegmentStart = idx == 0 || full[idx - 1] == '/';
                    var endOfRoot = idx + root.Length;
                    var rootIsSegmentEnd = endOfRoot == full.Length || (endOfRoot < full.Length && full[endOfRoot] == '/');
                    if (rootIsSegmentStart && rootIsSegmentEnd)
                    {
                        // A root matched as the last segment means the path names the root itself,
                        // so it maps to the project top.
                        if (endOfRoot >= full.Length)
                        {
                            return string.Empty;
                        }

                        full = full.Substring(endOfRoot + 1).TrimStart('/');
                        if (full.Length == 0)
                        {
                            return string.Empty;
                        }

                        stripped = true;
                        break;
                    }

                    // Searching again from idx + 1 finds later or overlapping occurrences after a
                    // match that was not on segment boundaries.
                    idx = full.IndexOf(root, idx + 1, StringComparison.OrdinalIgnoreCase);
                }

                if (stripped)
                {
                    break;
                }
            }
        } while (stripped);

        return full;
    }
}
