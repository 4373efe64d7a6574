/*
 * Checks the legal review a signed-in user meets after the service publishes a new terms or
 * privacy version. Each test signs in over a folder, stops that controller, publishes the new
 * version, and restarts over the same folder with RestartedAsync. RestartedAsync wires
 * StateChanged into a LegalReviewViewModel before StartAsync, so the review sees every state, and
 * waits until the documents have loaded. Agreeing goes through ContinueAsync after IsAcknowledged
 * is set.
 */
using InstanceControl.Windows.App.ViewModels;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.Tests.Bridge;

public sealed class LegalReviewTests
{
    private static async Task<(BridgeController Controller, LegalReviewViewModel Review)> RestartedAsync(StubHost host, string folder)
    {
        var controller = host.Controller(folder);
        var review = new LegalReviewViewModel(controller);
        controller.StateChanged += (_, state) => review.ApplyState(state);
        await controller.StartAsync();
        await StubHost.EventuallyAsync(() => !controller.State.IsLegalDocumentsLoading && controller.State.LegalDocuments is not null);
        return (controller, review);
    }

    [Fact]
    public async Task NewTermsSendASignedInUserToReviewAndAgreeingReachesDevices()
    {
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        // Stopping before publishing means the restarted controller meets the new version while
        // still holding the earlier sign-in.
        await (await host.SignedInAsync(folder)).StopAsync();
        await host.PublishAsync("terms", "2026-02");

        var (controller, review) = await RestartedAsync(host, folder);

        // Product access is withheld until the review is done. A change to the terms alone gives
        // TermsOnly scope, and agreeing records the new version on the account in the service.
        Assert.True(controller.State.LegalReviewRequired);
        Assert.False(controller.State.ProductAccessGranted);
        Assert.Equal(AccountLegalReviewScope.TermsOnly, review.Scope);
        Assert.True(review.CanAcknowledgeDocuments);
        review.IsAcknowledged = true;
        await review.ContinueAsync();

        Assert.True(controller.State.ProductAccessGranted);
        Assert.Equal("2026-02", host.State.Accounts[StubHost.Email].TermsVersion);
    }

    [Fact]
    public async Task NewPrivacyPolicyAsksOnlyForThePrivacyHalf()
    {
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        await (await host.SignedInAsync(folder)).StopAsync();
        await host.PublishAsync("privacy", "2026-05");

        var (controller, review) = await RestartedAsync(host, folder);

        // Only the privacy half is reviewed, so terms are hidden, and agreeing grants access.
        Assert.Equal(AccountLegalReviewScope.PrivacyOnly, review.Scope);
        Assert.False(review.ShowsTerms);
        review.IsAcknowledged = true;
        await review.ContinueAsync();
        Assert.True(controller.State.ProductAccessGranted);
    }

    [Fact]
    public async Task DocumentsChangedUnderReviewAreNotAcknowledged()
    {
        await using var host = await StubHost.StartAsync();
        var folder = host.NewFolder();
        await (await host.SignedInAsync(folder)).StopAsync();
        await host.PublishAsync("terms", "2026-02");
        var (controller, review) = await RestartedAsync(host, folder);

        // The service moves on after the documents were loaded: it refuses the old pair.
        await host.PublishAsync("terms", "2026-03");
        review.IsAcknowledged = true;
        await review.ContinueAsync();

        // The refused agreement leaves access withheld and sets an error. It also moves both the
        // review and the loaded documents to the newer version and clears the acknowledgement.
        Assert.False(controller.State.ProductAccessGranted);
        Assert.NotNull(controller.State.ErrorMessage);
        Assert.Equal("2026-03", controller.State.AccountAccess!.LegalReview.TermsOfUse.CurrentVersion);
        Assert.Equal("2026-03", controller.State.LegalDocuments!.TermsOfUse.Version);
        Assert.False(review.IsAcknowledged);

        // A held pair that no longer matches the review is not sent at all.
        await host.StopServiceAsync();
        // With the service stopped the reload fails. Acknowledging is no longer offered, and
        // calling AcknowledgeLegalDocumentsAsync directly still grants no access.
        await controller.RefreshLegalDocumentsAsync();
        Assert.False(review.CanAcknowledgeDocuments);
        await controller.AcknowledgeLegalDocumentsAsync();
        Assert.False(controller.State.ProductAccessGranted);
    }
}
