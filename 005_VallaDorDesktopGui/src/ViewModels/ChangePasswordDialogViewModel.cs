/*
 * Drives a dialog for changing a disk's password. Open clears the fields and shows the dialog for
 * the chosen disk. Submit checks the input in a fixed order and reports only the first failure
 * through ValidationFailed. It then asks the disk service to change the password, using the disk's
 * KDF salt and parameters. On success it raises Succeeded, hides the dialog and clears the fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Gui.ViewModels;

public partial class ChangePasswordDialogViewModel : DialogViewModelBase
{
    private readonly IDiskOperationService _diskOps;

    /// <summary>Raised when validation fails with an error message.</summary>
    public event Action<string>? ValidationFailed;

    /// <summary>Raised when a password change succeeds, passing the diskId and confirmation message.</summary>
    public event Action<string, string>? Succeeded;

    [ObservableProperty]
    private DiskInfo? _targetDisk;

    [ObservableProperty]
    private string _currentPassword;

    [ObservableProperty]
    private string _newPassword;

    [ObservableProperty]
    private string _confirmPassword;

    public ChangePasswordDialogViewModel(IDiskOperationService diskOps)
    {
        _diskOps = diskOps;
        _currentPassword = "";
        _newPassword = "";
        _confirmPassword = "";
    }

    [RelayCommand]
    private void Open(DiskInfo? disk)
    {
        FireOpening();
        ClearFields();
        TargetDisk = disk;
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // With no target disk, submit returns without any message.
        if (TargetDisk is null)
            return;

        if (string.IsNullOrWhiteSpace(CurrentPassword))
        {
            ValidationFailed?.Invoke("Current password is required.");
            return;
        }

        if (NewPassword.Length < 8)
        {
            ValidationFailed?.Invoke("New password must be at least 8 characters.");
            return;
        }

        // A password of 8 or more characters can still fail the strength check: any score below 3
        // is rejected, and the checker's feedback items are joined with ". ".
        var strength = PasswordStrength.Check(NewPassword);
        if (strength.Score < 3)
        {
            var label = PasswordStrength.ScoreLabel(strength.Score);
            ValidationFailed?.Invoke(
                $"Password too weak ({label}). {string.Join(". ", strength.Feedback)}");
            return;
        }

        if (NewPassword != ConfirmPassword)
        {
            ValidationFailed?.Invoke("Passwords do not match.");
            return;
        }

        // The submitted values are copied into locals first, so the async call uses what was
        // entered even if the properties change while it runs.
        var disk = TargetDisk;
        var currentPwd = CurrentPassword;
        var newPwd = NewPassword;

        await InvokeSubmitAsync(async () =>
        {
            // A missing salt, missing parameters or a failed result all throw inside the delegate,
            // so each one reaches InvokeSubmitAsync as an exception.
            var result = await _diskOps.ChangeZkPasswordAsync(
                disk.Id, currentPwd, newPwd,
                disk.KdfSalt ?? throw new InvalidOperationException("Missing KDF salt."),
                disk.KdfParams ?? throw new InvalidOperationException("Missing KDF params."));

            if (!result.Success)
                throw new InvalidOperationException(result.Error ?? "Failed to change password.");

            Succeeded?.Invoke(disk.Id, "Password changed successfully.");

            // The dialog is hidden and cleared only after Succeeded has been raised with the disk
            // id.
            IsVisible = false;
            ClearFields();
        });
    }

    protected override void ClearFields()
    {
        TargetDisk = null;
        CurrentPassword = "";
        NewPassword = "";
        ConfirmPassword = "";
    }
}
