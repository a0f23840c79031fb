// Stand-in for DirectShowLib (not served here): the device categories and DsDevice enumeration the
// client calls, read through the DirectShow system device enumerator (CLSID_SystemDeviceEnum).
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>
    /// DirectShow filter categories.
    /// </summary>
    public static class FilterCategory
    {
        /// <summary>
        /// CLSID_VideoInputDeviceCategory.
        /// </summary>
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    /// <summary>
    /// One device of a DirectShow category, in the enumerator's order.
    /// </summary>
    public sealed class DsDevice : IDisposable
    {
        private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");

        private IMoniker? moniker;

        private DsDevice(IMoniker moniker)
        {
            this.moniker = moniker;
            Name = ReadFriendlyName(moniker);
        }

        /// <summary>
        /// Gets the device's friendly name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the devices of one category; empty when the category has none.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var enumType = Type.GetTypeFromCLSID(SystemDeviceEnum, throwOnError: true)!;
            var devEnum = (ICreateDevEnum)Activator.CreateInstance(enumType)!;
            try
            {
                // S_FALSE (1) with a null enumerator means the category is empty.
                var hr = devEnum.CreateClassEnumerator(category, out var enumMoniker, 0);
                Marshal.ThrowExceptionForHR(hr);
                if (enumMoniker == null)
                {
                    return [];
                }

                List<DsDevice> devices = [];
                var monikers = new IMoniker[1];
                while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    devices.Add(new DsDevice(monikers[0]));
                }

                Marshal.ReleaseComObject(enumMoniker);
                return devices.ToArray();
            }
            finally
            {
                Marshal.ReleaseComObject(devEnum);
            }
        }

        /// <summary>
        /// Releases the device moniker.
        /// </summary>
        public void Dispose()
        {
            if (moniker != null)
            {
                Marshal.ReleaseComObject(moniker);
                moniker = null;
            }
        }

        private static string ReadFriendlyName(IMoniker moniker)
        {
            var bagId = typeof(IPropertyBag).GUID;
            moniker.BindToStorage(null!, null!, ref bagId, out var bagObject);
            var bag = (IPropertyBag)bagObject;
            try
            {
                Marshal.ThrowExceptionForHR(bag.Read("FriendlyName", out var value, IntPtr.Zero));
                return value as string ?? string.Empty;
            }
            finally
            {
                Marshal.ReleaseComObject(bag);
            }
        }

        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] in Guid category, out IEnumMoniker? enumMoniker, int flags);
        }

        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object value, IntPtr errorLog);

            [PreserveSig]
            int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] in object value);
        }
    }
}
