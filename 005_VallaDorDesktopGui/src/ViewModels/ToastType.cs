namespace VallaDor.Desktop.Gui.ViewModels;

/// <summary>
/// Toast notification type
/// </summary>
public enum ToastType
{
    /// <summary>
    /// A notice is either a success or an error; there is no third kind.
    /// </summary>
    Success,
    Error
}
