/*
 * View model for a two-step disk-creation dialog. In the first step, the master password is
 * checked for length, strength and confirmation, and the disk service is asked to create the disk;
 * a strength meter updates as the password is typed. In the second step, the returned recovery key
 * is shown, and the user must tick a confirmation before the dialog raises Succeeded, asks the
 * file manager to reveal the volume and hides itself. The pending disk id and volume letter carry
 * state from SubmitAsync to FinalizeZkCreation, and ClearFields resets both steps.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Gui.Services;

namespace VallaDor.Desktop.Gui.ViewModels;

public partial class CreateDialogViewModel : DialogViewModelBase
{
    private readonly IDiskOperationService _diskOps;
    private readonly IFileManagerService _fileManager;

    /// <summary>
    /// The dim brush paints unlit meter segments and is the reset colour when the password is
    /// empty; the other three mark weak, middling and strong scores.
    /// </summary>
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#30363D"), 1.0);
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#EF4444"), 1.0);
    private static readonly IBrush YellowBrush = new SolidColorBrush(Color.Parse("#F59E0B"), 1.0);
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#22C55E"), 1.0);

    [ObservableProperty]
    private string _name = "My Disk";

    [ObservableProperty]
    private string _masterPassword = "";

    [ObservableProperty]
    private string _confirmPassword = "";

    [ObservableProperty]
    private string _passwordStrengthLabel = "";

    [ObservableProperty]
    private bool _showStrength;

    [ObservableProperty]
    private IBrush _segment1 = DimBrush;

    [ObservableProperty]
    private IBrush _segment2 = DimBrush;

    [ObservableProperty]
    private IBrush _segment3 = DimBrush;

    [ObservableProperty]
    private IBrush _strengthLabelBrush = DimBrush;

    [ObservableProperty]
    private string _passwordHints = "";

    [ObservableProperty]
    private bool _showRecoveryKey;

    [ObservableProperty]
    private string _recoveryKey = "";

    [ObservableProperty]
    private bool _recoveryKeyConfirmed;

    /// <summary>
    /// Set only after a successful create and nulled by ClearFields, so a non-null id means the
    /// dialog is waiting on the recovery key step.
    /// </summary>
    private string? _pendingDiskId;
    private string? _pendingVolumeLetter;

    public event Action<string>? ValidationFailed;
    public event Action<string, string>? Succeeded;

    public CreateDialogViewModel(IDiskOperationService diskOps, IFileManagerService fileManager)
    {
        _diskOps = diskOps;
        _fileManager = fileManager;
    }

    [RelayCommand]
    private void Open()
    {
        FireOpening();
        Name = "My Disk";
        ClearFields();
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // If we're in recovery key step, finalize
        if (ShowRecoveryKey)
        {
            if (!RecoveryKeyConfirmed)
            {
                ValidationFailed?.Invoke("You must confirm that you have saved your recovery key.");
                return;
            }
            FinalizeZkCreation();
            return;
        }

        // Checks run in this order: length, then strength, then match. The first failure raises
        // ValidationFailed and stops, so a short password never reaches the strength check.
        if (MasterPassword.Length < 8)
        {
            ValidationFailed?.Invoke("Master password must be at least 8 characters.");
            return;
        }

        var strength = PasswordStrength.Check(MasterPassword);
        if (strength.Score < 3)
        {
            // Feedback items are joined with ". " into one message after the score label.
            ValidationFailed?.Invoke($"Password too weak ({PasswordStrength.ScoreLabel(strength.Score)}). {string.Join(". ", strength.Feedback)}");
            return;
        }

        if (MasterPassword != ConfirmPassword)
        {
            ValidationFailed?.Invoke("Passwords do not match.");
            return;
        }

        // A failed result is thrown inside the wrapper instead of returned. On success the dialog
        // switches to the recovery key step, so the next Submit takes the finalize branch above.
        await InvokeSubmitAsync(async () =>
        {
            var result = await _diskOps.CreateZkDiskAsync(Name, MasterPassword);

            if (result.Success)
            {
                _pendingDiskId = result.DiskId;
                _pendingVolumeLetter = result.VolumeLetter;
                RecoveryKey = result.RecoveryKey ?? "";
                RecoveryKeyConfirmed = false;
                ShowRecoveryKey = true;
            }
            else
            {
                throw new InvalidOperationException(result.Error ?? "Failed to create disk.");
            }
        });
    }

    [RelayCommand]
    private void ConfirmRecoveryKey()
    {
        if (!RecoveryKeyConfirmed)
        {
            ValidationFailed?.Invoke("You must confirm that you have saved your recovery key.");
            return;
        }
        FinalizeZkCreation();
    }

    private void FinalizeZkCreation()
    {
        // Without a pending disk, such as after ClearFields, finalizing does nothing and the
        // dialog stays open.
        if (_pendingDiskId is null) return;
        var diskId = _pendingDiskId;
        var volLetter = _pendingVolumeLetter;
        // Runs before ClearFields, so Name still holds the created disk's name; the id and letter
        // were copied to locals for the same reason.
        Succeeded?.Invoke(diskId, $"Disk '{Name}' created and mounted.");
        if (volLetter is not null) _fileManager.TryReveal(volLetter);
        IsVisible = false;
        ClearFields();
    }

    protected override void ClearFields()
    {
        MasterPassword = "";
        ConfirmPassword = "";
        ShowRecoveryKey = false;
        RecoveryKey = "";
        RecoveryKeyConfirmed = false;
        _pendingDiskId = null;
        _pendingVolumeLetter = null;
    }

    /// <summary>
    /// The generated hook runs on every change to MasterPassword, including ClearFields setting it
    /// to empty, which resets the meter.
    /// </summary>
    partial void OnMasterPasswordChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            ShowStrength = false;
            PasswordStrengthLabel = "";
            PasswordHints = "";
            Segment1 = Segment2 = Segment3 = DimBrush;
            return;
        }

        ShowStrength = true;
        var result = PasswordStrength.Check(value);
        var score = result.Score;
        PasswordStrengthLabel = PasswordStrength.ScoreLabel(score);
        // Hints appear only below score 3, the same threshold SubmitAsync rejects.
        PasswordHints = score < 3 ? string.Join("\n", result.Feedback) : "";

        // Each segment lights in the score's colour up to the score. For example, score 2 gives
        // yellow on segments 1 and 2 with segment 3 dim, and score 0 gives a red label with all
        // segments dim.
        var activeColor = score switch { <= 1 => RedBrush, 2 => YellowBrush, _ => GreenBrush };
        StrengthLabelBrush = activeColor;
        Segment1 = score >= 1 ? activeColor : DimBrush;
        Segment2 = score >= 2 ? activeColor : DimBrush;
        Segment3 = score >= 3 ? activeColor : DimBrush;
    }
}
