/*
 * Copies an audiobook or activation file onto a device and reports the outcome as JSON. Process
 * takes JSON and copies to the target path as given. ProcessMtpResponse and ProcessMTPActivation
 * take an already parsed request and place the target under the storage root of the MTP device
 * named by Id. All three run their work inside Respond, which turns any exception into a Failure
 * response with its message.
 */
using System;
using System.IO;
using Audible.Common;
using Newtonsoft.Json;
using Windows.Devices.Portable;

namespace AudibleDevicesAppWin32.AudibleReadyDevices.TransferFileToDevice
{
    public class TransferFileToDeviceRequest
    {
        public string Protocol { get; set; }
        public int IdVendor { get; set; }
        public int IdProduct { get; set; }
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string SourceFilePath { get; set; }
        public string TargetFilePath { get; set; }
        public long Position { get; set; }
        public TimeSpan Duration { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Asin { get; set; }
    }

    public class TransferFileToDeviceResponse
    {
        public enum TransferFileToDeviceResult
        {
            Success,
            Failure
        }

        public string Error { get; set; }
        public TransferFileToDeviceResult Result { get; set; }
    }

    public class TransferFileToDeviceCommand
    {
        /// <summary>
        /// Copies the title to TargetFilePath on a mass-storage device, replacing an older copy.
        /// Duration is read as whole minutes.
        /// </summary>
        public string Process(string json)
        {
            return Respond(() =>
            {
                // Parsing runs inside the Respond lambda, so malformed JSON also ends as a Failure
                // response rather than an exception thrown to the caller.
                TransferFileToDeviceRequest request = JsonConvert.DeserializeObject<TransferFileToDeviceRequest>(json, new DurationConverter());
                Copy(request.SourceFilePath, request.TargetFilePath);
            });
        }

        /// <summary>
        /// Copies the title into the storage of MTP device Id, at TargetFilePath relative to its root.
        /// </summary>
        public string ProcessMtpResponse(TransferFileToDeviceRequest request)
        {
            // StorageDevice.FromId is called inside the lambda, so its errors become Failure too.
            // Leading separators are trimmed because Path.Combine drops the device root when its
            // second part is rooted.
            return Respond(() => Copy(request.SourceFilePath, Path.Combine(StorageDevice.FromId(request.Id).Path, request.TargetFilePath.TrimStart('\\', '/'))));
        }

        /// <summary>
        /// Puts the activation file on MTP device Id, at TargetFilePath relative to its root.
        /// </summary>
        public string ProcessMTPActivation(TransferFileToDeviceRequest request)
        {
            return ProcessMtpResponse(request);
        }

        private static void Copy(string sourceFilePath, string targetFilePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilePath)));
            // Overwrite is true so an older copy is replaced. The target folder is created first
            // because File.Copy does not create missing folders.
            File.Copy(sourceFilePath, targetFilePath, true);
        }

        private static string Respond(Action transfer)
        {
            try
            {
                transfer();
                return JsonConvert.SerializeObject(new TransferFileToDeviceResponse() { Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Success });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new TransferFileToDeviceResponse() { Error = ex.Message, Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failure });
            }
        }
    }
}
