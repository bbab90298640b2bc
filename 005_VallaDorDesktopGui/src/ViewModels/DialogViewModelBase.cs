/*
 * Gives dialogs shared visibility, an error message and a submit path. The submit path passes work
 * and a retry flag to whichever handler is attached to SubmitRequested. With no handler attached,
 * both submit helpers return without running anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VallaDor.Desktop.Gui.ViewModels;

public abstract partial class DialogViewModelBase : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _errorMessage = "";

    public event Action? Opening;
    public event Func<Func<Task>, bool, Task>? SubmitRequested;

    protected abstract void ClearFields();

    [RelayCommand]
    public void Close()
    {
        IsVisible = false;
        ErrorMessage = "";
        ClearFields();
    }

    /// <summary>
    /// After the handler has run the wrapped operation, the dialog hides and clears its fields; if
    /// the operation throws, those steps are skipped.
    /// </summary>
    protected async Task SubmitCoreAsync(Func<Task> operation, bool retryOnDeviceNotFound = false)
    {
        if (SubmitRequested is null) return;
        await SubmitRequested(async () =>
        {
            await operation();
            IsVisible = false;
            ClearFields();
        }, retryOnDeviceNotFound);
    }

    protected async Task InvokeSubmitAsync(Func<Task> action)
    {
        if (SubmitRequested is null) return;
        await SubmitRequested(action, false);
    }

    protected void FireOpening()
    {
        ErrorMessage = "";
        Opening?.Invoke();
    }
}
