/*
 * Drives the legal-review screen from bridge state. ApplyState copies the documents, review,
 * display state, busy flags and messages from each BridgeAppState, clears the acknowledgement when
 * the documents' identity or revision changes, and then notifies every property. Scope decides
 * which of the Terms of Use and Privacy Policy still need action, and the heading, description and
 * labels follow from it. Continuing requires the loaded document versions to match the versions
 * the review asks for. The action methods return nothing to this view model; its fields change
 * only in ApplyState.
 */
using System.Threading;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

public sealed class LegalReviewViewModel : ObservableObject
{
    private readonly IBridgeController _controller;
    private AccountLegalDocumentsResponse? _documents;
    private AccountLegalReviewStatus? _review;
    private AccountLegalDocumentDisplayState? _displayState;
    private bool _isBusy;
    private bool _isLoadingDocuments;
    private bool _isAcknowledged;
    private string? _message;
    private string? _documentsMessage;
    /// <summary>
    /// Compared together with the documents' identity to detect a new set of documents.
    /// </summary>
    private int _documentsRevision;

    public LegalReviewViewModel(IBridgeController controller)
    {
        _controller = controller;
    }

    public AccountLegalDocumentsResponse? Documents => _documents;
    /// <summary>
    /// A null review, and the case where both documents are already accepted, fall back to asking
    /// for both; for example, accepted terms with unacknowledged privacy give PrivacyOnly.
    /// </summary>
    public AccountLegalReviewScope Scope => _review is null
        ? AccountLegalReviewScope.TermsAndPrivacy
        : (_review.TermsOfUse.Accepted, _review.PrivacyPolicy.Acknowledged) switch
        {
            (false, false) => AccountLegalReviewScope.TermsAndPrivacy,
            (false, true) => AccountLegalReviewScope.TermsOnly,
            (true, false) => AccountLegalReviewScope.PrivacyOnly,
            _ => AccountLegalReviewScope.TermsAndPrivacy,
        };
    public bool IsLegalReviewRequired => _review?.Required == true;
    public bool ShowsTerms => Scope != AccountLegalReviewScope.PrivacyOnly;
    public bool ShowsPrivacy => Scope != AccountLegalReviewScope.TermsOnly;
    public string Heading => IsLegalReviewRequired
        ? "Review the current documents"
        : "Account access unavailable";
    /// <summary>
    /// The single-document scopes are matched first, so their text does not depend on
    /// IsLegalReviewRequired.
    /// </summary>
    public string Description => Scope switch
    {
        AccountLegalReviewScope.TermsOnly =>
            "Review the current Terms of Use, then agree below.",
        AccountLegalReviewScope.PrivacyOnly =>
            "Review the current Privacy Policy, then acknowledge below.",
        _ when IsLegalReviewRequired =>
            "Review the current Terms of Use and Privacy Policy, then confirm both actions below.",
        _ => "Instance Control is waiting for a usable server-owned access state.",
    };
    public string AcknowledgementLabel => Scope switch
    {
        AccountLegalReviewScope.TermsOnly => "I agree to the Terms of Use.",
        AccountLegalReviewScope.PrivacyOnly => "I acknowledge the Privacy Policy.",
        _ => "I agree to the Terms of Use and acknowledge the Privacy Policy.",
    };
    public string ActionLabel => Scope switch
    {
        AccountLegalReviewScope.TermsOnly => "Agree and Continue",
        AccountLegalReviewScope.PrivacyOnly => "Acknowledge and Continue",
        _ => "Agree, Acknowledge, and Continue",
    };
    public bool IsAcknowledged
    {
        get => _isAcknowledged;
        set
        {
            // SetProperty reports whether the value changed, and only then is CanContinue
            // re-evaluated.
            if (SetProperty(ref _isAcknowledged, value))
            {
                OnPropertyChanged(nameof(CanContinue));
            }
        }
    }
    public bool CanReviewDocuments => _documents is not null;
    /// <summary>
    /// Acknowledgement is disabled when the documents or review are null, when either loaded
    /// version differs from the review's current version, or when the display state is anything
    /// other than Available or Stale.
    /// </summary>
    public bool CanAcknowledgeDocuments => IsLegalReviewRequired
        && _documents is not null
        && _review is not null
        && _documents.TermsOfUse.Version == _review.TermsOfUse.CurrentVersion
        && _documents.PrivacyPolicy.Version == _review.PrivacyPolicy.CurrentVersion
        && _displayState is AccountLegalDocumentDisplayState.Available
            or AccountLegalDocumentDisplayState.Stale;
    public bool CanContinue => CanAcknowledgeDocuments
        && IsAcknowledged
        && !IsBusy;
    public bool IsBusy => _isBusy;
    public bool IsLoadingDocuments => _isLoadingDocuments;
    public string? Message => _message;
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public string? DocumentsMessage => _documentsMessage;
    public bool HasDocumentsMessage => !string.IsNullOrWhiteSpace(DocumentsMessage);
    /// <summary>
    /// A null display state hides the status line, as does Available.
    /// </summary>
    public bool ShowsDocumentStatus => Documents is not null
        && _displayState is not null
        && _displayState != AccountLegalDocumentDisplayState.Available;
    public string DocumentStatus => _displayState switch
    {
        AccountLegalDocumentDisplayState.OnlineVerificationRequired => "Online verification required",
        AccountLegalDocumentDisplayState.Stale => "Updated - review required",
        _ => string.Empty,
    };
    /// <summary>
    /// Retry is offered when no documents are loaded or online verification is required, but never
    /// while busy or already loading.
    /// </summary>
    public bool CanRetryDocuments => !IsBusy
        && !IsLoadingDocuments
        && (Documents is null || _displayState == AccountLegalDocumentDisplayState.OnlineVerificationRequired);

