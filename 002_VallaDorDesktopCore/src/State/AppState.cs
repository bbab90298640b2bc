namespace VallaDor.Desktop.Core.State;

/// <summary>
/// The application's lifecycle states; AppSession's transition table says which may follow which.
/// </summary>
public enum AppState
{
    Uninitialized,
    SignedOut,
    Authenticated,
    DeviceRegistered,
    DiskMounted,
    Locked,
}
