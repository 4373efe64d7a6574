/*
 * Check that scan roots become one canonical absolute local path, that network, relative,
 * escaping, control and blank inputs throw, and that a set keeps only outer roots in sorted order.
 */
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Core;

public sealed class ScanRootNormalizerTests
{
    [Theory]
    [InlineData("c:/Data//Logs/./", "C:\\Data\\Logs")]
    [InlineData("D:\\a\\b\\..\\c", "D:\\a\\c")]
    [InlineData("e:\\", "E:\\")]
    public void NormalizesAbsoluteWindowsPaths(string input, string expected) =>
        Assert.Equal(expected, ScanRootNormalizer.Normalize(input));

    [Theory]
    [InlineData("\\\\server\\share")]
    [InlineData("//server/share")]
    [InlineData("relative\\path")]
    [InlineData("C:\\..")]
    [InlineData("C:\\a\u0001b")]
    [InlineData(" ")]
    public void RejectsNetworkRelativeEscapingAndControlPaths(string input) =>
        Assert.Throws<ArgumentException>(() => ScanRootNormalizer.Normalize(input));

    [Fact]
    public void SetDropsNestedAndDuplicateRootsAndSorts()
    {
        var result = ScanRootNormalizer.NormalizeSet(["D:\\b\\c", "c:\\x", "D:\\b", "C:\\X\\y"]);

        Assert.Equal(["C:\\x", "D:\\b"], result);
        // C:\Database begins with the text C:\Data yet is not inside it, so the parent check must
        // compare whole path segments.
        Assert.False(ScanRootNormalizer.IsSameOrParent("C:\\Data", "C:\\Database"));
    }
}
