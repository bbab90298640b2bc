using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Gui.ViewModels;

/// <summary>
/// Recovers a zero-knowledge disk: the recovery key and a new password, held to the same rules as
/// a new master password.
/// </summary>
public partial class RecoverDialogViewModel : DialogViewModelBase
{
    private Func<DiskInfo, string, string, Task>? _operation;

    [ObservableProperty] private DiskInfo? _targetDisk;
    [ObservableProperty] private string _recoveryKey = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";

    public event Action<string>? ValidationFailed;

    public void Open(DiskInfo disk, Func<DiskInfo, string, string, Task> operation)
    {
        FireOpening();
        ClearFields();
        (TargetDisk, _operation) = (disk, operation);
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (TargetDisk is not { } disk || _operation is not { } operation) return;
        if (string.IsNullOrWhiteSpace(RecoveryKey))
        {
            ValidationFailed?.Invoke("Recovery key is required.");
            return;
        }
        var strength = PasswordStrength.Check(NewPassword);
        if (NewPassword.Length < PasswordStrength.MinMasterPasswordLength || strength.Score < PasswordStrength.MinStrengthScore)
        {
            ValidationFailed?.Invoke($"Password too weak ({PasswordStrength.ScoreLabel(strength.Score)}). {string.Join(". ", strength.Feedback)}");
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            ValidationFailed?.Invoke("Passwords do not match.");
            return;
        }
        var (key, password) = (RecoveryKey.Trim(), NewPassword);
        await SubmitCoreAsync(() => operation(disk, key, password));
    }

    protected override void ClearFields()
    {
        TargetDisk = null;
        RecoveryKey = NewPassword = ConfirmPassword = "";
    }
}
