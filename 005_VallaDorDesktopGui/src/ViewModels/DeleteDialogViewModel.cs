/*
 * Runs a multi-step disk deletion dialog. Opening stores the target disk and asks the API whether
 * the account uses two-factor authentication. Each submit then acts on the current step: from the
 * password step it either moves to a TOTP step or sends a delete request, which may answer that an
 * email code was sent. AwaitingConfirmation and TwoFactorEnabled together pick which of the three
 * steps is shown. Successful deletion raises Succeeded with the disk id.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Gui.ViewModels;

public partial class DeleteDialogViewModel : DialogViewModelBase
{
    private readonly IDiskOperationService _diskOps;
    private readonly IApiClient _api;

    /// <summary>
    /// Set by OpenAsync; the submit helpers read it with a null-forgiving operator because
    /// SubmitAsync returns early while it is null.
    /// </summary>
    [ObservableProperty] private DiskInfo? _targetDisk;
    [ObservableProperty] private string _accountPassword;
    [ObservableProperty] private string _totpCode;
    [ObservableProperty] private string _confirmationCode;
    /// <summary>
    /// False means the password step. When true, TwoFactorEnabled picks the code step: true and
    /// false shows the email code step, true and true shows the TOTP step.
    /// </summary>
    [ObservableProperty] private bool _awaitingConfirmation;
    [ObservableProperty] private bool _twoFactorEnabled;

    public DeleteDialogViewModel(IDiskOperationService diskOps, IApiClient api)
    {
        _diskOps = diskOps;
        _api = api;
        _accountPassword = "";
        _totpCode = "";
        _confirmationCode = "";
    }

    // Step visibility: password -> TOTP (if enabled) or confirmation (if disabled)
    public bool ShowPasswordStep => !AwaitingConfirmation;
    public bool ShowEmailConfirmStep => AwaitingConfirmation && !TwoFactorEnabled;
    public bool ShowTotpStep => AwaitingConfirmation && TwoFactorEnabled;

    public event Action<string>? Succeeded;

    /// <summary>
    /// ErrorMessage is cleared on every step change so an error from one step does not carry over
    /// to the next.
    /// </summary>
    partial void OnAwaitingConfirmationChanged(bool value)
    {
        ErrorMessage = "";
        NotifyStepProperties();
    }

    /// <summary>
    /// The Show properties are computed, so the generated setters do not notify them; this hook and
    /// the one above raise those notifications.
    /// </summary>
    partial void OnTwoFactorEnabledChanged(bool value)
    {
        NotifyStepProperties();
    }

    private void NotifyStepProperties()
    {
        OnPropertyChanged(nameof(ShowPasswordStep));
        OnPropertyChanged(nameof(ShowEmailConfirmStep));
        OnPropertyChanged(nameof(ShowTotpStep));
    }

    [RelayCommand]
    private async Task OpenAsync(DiskInfo disk)
    {
        FireOpening();
        // Fields are reset before anything else, so a reopened dialog starts at the password step
        // with TwoFactorEnabled false until the profile call returns.
        ClearFields();
        TargetDisk = disk;
        IsVisible = true;

        // Check if 2FA is enabled to determine which confirmation method to use
        try
        {
            var profile = await _api.GetProfileAsync();
            TwoFactorEnabled = profile.TwoFactorEnabled;
        }
        catch
        {
            // Any failure loading the profile falls back to the email confirmation path.
            TwoFactorEnabled = false;
        }
    }

    /// <summary>
    /// Step 1: 2FA users go to the TOTP step; non-2FA users send the delete
    /// request with the password and get email confirmation.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        // A password is required at every step because both the TOTP and email confirmation calls
        // send it again.
        if (TargetDisk == null || string.IsNullOrWhiteSpace(AccountPassword))
        {
            return;
        }

        // TOTP submission
        if (ShowTotpStep)
        {
            if (string.IsNullOrWhiteSpace(TotpCode))
            {
                return;
            }

            await SubmitWithTotpAsync();
            return;
        }

        // Email confirmation code submission
        if (ShowEmailConfirmStep)
        {
            if (string.IsNullOrWhiteSpace(ConfirmationCode))
            {
                return;
            }

            await SubmitEmailConfirmationAsync();
            return;
        }

        // Step 1
        if (TwoFactorEnabled)
        {
            // Go to TOTP step
            AwaitingConfirmation = true;
        }
        else
        {
            await SubmitDeleteRequestAsync();
        }
    }

    private async Task SubmitDeleteRequestAsync()
    {
        var disk = TargetDisk!;

        await InvokeSubmitAsync(async () =>
        {
            var result = await _diskOps.DeleteDiskAsync(disk.Id, AccountPassword);

            // The "email_sent" message is checked before Success, so that reply moves to the code
            // step whatever Success holds.
            if (result.Message == "email_sent")
            {
                AwaitingConfirmation = true;
                return;
            }

            if (result.Success)
            {
                IsVisible = false;
                Succeeded?.Invoke(disk.Id);
                ClearFields();
                return;
            }

            throw new InvalidOperationException(result.Error ?? "Failed to delete disk.");
        });
    }

    private async Task SubmitWithTotpAsync()
    {
        var disk = TargetDisk!;

        await SubmitCoreAsync(async () =>
        {
            // The password and the trimmed code go in a single delete call; the TOTP path never
            // calls ConfirmDeleteDiskAsync.
            var result = await _diskOps.DeleteDiskAsync(disk.Id, AccountPassword, TotpCode.Trim());

            if (result.Success)
            {
                Succeeded?.Invoke(disk.Id);
                return;
            }

            throw new InvalidOperationException(result.Error ?? "Failed to delete disk.");
        }, retryOnDeviceNotFound: false);
    }

    private async Task SubmitEmailConfirmationAsync()
    {
        var disk = TargetDisk!;

        await SubmitCoreAsync(async () =>
        {
            // The emailed code is checked through the separate confirm call, which also sends the
            // same password.
            var result = await _diskOps.ConfirmDeleteDiskAsync(disk.Id, AccountPassword, ConfirmationCode.Trim());

            if (result.Success)
            {
                Succeeded?.Invoke(disk.Id);
                return;
            }

            throw new InvalidOperationException(result.Error ?? "Failed to delete disk.");
        }, retryOnDeviceNotFound: false);
    }

    protected override void ClearFields()
    {
        AccountPassword = "";
        TotpCode = "";
        ConfirmationCode = "";
        // Resetting these two flags runs their change hooks, which refresh the step visibility
        // properties.
        AwaitingConfirmation = false;
        TwoFactorEnabled = false;
    }
}
