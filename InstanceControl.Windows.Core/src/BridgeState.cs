using System.Collections.Immutable;

namespace InstanceControl.Windows.Core;

/// <summary>
/// Стабильный идентификатор текущего устройства в Account API.
/// Фиксирует не только идентичность для backend, но и платформу/тип клиента,
/// чтобы одно и то же устройство не конфликтовало между Windows и MAUI клиентами.
/// </summary>
public sealed record BridgeDeviceState(
    string DeviceId,
    string DisplayName,
    string Platform,
    string DeviceKind,
    string ApplicationVersion,
    DevicePlatformMetadata PlatformMetadata,
    ImmutableArray<string> ServerCapabilities);

/// <summary>
/// Отображаемое состояние обновления metadata после входа или операций профиля.
/// Сообщение предназначено для диагностики и не содержит внутренних URL.
/// </summary>
public sealed record BridgeSyncState(
    BridgeSyncStatus Status,
    string Message,
    int ConsecutiveFailures);

/// <summary>
/// Отображаемый статус доступности backend без раскрытия внутреннего URL.
/// </summary>
public sealed record BridgeDiscoveryState(
    BridgeDiscoveryStatus Status,
    string Message,
    bool IsStale);

/// <summary>
/// Ожидающий входа login ровно с тем состоянием доставки, которое вернул backend.
/// </summary>
public sealed record BridgePendingLoginState(
    string Id,
    DateTimeOffset ExpiresAt,
    int PollAfterSeconds,
    ImmutableArray<string> AvailableMethods,
    bool EmailFallbackSent,
    bool TelegramFallbackSent);

/// <summary>
/// Состояние ожидания автоматического входа после регистрации.
/// </summary>
public sealed record BridgeRegistrationActivationState(
    string Email,
    string Message,
    bool IsWaitingForAutomaticSignIn,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Состояние вкладки безопасности аккаунта. Отдельно от общей auth-сессии:
/// обзор устройств и журнала активности может лениво загружаться и обновляться.
/// </summary>
public sealed record BridgeAccountSecurityState(
    bool IsLoading,
    string? Message,
    ImmutableArray<AccountSecuritySession> Sessions,
    ImmutableArray<AccountSecurityEvent> Events)
{
    /// <summary>
    /// Shared starting state for the security tab before anything is loaded, with no message. Both
    /// lists use ImmutableArray.Empty rather than default, because a default ImmutableArray throws
    /// on Length or enumeration. Record equality compares ImmutableArray by its underlying array
    /// reference, not by contents, so two states holding the same sessions in different arrays are
    /// not equal.
    /// </summary>
    public static BridgeAccountSecurityState Empty { get; } = new(
        false, null, ImmutableArray<AccountSecuritySession>.Empty,
        ImmutableArray<AccountSecurityEvent>.Empty);
}