    public async Task ContinueAsync(CancellationToken cancellationToken = default)
    {
        // The gate is checked again here because the method can be called directly, and it returns
        // silently when the gate fails.
        if (!CanContinue)
        {
            return;
        }

        await _controller.AcknowledgeLegalDocumentsAsync(cancellationToken);
    }

    public Task RetryDocumentsAsync(CancellationToken cancellationToken = default)
        => _controller.RefreshLegalDocumentsAsync(cancellationToken);

    public Task SignOutAsync(CancellationToken cancellationToken = default)
        => _controller.SignOutAsync(cancellationToken);

    public void ApplyState(BridgeAppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Both values are captured before the fields are overwritten so they can be compared
        // afterward; for example, the same identity with the revision going from 3 to 4 still
        // clears the acknowledgement.
        var previousIdentity = _documents?.Identity;
        var previousRevision = _documentsRevision;
        _documents = state.LegalDocuments;
        _review = state.AccountAccess?.LegalReview;
        _displayState = state.LegalDocumentDisplayState;
        _isBusy = state.IsBusy;
        _isLoadingDocuments = state.IsLegalDocumentsLoading;
        _message = state.ErrorMessage;
        _documentsMessage = state.LegalDocumentsMessage;
        _documentsRevision = state.LegalDocumentsRevision;
        if (previousIdentity != _documents?.Identity
            || previousRevision != _documentsRevision)
        {
            _isAcknowledged = false;
        }

        // IsAcknowledged is named here because ApplyState writes its field directly, without going
        // through the setter's notification.
        OnPropertiesChanged(
            nameof(Documents),
            nameof(Scope),
            nameof(IsLegalReviewRequired),
            nameof(ShowsTerms),
            nameof(ShowsPrivacy),
            nameof(Heading),
            nameof(Description),
            nameof(AcknowledgementLabel),
            nameof(ActionLabel),
            nameof(IsAcknowledged),
            nameof(CanReviewDocuments),
            nameof(CanAcknowledgeDocuments),
            nameof(CanContinue),
            nameof(IsBusy),
            nameof(IsLoadingDocuments),
            nameof(Message),
            nameof(HasMessage),
            nameof(DocumentsMessage),
            nameof(HasDocumentsMessage),
            nameof(ShowsDocumentStatus),
            nameof(DocumentStatus),
            nameof(CanRetryDocuments));
    }
}
