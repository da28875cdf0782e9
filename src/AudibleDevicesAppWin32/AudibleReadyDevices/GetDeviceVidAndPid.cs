/*
 * Looks up the vendor and product numbers of a connected portable device from part of its id.
 * DeviceId is matched against the ids Windows reports for portable devices, and the first hex
 * numbers after "vid_" and "pid_" in the matching id are returned. Any failure, from no matching
 * device to an id without those markers, comes back as Failure with the exception message.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Windows.Devices.Enumeration;

namespace AudibleDevicesAppWin32.AudibleReadyDevices.GetDeviceVidAndPid
{
    public class GetDeviceVidAndPidRequest
    {
        public string DeviceId { get; set; }
    }

    public class GetDeviceVidAndPidResponse
    {
        public enum GetDeviceVidAndPidResponseResult
        {
            Success,
            Failure
        }

        public int Vid { get; set; }
        public int Pid { get; set; }
        public string Error { get; set; }
        public GetDeviceVidAndPidResponseResult Result { get; set; }
    }

    public class GetDeviceVidAndPidCommand
    {
        /// <summary>
        /// Finds the connected device whose Id has DeviceId as one of its '#' parts (the part
        /// before any '&amp;') and reads the hex after "vid_" and "pid_" in that Id.
        /// </summary>
        public string Process(string json)
        {
            try
            {
                GetDeviceVidAndPidRequest request = JsonConvert.DeserializeObject<GetDeviceVidAndPidRequest>(json);
                // Process is not async, so the enumeration is waited on synchronously and blocks
                // the calling thread until the device list is ready.
                DeviceInformationCollection devices = DeviceInformation.FindAllAsync(DeviceClass.PortableDevice).GetAwaiter().GetResult();
                // For an id "a#vid_12ab&pid_34cd#XYZ", the '#' parts are "a", "vid_12ab&pid_34cd"
                // and "XYZ". Their text before '&' is "a", "vid_12ab" and "XYZ", so DeviceId "XYZ"
                // matches. When several devices match, the first one listed wins.
                DeviceInformation device = devices.FirstOrDefault(d => d.Id.Split('#').Any(part => part.Split('&')[0] == request.DeviceId));
                if (device == null)
                {
                    throw new Exception("No connected device has the id " + request.DeviceId);
                }

                return JsonConvert.SerializeObject(new GetDeviceVidAndPidResponse()
                {
                    Vid = ReadHex(device.Id, "vid_"),
                    Pid = ReadHex(device.Id, "pid_"),
                    Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Success
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new GetDeviceVidAndPidResponse() { Error = ex.Message, Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Failure });
            }
        }

        private static int ReadHex(string id, string name)
        {
            // IgnoreCase lets "VID_" match as well. The hex run is greedy, so "vid_12ab&" gives
            // 0x12AB = 4779. More than eight hex digits makes Convert.ToInt32 throw
            // OverflowException, which also ends as Failure.
            Match match = Regex.Match(id, name + "([0-9a-f]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new Exception("No " + name + " in device id " + id);
            }
            return Convert.ToInt32(match.Groups[1].Value, 16);
        }
    }
}
