using System.Collections.Generic;

namespace AudibleDevicesAppWin32.AudibleReadyDevices
{
    /// <summary>
    /// The storages of an Audible Ready device and its activation data, null when the device has
    /// no activation file.
    /// </summary>
    public class AudibleReadyDeviceInfo
    {
        public List<AudibleReadyDeviceStorageInfo> StorageList { get; set; }
        public byte[] ActivationData { get; set; }
    }

    /// <summary>
    /// Space in bytes of the drive that holds Path.
    /// </summary>
    public class AudibleReadyDeviceStorageInfo
    {
        public string Path { get; set; }
        public long TotalSpace { get; set; }
        public long FreeSpace { get; set; }
    }
}
