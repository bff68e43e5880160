/*
 * Checks that Safety keeps game files inside their folder. SafePath must return a relative path
 * joined under the root, and must throw IOException for parent steps, for an absolute path
 * elsewhere, or for a symbolic link leading out. Validate must reject a catalog whose game lists
 * an escaping, reserved or repeated path.
 */
using Abyss.Core;
using Xunit;

namespace Abyss.Tests;

public class SafetyTests
{
    [Fact]
    public void SafePathRefusesPathsThatLeaveTheFolderOrRunThroughALink()
    {
        string root = TestFeed.NewFolder(), outside = TestFeed.NewFolder();
        Assert.Equal(Path.Combine(root, "data", "a.grf"), Safety.SafePath(root, "data/a.grf"));
        Assert.Throws<IOException>(() => Safety.SafePath(root, "../escape.txt"));
        Assert.Throws<IOException>(() => Safety.SafePath(root, "data/../../escape.txt"));
        Assert.Throws<IOException>(() => Safety.SafePath(root, Path.Combine(outside, "a.txt")));
        Directory.CreateSymbolicLink(Path.Combine(root, "linked"), outside);
        Assert.Throws<IOException>(() => Safety.SafePath(root, "linked/a.txt"));
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData(".abyss/installed.json")]
    [InlineData("C:/Windows/a.dll")]
    [InlineData("DATA.grf")]
    public void ValidateRefusesFilePathsOutsideTheGameOrTwiceOver(string path)
    {
        Game game = new("ragnarok", "ragnarok", "Abyssrok", "1", [new GameFile("data.grf", 1, new string('a', 64), false), new GameFile(path, 1, new string('b', 64), false)], null, 0, "");
        Assert.Throws<InvalidDataException>(() => Safety.Validate(new Catalog(1, 1, "", [game])));
    }
}
