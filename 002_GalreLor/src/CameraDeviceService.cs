using DirectShowLib;

namespace GalreLor;

/// <summary>
/// One selectable DirectShow video-input device.
/// </summary>
internal sealed record CameraDeviceInfo(int DeviceIndex, string Name)
{
    /// <summary>
    /// Returns this value as its display string.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}

/// <summary>
/// Enumerates the DirectShow video-input devices available for sharing.
/// </summary>
internal static class CameraDeviceService
{
    /// <summary>
    /// Gets the available camera devices.
    /// </summary>
    public static IReadOnlyList<CameraDeviceInfo> GetCameras()
    {
        List<CameraDeviceInfo> cameras = [];
        try
        {
            var devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            // DeviceIndex is the position in this DirectShow enumeration, so it stays valid only
            // while the device order is unchanged.
            for (var index = 0; index < devices.Length; index++)
            {
                try
                {
                    cameras.Add(new CameraDeviceInfo(index, devices[index].Name));
                }
                catch
                {
                    // A device can disappear while enumeration is still in progress.
                }
                finally
                {
                    // Every device object is disposed, including one whose name could not be read.
                    devices[index].Dispose();
                }
            }
        }
        catch
        {
            // A machine without any camera simply offers no selection.
        }

        return cameras;
    }
}
