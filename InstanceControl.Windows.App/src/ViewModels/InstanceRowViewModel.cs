/*
 * Turns one BridgeInstanceState into the text and flags a row shows. Project trims, normalizes and
 * localizes the raw fields into an immutable InstancePresentation record, and every public
 * property reads from that record. Update builds a fresh record and swaps it in only when it
 * differs by value, then raises change notifications for all bound properties, including the
 * computed ones. Metadata and AccessibleDescription compose their strings from the same fields,
 * scaling the size through FormatSize.
 */
using InstanceControl.Windows.App.Resources;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.ViewModels;

public sealed class InstanceRowViewModel : ObservableObject
{
    /// <summary>
    /// The single snapshot behind every property; Update replaces it as a whole and never changes
    /// it in place.
    /// </summary>
    private InstancePresentation _presentation;

    public InstanceRowViewModel(BridgeInstanceState instance, bool isStale)
    {
        _presentation = Project(instance, isStale);
    }

    public string Id => _presentation.Id;
    public string DisplayName => _presentation.DisplayName;
    public string Product => _presentation.Product;
    public string Kind => _presentation.Kind;
    public string Status => _presentation.Status;
    public bool IsRunning => _presentation.IsRunning;
    public bool IsStopped => _presentation.IsStopped;
    public int? Port => _presentation.Port;
    public long? SizeBytes => _presentation.SizeBytes;
    public string? LocalPath => _presentation.LocalPath;
    public bool IsStale => _presentation.IsStale;

    /// <summary>
    /// Status is already localized, so a stale row wraps the localized text.
    /// </summary>
    public string DisplayStatus => IsStale ? AppStrings.StaleStatus(Status) : Status;

    public string Metadata
    {
        get
        {
            var parts = new List<string> { Product, Kind };
            // The pattern skips null, zero and negative ports.
            if (Port is > 0)
            {
                parts.Add(AppStrings.PortMetadata(Port.Value));
            }

            // Zero passes this test, so an empty instance still shows a size; null and negative
            // sizes are left out.
            if (SizeBytes is >= 0)
            {
                parts.Add(FormatSize(SizeBytes.Value));
            }

            // Product and Kind always lead and are never empty, because Project substitutes
            // fallbacks for blank values.
            return string.Join(" · ", parts);
        }
    }

    public string AccessibleDescription
    {
        get
        {
            // Uses DisplayStatus rather than Status, so the stale marking is part of the
            // description.
            var parts = new List<string> { DisplayName, Product, Kind, DisplayStatus };
            if (Port is > 0)
            {
                parts.Add(AppStrings.PortAccessible(Port.Value));
            }

            if (SizeBytes is >= 0)
            {
                parts.Add(FormatSize(SizeBytes.Value));
            }

            return string.Join(", ", parts);
        }
    }

    public bool HasLocalPath => LocalPath is not null;
    public string LocalPathToolTip => LocalPath is null
        ? AppStrings.LocalPathUnavailable
        : AppStrings.LocalOnlyPath(LocalPath);
    public string OpenFolderAutomationName => AppStrings.OpenFolderAutomation(DisplayName);

    internal void Update(BridgeInstanceState instance, bool isStale)
    {
        var next = Project(instance, isStale);
        // Record equality compares all eleven fields, so an unchanged snapshot raises no
        // notifications.
        if (_presentation == next)
        {
            return;
        }

        _presentation = next;
        // Computed properties are listed alongside the stored ones because they derive from the
        // record; a newly added property must also be named here or bindings will not refresh it.
        OnPropertiesChanged(
                 nameof(Id),
                 nameof(DisplayName),
                 nameof(Product),
                 nameof(Kind),
                 nameof(Status),
                 nameof(IsRunning),
                 nameof(IsStopped),
                 nameof(Port),
                 nameof(SizeBytes),
                 nameof(LocalPath),
                 nameof(IsStale),
                 nameof(DisplayStatus),
                 nameof(Metadata),
                 nameof(AccessibleDescription),
                 nameof(HasLocalPath),
                 nameof(LocalPathToolTip),
                 nameof(OpenFolderAutomationName));
    }

