namespace VallaDor.Desktop.Core.Services;

/// <summary>
/// Win32 error codes returned by the native disk APIs.
/// </summary>
public enum WinError
{
    ERROR_SUCCESS = 0,
}
