/*
 * Saves activation data received as JSON to a file and answers with a JSON Success or Failure
 * result, turning any exception into a Failure that carries its message.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace AudibleDevicesAppWin32.AudibleReadyDevices.SetActivationData
{
    public class SetActivationDataRequest
    {
        public byte[] ActivationData { get; set; }
        public string ActivationDataFilePath { get; set; }
    }

    public class SetActivationDataResponse
    {
        public enum SetActivationDataResult
        {
            Success,
            Failure
        }

        public string Error { get; set; }
        public SetActivationDataResult Result { get; set; }
    }

    public class SetActivationDataCommand
    {
        /// <summary>
        /// Writes the activation bytes to ActivationDataFilePath, creating its folder.
        /// </summary>
        public string Process(string json)
        {
            try
            {
                SetActivationDataRequest request = JsonConvert.DeserializeObject<SetActivationDataRequest>(json);
                // GetFullPath comes first so that a bare file name still yields a folder (the
                // current one) instead of an empty or null directory name. CreateDirectory does
                // nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.ActivationDataFilePath)));
                // Json.NET reads the byte array from a Base64 string. WriteAllBytes replaces any
                // existing file.
                File.WriteAllBytes(request.ActivationDataFilePath, request.ActivationData);
                return JsonConvert.SerializeObject(new SetActivationDataResponse() { Result = SetActivationDataResponse.SetActivationDataResult.Success });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new SetActivationDataResponse() { Error = ex.Message, Result = SetActivationDataResponse.SetActivationDataResult.Failure });
            }
        }
    }
}
