/*
 * Gathers a connected device's identity, storage details and activation data into one read-only
 * object, taken from two lookup responses and a storage folder. The constructor copies every value
 * out when the object is built. All properties have private setters, so the object keeps the
 * inputs' values from that moment.
 */
using AudibleDevicesAppWin32.AudibleReadyDevices;
using AudibleDevicesAppWin32.AudibleReadyDevices.GetAudibleReadyDeviceInfo;
using AudibleDevicesAppWin32.AudibleReadyDevices.GetDeviceVidAndPid;
using System.Collections.Generic;
using Windows.Storage;

namespace AudibleWin32Adapter
{
    // DeviceResponse class
    public class DeviceResponse
    {
        /// <summary>
        /// None of the three objects may be null, and audibleReadyDeviceResponse.DeviceInfo must be
        /// set, because each is dereferenced here. StorageList and ActivationData keep references
        /// to the response's own list and array rather than copies.
        /// </summary>
        public DeviceResponse(string deviceId, string activationId,
                            GetAudibleReadyDeviceInfoResponse audibleReadyDeviceResponse,
                            GetDeviceVidAndPidResponse deviceVidAndPidResponse,
                            StorageFolder storageFolder)
        {
            DeviceId = deviceId;
            ActivationId = activationId;
            StorageList = audibleReadyDeviceResponse.DeviceInfo.StorageList;
            ProductId = deviceVidAndPidResponse.Pid;
            VendorId = deviceVidAndPidResponse.Vid;
            Name = storageFolder.DisplayName;
            StorageRootPath = storageFolder.Path;
            ActivationData = audibleReadyDeviceResponse.DeviceInfo.ActivationData;
        }

        public List<AudibleReadyDeviceStorageInfo> StorageList { get; private set; }
        public int ProductId { get; private set; }
        public int VendorId { get; private set; }
        public string Name { get; private set; }
        public byte[] ActivationData { get; private set; }
        public string DeviceId { get; private set; }
        public string ActivationId { get; private set; }
        public string StorageRootPath { get; private set; }
    }
}
