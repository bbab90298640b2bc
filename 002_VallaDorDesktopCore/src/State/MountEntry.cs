namespace VallaDor.Desktop.Core.State;

/// <summary>
/// One mounted disk: its image path, the volume it is mounted at and its display name.
/// </summary>
public sealed record MountEntry(string VhdPath, string Volume, string DiskName);
