/*
 * Deletes one title file from a device on a JSON request and answers with a JSON result. The
 * request is parsed, then the path is built under the device's storage root for MTP or taken as
 * given otherwise. Any exception on the way, including a missing file, becomes a Failure response
 * carrying its message instead of leaving Process.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Windows.Devices.Portable;

namespace AudibleDevicesAppWin32.AudibleReadyDevices.DeleteTitleFromDevice
{
    public class DeleteTitleFromDeviceRequest
    {
        public string Protocol { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string Id { get; set; }
        public string TargetFilePath { get; set; }
    }

    public class DeleteTitleFromDeviceResponse
    {
        public enum DeleteTitleFromDeviceResult
        {
            Success,
            Failure
        }

        public string Error { get; set; }
        public DeleteTitleFromDeviceResult Result { get; set; }
    }

    public class DeleteTitleFromDeviceCommand
    {
        /// <summary>
        /// Deletes the title at TargetFilePath: for Protocol "MTP" relative to the storage root of
        /// device Id, else as given. A missing title is a failure.
        /// </summary>
        public string Process(string json)
        {
            try
            {
                DeleteTitleFromDeviceRequest request = JsonConvert.DeserializeObject<DeleteTitleFromDeviceRequest>(json);
                // Leading slashes are trimmed because Path.Combine returns its second argument
                // alone when that is rooted, so "\Audible\a.aax" would otherwise ignore the device
                // root.
                string path = request.Protocol == "MTP"
                    ? Path.Combine(StorageDevice.FromId(request.Id).Path, request.TargetFilePath.TrimStart('\\', '/'))
                    : request.TargetFilePath;
                // File.Delete does not throw for a file that is not there, so this check is what
                // turns an absent title into a Failure.
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("Title not found on the device: " + path, path);
                }

                File.Delete(path);
                return JsonConvert.SerializeObject(new DeleteTitleFromDeviceResponse() { Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new DeleteTitleFromDeviceResponse() { Error = ex.Message, Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Failure });
            }
        }
    }
}
