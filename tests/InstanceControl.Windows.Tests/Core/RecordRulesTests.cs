/*
 * Test the validation built into the account records: legal documents and their pair, the
 * acknowledgement sent for outstanding legal items, chunked clone-transfer metadata, the transfer
 * identity and the pairing-code format. Each record is built with TestData or a local builder. It
 * is then checked by whether its constructor throws, or by the result of its own IsValid,
 * IsValidFor, Matches or Create.
 */
using System.Text.Json;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Core;

public sealed class RecordRulesTests
{
    [Fact]
    public void LegalDocumentMustMatchItsHashAndRules()
    {
        var documents = TestData.Documents();
        // Building the documents twice gives the same Identity, so the identity depends only on
        // content.
        Assert.Equal(documents.Identity, TestData.Documents().Identity);
        // A hash that does not match the body is refused.
        Assert.Throws<ArgumentException>(() => new AccountLegalDocumentMetadata("Terms of Use", "t1", "https://solnetia.com/instance-control/terms/", new string('0', 64), "Body.\n"));
        // Further rules: the body must end with a newline, an http link is refused while a mailto
        // link is kept unchanged, a version may not start with a dot, and a URL on another host is
        // refused.
        Assert.Throws<ArgumentException>(() => TestData.Document("Terms of Use", "terms", "t1", "No newline"));
        Assert.Throws<ArgumentException>(() => TestData.Document("Terms of Use", "terms", "t1", "See [x](http://example.com).\n"));
        Assert.Equal("See [us](mailto:legal@example.com).\n", TestData.Document("Terms of Use", "terms", "t1", "See [us](mailto:legal@example.com).\n").BodyMarkdown);
        Assert.Throws<ArgumentException>(() => TestData.Document("Terms of Use", "terms", ".t1"));
        Assert.Throws<ArgumentException>(() => new AccountLegalDocumentMetadata("Terms of Use", "t1", "https://example.com/instance-control/terms/", AccountLegalDocumentMetadata.Sha256("B\n"), "B\n"));
    }

    [Fact]
    public void DocumentPairMustKeepItsKinds()
    {
        // Documents passed in swapped slots, privacy first, are refused. A JSON round trip keeps
        // the identity, and an acknowledgement matches only documents with the same versions.
        Assert.Throws<ArgumentException>(() => new AccountLegalDocumentsResponse(
            TestData.Document("Privacy Policy", "privacy", "p1"), TestData.Document("Terms of Use", "terms", "t1")));
        var json = JsonSerializer.Serialize(TestData.Documents());
        Assert.Equal(TestData.Documents().Identity, JsonSerializer.Deserialize<AccountLegalDocumentsResponse>(json)!.Identity);
        Assert.True(new AccountLegalAcknowledgement(TestData.Documents()).Matches(TestData.Documents()));
        Assert.False(new AccountLegalAcknowledgement(TestData.Documents()).Matches(TestData.Documents(termsVersion: "t2")));
    }

    /// <summary>
    /// Builds a legal status with privacy version p1 and a chosen terms version, marking each half
    /// as done or outstanding.
    /// </summary>
    private static AccountLegalReviewStatus Review(bool termsAccepted, bool privacyAcknowledged, string terms = "t1") =>
        new(true, new AccountTermsLegalReviewStatus(terms, termsAccepted), new AccountPrivacyLegalReviewStatus("p1", privacyAcknowledged));

    [Fact]
    public void ReviewAcknowledgementCarriesOnlyTheOutstandingHalf()
    {
        var termsOnly = AccountLegalReviewAcknowledgement.Create(TestData.Documents(), Review(false, true))!;
        // With only terms outstanding, the JSON holds just the terms fields, with the body hash
        // put in place of %. The privacy-only case fills only privacy fields, and nothing is
        // created when both halves are done. A terms version t2 that differs from the documents'
        // t1 also yields null.
        Assert.Equal("""{"terms_version":"t1","terms_body_sha256":"%","terms_accepted":true}""".Replace("%", TestData.Documents().TermsOfUse.BodySha256), JsonSerializer.Serialize(termsOnly));
        var privacyOnly = AccountLegalReviewAcknowledgement.Create(TestData.Documents(), Review(true, false))!;
        Assert.Null(privacyOnly.TermsVersion);
        Assert.Equal("p1", privacyOnly.PrivacyVersion);
        Assert.Null(AccountLegalReviewAcknowledgement.Create(TestData.Documents(), Review(true, true)));
        Assert.Null(AccountLegalReviewAcknowledgement.Create(TestData.Documents(), Review(false, false, terms: "t2")));
    }

