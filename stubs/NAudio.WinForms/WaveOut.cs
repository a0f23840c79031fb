// Stand-in for NAudio.WinForms' WaveOut (NAudio.WinForms 2.2.1 is not served here): only the static
// device enumeration the client calls, read from winmm.
using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    /// <summary>
    /// The wave-out devices known to winmm.
    /// </summary>
    public static class WaveOut
    {
        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern MmResult waveOutGetDevCaps(IntPtr deviceId, out WaveOutCapabilities caps, int size);

        /// <summary>
        /// Gets the number of wave-out devices.
        /// </summary>
        public static int DeviceCount => waveOutGetNumDevs();

        /// <summary>
        /// Gets the capabilities (among them the product name) of one wave-out device.
        /// </summary>
        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            MmException.Try(
                waveOutGetDevCaps((IntPtr)devNumber, out var caps, Marshal.SizeOf<WaveOutCapabilities>()),
                "waveOutGetDevCaps");
            return caps;
        }
    }
}
