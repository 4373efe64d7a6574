namespace InstanceControl.Windows.App.ViewModels;

public enum AuthenticationMode
{
    SignIn,
    CreateAccount,
}

public enum PasswordRecoveryStage
{
    Hidden,
    Request,
    EmailSent,
}

/// <summary>Which of the two legal documents the review still asks for.</summary>
public enum AccountLegalReviewScope
{
    TermsAndPrivacy,
    TermsOnly,
    PrivacyOnly,
}