    /// <summary>
    /// Builds a server transfer record with the sizes and status under test and fixed ids, with the
    /// request id in upper case.
    /// </summary>
    private static AccountDeviceCloneChunkedTransferMetadata Metadata(ulong size, ulong chunk, ulong count, ulong receivedChunks, ulong receivedBytes, string status) => new()
    {
        CloneRequestId = "REQ", UploadId = "up", SourceDeviceId = "dev", TargetDeviceId = "target",
        PayloadVersion = "clone-v2", CiphertextSha256 = "hash", Manifest = JsonDocument.Parse("{}").RootElement.Clone(),
        ManifestSignature = "sig", SourceTransferFingerprint = "s", TargetTransferFingerprint = "t",
        SizeBytes = size, ChunkSizeBytes = chunk, ChunkCount = count, ReceivedChunkCount = receivedChunks, ReceivedSizeBytes = receivedBytes, Status = status,
    };

    [Fact]
    public void ChunkedTransferMetadataMustAddUp()
    {
        const ulong mib = 1_048_576;
        var init = new AccountDeviceCloneChunkedTransferInitRequest
        {
            DeviceId = "DEV", UploadId = "UP", PayloadVersion = "clone-v2", CiphertextSha256 = "hash",
            Manifest = JsonDocument.Parse("{}").RootElement.Clone(), ManifestSignature = "sig",
            SourceTransferFingerprint = "s", TargetTransferFingerprint = "t", SizeBytes = 10 * mib, ChunkSizeBytes = 4 * mib,
        };

        // Worked example: 10 MiB in 4 MiB chunks needs 3 chunks (4 + 4 + 2). Two received chunks
        // must total 8 MiB, and ready requires all 3 chunks and all 10 MiB. A chunk count of 2, 3
        // MiB for one chunk, or request id other all fail, while req passing against REQ shows the
        // request id is compared without case.
        Assert.True(Metadata(10 * mib, 4 * mib, 3, 2, 8 * mib, "uploading").IsValidFor("req", init));
        Assert.True(Metadata(10 * mib, 4 * mib, 3, 3, 10 * mib, "ready").IsValidFor("req", init));
        Assert.False(Metadata(10 * mib, 4 * mib, 3, 2, 8 * mib, "ready").IsValidFor("req", init));
        Assert.False(Metadata(10 * mib, 4 * mib, 2, 0, 0, "uploading").IsValidFor("req", init));
        Assert.False(Metadata(10 * mib, 4 * mib, 3, 1, 3 * mib, "uploading").IsValidFor("req", init));
        Assert.False(Metadata(10 * mib, 4 * mib, 3, 0, 0, "uploading").IsValidFor("other", init));
    }

    [Fact]
    public void TransferIdentityNeedsCanonicalIdMatchingFingerprintsAndOnRequestAPairingCode()
    {
        // A valid identity needs a lowercase device id and fingerprints that equal the hash of
        // their keys. A pairing code is needed only when requested, and clone is available only
        // while the identity has one.
        Assert.True(TestData.Identity().IsValid(requirePairingCode: true));
        Assert.True(TestData.Identity(pairingCode: null).IsValid());
        Assert.False(TestData.Identity(pairingCode: null).IsValid(requirePairingCode: true));
        Assert.False((TestData.Identity() with { DeviceId = TestData.Identity().DeviceId.ToUpperInvariant() }).IsValid());
        Assert.False((TestData.Identity() with { SigningFingerprint = new string('f', 64) }).IsValid());
        Assert.True(new WindowsCloneState { LocalIdentity = TestData.Identity() }.IsAvailable);
        Assert.False(new WindowsCloneState { LocalIdentity = TestData.Identity().WithoutPairingCode() }.IsAvailable);
    }

    /// <summary>
    /// A code is four hyphen-separated groups of four uppercase letters; lowercase, the letter I,
    /// or missing hyphens all fail.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH-JKMN-PQRS", true)]
    [InlineData("abcd-efgh-jkmn-pqrs", false)]
    [InlineData("ABCD-EFGH-JKMN-PQRI", false)]
    [InlineData("ABCDEFGHJKMNPQRS", false)]
    public void PairingCodeAlphabetAndShape(string code, bool valid) =>
        Assert.Equal(valid, WindowsTransferPublicIdentity.IsPairingCode(code));
}
