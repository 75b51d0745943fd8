/*
 * Lists video devices, audio devices and capturable windows as DeviceInfo entries, and network
 * interfaces as plain strings.
 */
using System.Collections.Generic;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Platform;

public interface IDeviceEnumerator
{
    IReadOnlyList<DeviceInfo> GetVideoDevices();
    IReadOnlyList<DeviceInfo> GetAudioDevices();
    IReadOnlyList<string> GetNetworkInterfaces();
    IReadOnlyList<DeviceInfo> GetCapturableWindows();
}
