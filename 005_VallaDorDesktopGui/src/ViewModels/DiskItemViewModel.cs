using CommunityToolkit.Mvvm.ComponentModel;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Gui.ViewModels;

/// <summary>
/// One disk card. The card shows Mount or Unmount by looking its Status up in
/// <see cref="MainViewModel.LockedDiskIds"/>, and hides both while IsEncrypted.
/// </summary>
public sealed class DiskItemViewModel : ObservableObject
{
    public DiskItemViewModel(DiskInfo disk) => Disk = disk;

    public DiskInfo Disk { get; }

    public string Id => Disk.Id;

    public string DisplayName => Disk.Name;

    /// <summary>"managed" or "zero_knowledge".</summary>
    public string CurrentEncryptionMode => Disk.EncryptionMode;

    /// <summary>The key the card's mount state is tracked under: the disk's id.</summary>
    public string Status => Disk.Id;

    /// <summary>An administrator locked the disk: its key is withheld, so it stays encrypted and cannot be mounted.</summary>
    public bool IsEncrypted => Disk.IsLocked;
}
