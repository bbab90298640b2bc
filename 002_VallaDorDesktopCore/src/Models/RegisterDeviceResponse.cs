/*
 * Envelope wrapping the DeviceResponse returned after a device registers.
 */
namespace VallaDor.Desktop.Core.Models;

public sealed record RegisterDeviceResponse(
    DeviceResponse Device);
