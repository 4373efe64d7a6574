using System.Text.Json.Serialization;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Body-pinned pair returned by the guest legal endpoint together with the served entity tag.
/// </summary>
/// <param name="Documents">The parsed terms and privacy policy pair.</param>
/// <param name="EntityTag">The served HTTP entity tag for this body pair.</param>
public sealed record AccountLegalDocumentsFetchResult(
    AccountLegalDocumentsResponse? Documents,
    string EntityTag)
{
    /// <summary>
    /// Creates a modified guest legal-document result.
    /// </summary>
    /// <param name="documents">The parsed terms and privacy pair.</param>
    /// <param name="entityTag">The HTTP entity tag for the body pair.</param>
    /// <returns>A modified fetch result.</returns>
    public static AccountLegalDocumentsFetchResult Modified(
        AccountLegalDocumentsResponse documents,
        string entityTag) => new(documents, entityTag);

    /// <summary>
    /// Creates a not-modified guest legal-document result.
    /// </summary>
    /// <param name="entityTag">The bounded validator sent by the client.</param>
    /// <returns>A not-modified fetch result.</returns>
    public static AccountLegalDocumentsFetchResult NotModified(
        string entityTag) => new(Documents: null, EntityTag: entityTag);

    /// <summary>
    /// Gets whether the service returned an empty not-modified response.
    /// </summary>
    [JsonIgnore]
    public bool IsNotModified => Documents is null;
}
