namespace InstanceControl.Windows.Core;

/// <summary>
/// Body-pinned public legal documents with their verified state category.
/// </summary>
/// <param name="Documents">The terms and privacy body pair.</param>
/// <param name="Provenance">The verified state category for the pair.</param>
/// <param name="EntityTag">The served HTTP entity tag for the pair.</param>
public sealed record AccountLegalDocumentSnapshot(
    AccountLegalDocumentsResponse Documents,
    AccountLegalDocumentProvenance Provenance,
    string EntityTag);
