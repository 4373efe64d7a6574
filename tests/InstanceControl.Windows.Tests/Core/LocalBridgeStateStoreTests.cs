/*
 * Test the store that keeps the bridge's scan roots, last snapshot and fingerprint in one
 * protected file inside a per-test temp folder. Each Store call builds a fresh store over the same
 * path with the XOR cryptor, so every save and later load goes through disk. A file that cannot be
 * read back or breaks the limits is deleted and loads as the shared Empty value.
 */
using System.Text;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Core;

public sealed class LocalBridgeStateStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("icw-store-").FullName;
    private string StatePath => Path.Combine(_folder, "state.v1.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private LocalBridgeStateStore Store() => new(StatePath, new XorCryptor(), new AtomicFileStore());

    [Fact]
    public void SavedStateLoadsBackWithNormalizedRootsAndProtectedOnDisk()
    {
        var fingerprint = new string('b', 64);
        // The two roots differ in case and slashes, and the second lies inside the first, so after
        // normalizing only C:\Guidewire is kept.
        Store().Save(new LocalBridgeState(["c:/Guidewire/", "C:\\Guidewire\\Claims"], TestData.Snapshot(TestData.Instance("claims")), fingerprint));

        var loaded = Store().Load();

        Assert.Equal(["C:\\Guidewire"], loaded.ScanRoots);
        Assert.Equal("claims", Assert.Single(loaded.LastSnapshot!.Instances).InstanceId);
        Assert.Equal(fingerprint, loaded.ServerVisibleFingerprint);
        // The XOR cryptor changes every byte, so the instance id must not appear in the raw file.
        Assert.DoesNotContain("claims", Encoding.UTF8.GetString(File.ReadAllBytes(StatePath)));
    }

    [Fact]
    public void MissingFileReadsAsEmpty() => Assert.Same(LocalBridgeState.Empty, Store().Load());

    /// <summary>
    /// In order, the rows are: not JSON, an unknown version, roots out of order, a root nested in
    /// another, and a malformed fingerprint.
    /// </summary>
    public static TheoryData<string> CorruptPayloads => new()
    {
        "not json",
        """{"version":2,"scan_roots":[]}""",
        """{"version":1,"scan_roots":["C:\\b","C:\\a"]}""",
        """{"version":1,"scan_roots":["C:\\a","C:\\a\\b"]}""",
        """{"version":1,"scan_roots":[],"server_visible_fingerprint":"ABC"}""",
    };

    [Theory]
    [MemberData(nameof(CorruptPayloads))]
    public void UnreadableOrOutOfBoundsFileIsDeletedAndReadsAsEmpty(string payload)
    {
        File.WriteAllBytes(StatePath, new XorCryptor().Protect(Encoding.UTF8.GetBytes(payload), Entropy()));

        Assert.Same(LocalBridgeState.Empty, Store().Load());
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public void FileProtectedForAnotherPurposeOrOversizedIsDeleted()
    {
        // A blob protected with different entropy fails to unprotect and is deleted the same way
        // as a corrupt one.
        File.WriteAllBytes(StatePath, new XorCryptor().Protect("{}"u8.ToArray(), [0]));
        Assert.Same(LocalBridgeState.Empty, Store().Load());
        Assert.False(File.Exists(StatePath));

        File.WriteAllBytes(StatePath, new byte[LocalBridgeStateStore.MaximumProtectedBytes + 1]);
        Assert.Same(LocalBridgeState.Empty, Store().Load());
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public void SaveRefusesTooManyRootsOrInstances()
    {
        // Both 33 roots and 257 instances are refused, and neither failed save leaves a file
        // behind.
        var roots = Enumerable.Range(0, 33).Select(index => $"C:\\Root{index}").ToArray();
        Assert.Throws<ArgumentException>(() => Store().Save(new LocalBridgeState(roots, null, null)));

        var instances = Enumerable.Range(0, 257).Select(index => TestData.Instance($"i{index}")).ToArray();
        Assert.Throws<ArgumentException>(() => Store().Save(new LocalBridgeState([], TestData.Snapshot(instances), null)));
        Assert.False(File.Exists(StatePath));
    }

    /// <summary>
    /// Matching the store's own entropy lets blobs written here pass the cryptor's check, so only
    /// their contents decide the outcome.
    /// </summary>
    private static byte[] Entropy() =>
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("InstanceControl.Windows.Bridge/state.v1"));
}
