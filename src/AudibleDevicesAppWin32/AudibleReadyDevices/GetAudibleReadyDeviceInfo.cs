/*
 * Answers a JSON request with the total size and free space of the drive behind each listed
 * storage path, plus the raw bytes of the activation file, as a JSON response. Every exception is
 * caught and returned as Failure with its message, whether it comes from parsing, a drive lookup
 * or the file read, so one bad path fails the whole answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace AudibleDevicesAppWin32.AudibleReadyDevices.GetAudibleReadyDeviceInfo
{
    public class GetAudibleReadyDeviceInfoRequest
    {
        public string ActivationDataFilePath { get; set; }
        public string AudibleFolderPath { get; set; }
        public List<string> DeviceStoragePathList { get; set; }
        public string Id { get; set; }
        public string PlaybackPositionFilesFolder { get; set; }
        public bool PlaybackPositionInBytes { get; set; }
    }

    public class GetAudibleReadyDeviceInfoResponse
    {
        public enum GetAudibleReadyDeviceInfoResult
        {
            Success,
            Failure
        }

        public AudibleReadyDeviceInfo DeviceInfo { get; set; }
        public string Error { get; set; }
        public GetAudibleReadyDeviceInfoResult Result { get; set; }
    }

    public class GetAudibleReadyDeviceInfoCommand
    {
        /// <summary>
        /// Reports the space of the drive holding each storage path, and the bytes of the
        /// activation file when ActivationDataFilePath names one.
        /// </summary>
        public string Process(string json)
        {
            try
            {
                GetAudibleReadyDeviceInfoRequest request = JsonConvert.DeserializeObject<GetAudibleReadyDeviceInfoRequest>(json);
                AudibleReadyDeviceInfo deviceInfo = new AudibleReadyDeviceInfo()
                {
                    StorageList = request.DeviceStoragePathList.Select(path =>
                    {
                        DriveInfo drive = new DriveInfo(path);
                        return new AudibleReadyDeviceStorageInfo() { Path = path, TotalSpace = drive.TotalSize, FreeSpace = drive.AvailableFreeSpace };
                    }).ToList(),
                    ActivationData = File.Exists(request.ActivationDataFilePath) ? File.ReadAllBytes(request.ActivationDataFilePath) : null
                };
                return JsonConvert.SerializeObject(new GetAudibleReadyDeviceInfoResponse() { DeviceInfo = deviceInfo, Result = GetAudibleReadyDeviceInfoResponse.GetAudibleReadyDeviceInfoResult.Success });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new GetAudibleReadyDeviceInfoResponse() { Error = ex.Message, Result = GetAudibleReadyDeviceInfoResponse.GetAudibleReadyDeviceInfoResult.Failure });
            }
        }
    }
}