    private static InstancePresentation Project(BridgeInstanceState instance, bool isStale)
    {
        // Normalizing first lets differently cased or separated input match the English names
        // below; for example "RUNNING" and "running" both become "Running".
        var status = NormalizeStatus(instance.Status);
        var id = instance.InstanceId;
        var displayName = Normalize(instance.DisplayName, AppStrings.UnnamedInstance);
        var product = Normalize(instance.Product, AppStrings.GuidewireName);
        var kind = LocalizeKind(NormalizeKind(instance.Kind));
        var localStatus = LocalizeStatus(status);
        // Runs against the normalized English status, not the localized text, so translations do
        // not change the running and stopped flags.
        var running = status is "Running" or "Ready";
        return new InstancePresentation(
            id,
            displayName,
            product,
            kind,
            localStatus,
            running,
            status == "Stopped",
            instance.Port,
            instance.SizeBytes,
            string.IsNullOrWhiteSpace(instance.LocalPath) ? null : instance.LocalPath.Trim(),
            isStale);
    }

    /// <summary>
    /// Null, empty and whitespace-only input all yield the fallback; other input comes back
    /// trimmed.
    /// </summary>
    private static string Normalize(string? value, string fallback)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? fallback : trimmed;
    }

    private static string NormalizeKind(string? value)
    {
        var normalized = NormalizeWords(value);
        return string.IsNullOrEmpty(normalized) ? "Unknown" : normalized;
    }

    private static string NormalizeStatus(string? value)
    {
        var normalized = NormalizeWords(value);
        return string.IsNullOrEmpty(normalized) ? "Unknown" : normalized;
    }

    /// <summary>
    /// Underscores and hyphens become spaces, and each word is capitalized with the rest
    /// lowercased; for example "IN_PROGRESS" becomes "In Progress" and "x-y" becomes "X Y". Blank
    /// input returns the empty string, which the callers map to "Unknown".
    /// </summary>
    private static string NormalizeWords(string? value)
    {
        var trimmed = value?.Trim().Replace('_', ' ').Replace('-', ' ');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        var parts = trimmed
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Length == 1
                ? part.ToUpperInvariant()
                : char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant());
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Kinds without a mapping pass through in their normalized form.
    /// </summary>
    private static string LocalizeKind(string kind) => kind switch
    {
        "Application" => AppStrings.KindApplication,
        "Server" => AppStrings.KindServer,
        "Unknown" => AppStrings.UnknownLabel,
        _ => kind,
    };

    private static string LocalizeStatus(string status) => status switch
    {
        "Ready" => AppStrings.StatusReady,
        "Running" => AppStrings.StatusRunning,
        "Starting" => AppStrings.StatusStarting,
        "Stopped" => AppStrings.StatusStopped,
        "Unknown" => AppStrings.UnknownLabel,
        _ => status,
    };

    /// <summary>
    /// Negative sizes are clamped to zero, and the value is divided by 1024 at most four times, so
    /// unitIndex stays between 0 and 4. For example, 1536 becomes 1.5 with unitIndex 1. The last
    /// argument tells AppStrings.FileSize whether the value is still in plain bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        double value = Math.Max(0, bytes);
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < 4)
        {
            value /= 1024;
            unitIndex++;
        }

        return AppStrings.FileSize(
            value,
            AppStrings.FileSizeUnit(unitIndex),
            unitIndex == 0);
    }

    /// <summary>
    /// Being a record gives it the value equality that Update relies on.
    /// </summary>
    private sealed record InstancePresentation(
        string Id,
        string DisplayName,
        string Product,
        string Kind,
        string Status,
        bool IsRunning,
        bool IsStopped,
        int? Port,
        long? SizeBytes,
        string? LocalPath,
        bool IsStale);
}
