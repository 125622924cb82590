/*
 * Table tests for the remote path helpers. Resolve joins a relative path onto a remote root with
 * normalised separators, and ToRelative strips a full remote path back to a project-relative one
 * using the effective root or the configured one.
 */
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class RemotePathTests
{
    /// <summary>
    /// Backslashes become slashes; "/Var/www/x" is already under "var/www" when case is ignored, so
    /// it is not rooted twice; "wwwdata" only shares a prefix with "www", so it gets one; doubled
    /// and trailing slashes collapse, and an empty root gives "/".
    /// </summary>
    [Theory]
    [InlineData("a\\b.txt", "/var/www", "/var/www/a/b.txt")]
    [InlineData("/Var/www/x", "var/www", "/Var/www/x")]
    [InlineData("wwwdata/x", "www", "/www/wwwdata/x")]
    [InlineData("", "", "/")]
    [InlineData("", "/var//www/", "/var/www")]
    public void Resolve_roots_a_path_once(string path, string root, string expected)
    {
        Assert.Equal(expected, RemotePath.Resolve(path, root));
    }

    /// <summary>
    /// When the effective root is not a prefix, the configured root is found as a segment ("www" or
    /// "app") and cut away; with no match, only the leading slash is dropped, as with
    /// "/other/x.txt".
    /// </summary>
    [Theory]
    [InlineData("/home/u/www/a/b.txt", "/home/u/www", "www", "a/b.txt")]
    [InlineData("www/a.txt", "/home/u/www", "www", "a.txt")]
    [InlineData("/base/project/app/bin", "", "app", "bin")]
    [InlineData("/home/u/www", "/home/u/www", "", "")]
    [InlineData("/other/x.txt", "/home/u/www", "", "other/x.txt")]
    [InlineData("/srv/u/www/app/x.txt", "/home/u/www/app", "", "x.txt")]
    public void ToRelative_strips_effective_or_configured_root(string full, string effective, string configured, string expected)
    {
        Assert.Equal(expected, RemotePath.ToRelative(full, effective, configured));
    }
}
