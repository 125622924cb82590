/*
 * Fixes how filter patterns match relative paths. Wildcards apply to the whole path across
 * separators, and a plain pattern covers a folder and everything under it regardless of case.
 * Blank patterns match nothing, and some fixed names are cloaked or protected whatever the list
 * holds.
 */
using SyncMirror.Core.Engine;

namespace SyncMirror.Core.Tests;

public sealed class PathFilterMatcherTests
{
    /// <summary>
    /// "*" crosses "/", so logs/deep/x.log matches "*.log"; the match is anchored at the end, so
    /// x.logs fails.
    /// </summary>
    [Theory]
    [InlineData("logs/deep/x.log", "*.log", true)]
    [InlineData("a/b/c.txt", "a/?/c.txt", true)]
    [InlineData("x.logs", "*.log", false)]
    public void Wildcards_match_the_whole_path_across_separators(string path, string pattern, bool expected)
    {
        Assert.Equal(expected, PathFilterMatcher.MatchesAnyFilter(path, [pattern]));
    }

    /// <summary>
    /// The slashes around "/img/" do not stop "img" from matching; "IMG/a.png" matches, so case is
    /// ignored; "imgs/a.png" fails because a shared prefix is not a whole segment.
    /// </summary>
    [Theory]
    [InlineData("img", true)]
    [InlineData("img/a.png", true)]
    [InlineData("IMG/a.png", true)]
    [InlineData("imgs/a.png", false)]
    public void Plain_pattern_matches_itself_and_below_but_not_a_sibling_prefix(string path, bool expected)
    {
        Assert.Equal(expected, PathFilterMatcher.MatchesAnyFilter(path, ["/img/"]));
    }

    [Fact]
    public void Blank_patterns_match_nothing()
    {
        Assert.False(PathFilterMatcher.MatchesAnyFilter("a.txt", ["", "  ", "/"]));
    }

    /// <summary>
    /// With empty lists, .DS_Store and .gitignore are still locally cloaked, and .htaccess and
    /// .user.ini are still server protected; .htaccess is protected but not cloaked.
    /// </summary>
    [Fact]
    public void Fixed_names_are_always_cloaked_or_protected()
    {
        Assert.True(PathFilterMatcher.IsLocallyCloaked("sub/.DS_Store", []));
        Assert.True(PathFilterMatcher.IsLocallyCloaked(".gitignore", []));
        Assert.False(PathFilterMatcher.IsLocallyCloaked("sub/.htaccess", []));
        Assert.True(PathFilterMatcher.IsServerProtected("sub/.htaccess", []));
        Assert.True(PathFilterMatcher.IsServerProtected(".user.ini", []));
        Assert.True(PathFilterMatcher.IsServerProtected("wp-config.php", ["wp-config.php"]));
        Assert.False(PathFilterMatcher.IsServerProtected("index.php", ["wp-config.php"]));
    }
}
