// Stand-in for DirectShowLib, which is not served here. The real library enumerates the
// Windows capture devices of a DirectShow filter category; this machine has none, so every
// category is empty. Only the members the program calls are declared.
using System;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        // CLSID_AudioInputDeviceCategory of the Windows SDK.
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11d0-BD43-00A0C911CE86");
    }

    public class DsDevice
    {
        public string Name { get; private set; }

        private DsDevice(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The devices registered under the category; no capture device can be enumerated here.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            return new DsDevice[0];
        }
    }
}
