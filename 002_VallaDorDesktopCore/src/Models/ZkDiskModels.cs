namespace VallaDor.Desktop.Core.Models;

/// <summary>
///     Параметры KDF для сериализации
/// </summary>
public sealed record KdfParamsDto(
    string Algorithm,
    int Memory,
    int Iterations,
    int Parallelism,
    int HashLength);

/// <summary>
///     Запрос на создание ZK диска
/// </summary>
public sealed record CreateZkDiskRequest(
    string Name,
    string AuthKeyHash,
    string EncryptedDek,
    string EncryptedDiskKey,
    string KdfSalt,
    KdfParamsDto KdfParams,
    string RecoveryEncryptedDek,
    string? OrgRecoveryEncryptedDek,
    string DeviceId);

/// <summary>
///     Запрос на получение ключа диска (Login)
/// </summary>
public sealed record GetZkDiskKeyRequest(
    string AuthKeyHash,
    string DeviceId);

/// <summary>
///     Запрос на смену пароля
/// </summary>
public sealed record ChangeZkPasswordRequest(
    string CurrentAuthKeyHash,
    string NewAuthKeyHash,
    string NewEncryptedDek,
    string NewKdfSalt,
    KdfParamsDto NewKdfParams);

/// <summary>
///     Запрос на восстановление через ключ
/// </summary>
public sealed record RecoverZkDiskRequest(
    string NewAuthKeyHash,
    string NewEncryptedDek,
    string NewKdfSalt,
    KdfParamsDto NewKdfParams,
    string NewRecoveryEncryptedDek,
    string? OrgRecoveryEncryptedDek);
