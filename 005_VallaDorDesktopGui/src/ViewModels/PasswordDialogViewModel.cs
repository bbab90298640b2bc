using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VallaDor.Desktop.Gui.ViewModels;

/// <summary>
/// Asks for a disk's password and runs the operation it was opened for: mount, rotate the
/// recovery key or upgrade the encryption.
/// </summary>
public partial class PasswordDialogViewModel : DialogViewModelBase
{
    private Func<string, Task>? _operation;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _submitText = "";
    [ObservableProperty] private string _password = "";

    public void Open(string title, string submitText, Func<string, Task> operation)
    {
        FireOpening();
        ClearFields();
        (Title, SubmitText, _operation) = (title, submitText, operation);
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (_operation is null || string.IsNullOrEmpty(Password)) return;
        var operation = _operation;
        var password = Password;
        await SubmitCoreAsync(() => operation(password), retryOnDeviceNotFound: true);
    }

    protected override void ClearFields() => Password = "";
}
