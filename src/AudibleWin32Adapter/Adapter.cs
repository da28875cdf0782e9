using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Portable;
using Windows.Storage;
using Windows.Web.Http;
using AudibleDevicesAppWin32.AudibleReadyDevices.DeleteTitleFromDevice;
using AudibleDevicesAppWin32.AudibleReadyDevices.GetAudibleReadyDeviceInfo;
using AudibleDevicesAppWin32.AudibleReadyDevices.GetDeviceVidAndPid;
using AudibleDevicesAppWin32.AudibleReadyDevices.SetActivationData;
using AudibleDevicesAppWin32.AudibleReadyDevices.TransferFileToDevice;
using Newtonsoft.Json;
using Audible.Activation;
using Audible.Common;

namespace AudibleWin32Adapter
{
    /// <summary>
    /// Represents an Edge Adapter
    /// </summary>
    public class Adapter
    {
        /// <summary>
        /// Retrieves device path information for an Audible Ready device
        /// </summary>
        /// <param name="task">Empty object parameter</param>
        /// <returns>Device path information as a string</returns>
        public async Task<object> GetDevicePathInformation(object task)
        {
            try
            {
                // Enumerated fresh on every call, so the device at index 2 can change as devices
                // connect or disconnect. Fewer than three devices throws.
                var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.PortableDevice);

                // Device path of selected device is in index [2]
                if (deviceInfoCollection == null || deviceInfoCollection.Count < 3)
                {
                    throw new Exception("Insufficient devices found");
                }

                StorageFolder storageForDevice = StorageDevice.FromId(deviceInfoCollection[2].Id);

                if (storageForDevice == null)
                {
                    throw new Exception("Unable to get storage for device");
                }

                return storageForDevice.Path;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get device path information: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Transfers an audio title and associated metadata to an Audible Ready device
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for the TransferFileToDevice command</param>
        /// <returns>TransferFileToDeviceResponse as a string</returns>
        public async Task<object> TransferContent(object task)
        {
            TransferFileToDeviceCommand transferFileToDeviceCommand = new TransferFileToDeviceCommand();
            TransferFileToDeviceRequest req = JsonConvert.DeserializeObject<TransferFileToDeviceRequest>((string)task, new JsonSerializerSettings { 
                Converters = { new DurationConverter() }
            });
            try
            {
                string response;
                // Equals is ordinal and case-sensitive, so only the exact value "MTP" selects this
                // branch. Anything else, including "mtp", takes the mass-storage path, and a null
                // Protocol throws.
                if (req.Protocol.Equals("MTP"))
                {
                    // In MTP case, the device IdVendor and IdProduct has to be checked as if it's an MSC, because Audible retrieves the content as if it's MSC too.
                    // Sadly Audible App doesn't have any way of separating MSC and MTP. It's either Audible App works on both case or any of them.
                    // Therefore, the logic is moved to right after Audible UI.
                    string deviceId = (string)await GetMTPDeviceId(req.IdVendor, req.IdProduct);
                    string productId = GetMTPId(deviceId);

                    // The MTP request is rebuilt field by field with the enumerated device ID and
                    // the segment from GetMTPId. Protocol, IdVendor and IdProduct are not carried
                    // over.
                    TransferFileToDeviceRequest deviceRequest = new TransferFileToDeviceRequest()
                    {
                        TargetFilePath = req.TargetFilePath,
                        SourceFilePath = req.SourceFilePath,
                        Id = deviceId,
                        ProductId = productId,
                        Position = req.Position,
                        Duration = req.Duration,
                        Title = req.Title,
                        Author = req.Author,
                        Asin = req.Asin
                    };

                    response = await Task.Run(() =>
                    {
                        return transferFileToDeviceCommand.ProcessMtpResponse(deviceRequest);
                    });
                }
                else
                {
                    response = await Task.Run(() =>
                    {
                        // The mass-storage path hands the caller's JSON to the command unchanged.
                        return transferFileToDeviceCommand.Process((string)task);
                    });
                }

                TransferFileToDeviceResponse transferFileToDeviceResponse = JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(response);
                // Fails on either a non-empty Error or a non-Success result. When Error is null,
                // the message falls back to the Result name.
                if (!string.IsNullOrEmpty(transferFileToDeviceResponse.Error) || !transferFileToDeviceResponse.Result.Equals(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success))
                {
                    throw new Exception("Transfer content failed: " + (transferFileToDeviceResponse.Error ?? transferFileToDeviceResponse.Result.ToString()));
                }

                return transferFileToDeviceResponse;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Deletes the titles from an Audible Ready device
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for the DeleteContentFromDevice command.</param>
        /// <returns>DeleteContentFromDeviceResponse as a string</returns>
        public async Task<object> DeleteContent(object task)
        {
            try
            {
                // Prepare for delete contents
                DeleteTitleFromDeviceCommand deleteTitleFromDeviceCommand = new DeleteTitleFromDeviceCommand();
                DeleteTitleFromDeviceRequest req = JsonConvert.DeserializeObject<DeleteTitleFromDeviceRequest>((string)task);

                string response;
                // Same exact-match "MTP" rule as in TransferContent.
                if (req.Protocol.Equals("MTP"))
                {
                    string deviceId = (string)await GetMTPDeviceId(req.VendorId, req.ProductId);
                    // Only Id is replaced before re-serialising, so the command sees the caller's
                    // other fields plus the enumerated device ID.
                    req.Id = deviceId;

                    response = await Task.Run(() =>
                    {
                        return deleteTitleFromDeviceCommand.Process(JsonConvert.SerializeObject(req));
                    });
                }
                else
                {
                    response = await Task.Run(() =>
                    {
                        // The mass-storage path passes the caller's JSON unchanged.
                        return deleteTitleFromDeviceCommand.Process((string)task);
                    });
                }

                DeleteTitleFromDeviceResponse deleteTitleFromDeviceResponse = JsonConvert.DeserializeObject<DeleteTitleFromDeviceResponse>(response);
                if (!string.IsNullOrEmpty(deleteTitleFromDeviceResponse.Error) || !deleteTitleFromDeviceResponse.Result.Equals(DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success))
                {
                    throw new Exception("Delete content failed: " + (deleteTitleFromDeviceResponse.Error ?? deleteTitleFromDeviceResponse.Result.ToString()));
                }

                return deleteTitleFromDeviceResponse;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to delete the content from the device.", ex);
            }
        }

        /// <summary>
        /// Retrieves device activation data and activates the device
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for 
        ///                    getting the activation data</param>
        /// <returns>SetActivationDataResponse as a string</returns>
        public async Task<object> SetActivation(object task)
        {
            try
            {
                ActivationRequest activationRequest = JsonConvert.DeserializeObject<ActivationRequest>((string)task);
                byte[] activationdata = await ActivateDeviceWithUrl("https://www.audible.com/license/licenseForCustomerToken?customer_token=" + activationRequest.playerId);
                
                // Validate that the activation data is not null
                if (activationdata == null)
                {
                    // A null body aborts before parsing, so the parser never receives null.
                    throw new Exception("Failed to retrieve activation data from server");
                }
                
                CActivationResponseDataParser cActivationResponseDataParser = new CActivationResponseDataParser(activationdata);
                byte[] activation = cActivationResponseDataParser.process();
                
                if (activation == null)
                {
                    throw new Exception("Unable to activate the device. Activation Data is null.");
                }

                // Same exact-match "MTP" rule. The licence is fetched and parsed first, so the
                // server call happens even if no MTP device is found afterwards.
                if (activationRequest.protocol.Equals("MTP"))
                {
                    string deviceId = (string)await GetMTPDeviceId(activationRequest.vendorId, activationRequest.productId);

                    try
                    {
                        TransferFileToDeviceCommand transferFileToDeviceCommand = new TransferFileToDeviceCommand();
                        string defaultPathForTemporaryStorage = Path.GetTempPath();
                        string activationFilePath = Path.Combine(defaultPathForTemporaryStorage, "AudibleActivation.sys");

                        // File.Create truncates any leftover file of the same name. Attributes are
                        // reset to Normal before the bytes are written.
                        File.Create(activationFilePath).Close();

                        if (File.Exists(activationFilePath))
                        {
                            File.SetAttributes(activationFilePath, FileAttributes.Normal);
                            File.WriteAllBytes(activationFilePath, activation);
                        }

                        TransferFileToDeviceRequest deviceRequest = new TransferFileToDeviceRequest()
                        {
                            TargetFilePath = activationRequest.targetFilePath,
                            SourceFilePath = activationFilePath,
                            Id = deviceId
                        };

                        string response = await Task.Run(() =>
                        {
                            return transferFileToDeviceCommand.ProcessMTPActivation(deviceRequest);
                        });

                        TransferFileToDeviceResponse transferFileToDeviceResponse = JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(response);

                        // Delete the activation file
                        if (File.Exists(activationFilePath))
                        {
                            // Deleted before the result is checked, so a failed transfer result
                            // still removes the file.
                            File.Delete(activationFilePath);
                        }

                        if (string.IsNullOrEmpty(transferFileToDeviceResponse.Error) && transferFileToDeviceResponse.Result.Equals(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success))
                        {
                            return transferFileToDeviceResponse;
                        }
                        else
                        {
                            throw new Exception("MTP Activation failed: " + (transferFileToDeviceResponse.Error ?? transferFileToDeviceResponse.Result.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure in this block is rewrapped here and then again by the
                        // outer catch, including a non-Success transfer result. The original
                        // message ends up two InnerException levels down.
                        throw new Exception("Error while creating activation file.", ex);
                    }
                }
                else
                {
                    SetActivationDataRequest request = new SetActivationDataRequest
                    {
                        ActivationData = activation,
                        ActivationDataFilePath = activationRequest.storageRoot + "\\" + activationRequest.activationFolder + "\\" + activationRequest.activationFile
                    };

                    SetActivationDataCommand setActivationDataCommand = new SetActivationDataCommand();

                    SetActivationDataResponse setActivationDataResponse = JsonConvert.DeserializeObject<SetActivationDataResponse>(await Task.Run(() =>
                    {
                        return setActivationDataCommand.Process(JsonConvert.SerializeObject(request));
                    }));

                    if (!string.IsNullOrEmpty(setActivationDataResponse.Error) || !setActivationDataResponse.Result.Equals(SetActivationDataResponse.SetActivationDataResult.Success))
                    {
                        throw new Exception("MSC Activation failed: " + setActivationDataResponse.Error);
                    }
                    return setActivationDataResponse;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to activate the device.", ex);
            }
        }

        /// <summary>
        /// Retrieves device VID and PID information
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for 
        ///                    GetDevice VID and PID command</param>
        /// <returns>GetDeviceVidAndPidResponse as a string</returns>
        public async Task<object> GetDeviceVidAndPid(object task)
        {
            try
            {
                GetDeviceVidAndPidCommand command = new GetDeviceVidAndPidCommand();
                GetDeviceVidAndPidResponse response = JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(await Task.Run(() =>
                {
                    return command.Process((string)task);
                }));

                // On failure only Error goes into the message, so a non-Success result with an
                // empty Error leaves just the prefix.
                if (!string.IsNullOrEmpty(response.Error) || !response.Result.Equals(GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Success))
                {
                    throw new Exception("Get device VID/PID failed: " + response.Error);
                }

                return response;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device VID/PID: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Retrieves information about Audible Ready devices
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for 
        ///                    GetAudibleReadyDeviceInfo command.</param>
        /// <returns>GetAudibleReadyDeviceInfoResponse as a string</returns>
        public async Task<object> GetAudibleReadyDeviceInformation(object task)
        {
            try
            {
                GetAudibleReadyDeviceInfoCommand command = new GetAudibleReadyDeviceInfoCommand();
                GetAudibleReadyDeviceInfoResponse response = JsonConvert.DeserializeObject<GetAudibleReadyDeviceInfoResponse>(await Task.Run(() =>
                {
                    return command.Process((string)task);
                }));

                // Same check as the other commands: a non-empty Error or a non-Success result both
                // count as failure.
                if (!string.IsNullOrEmpty(response.Error) || !response.Result.Equals(GetAudibleReadyDeviceInfoResponse.GetAudibleReadyDeviceInfoResult.Success))
                {
                    throw new Exception("Failed to get Audible Ready device information: " + response.Error);
                }

                return response;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Audible Ready device information: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Retrieves an MTP device ID
        /// </summary>
        /// <param name="vendorId">The VendorID of the MTP device.</param>
        /// <param name="productId">The ProductID of the MTP device.</param>
        /// <returns>MTP Device Id as a string</returns>
        public async Task<object> GetMTPDeviceId(int vendorId, int productId)
        {
            try
            {
                var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.PortableDevice);
                System.Collections.ArrayList deviceIds = new System.Collections.ArrayList();
                // Enumerates once, with no retry. The supported-device test uses only the
                // arguments, so for an unsupported VID/PID pair no ID can match and the method
                // always throws with every enumerated ID listed.
                foreach (DeviceInformation deviceInfo in deviceInfoCollection)
                {
                    // Collect all device IDs to use in exception summary if no device ID with '#' is usable by Audible.
                    deviceIds.Add(deviceInfo.Id);

                    // Different MTP devices have different IDs, however they split the device Ids by # sign.
                    // Due to they have different Device Ids, the other factors has to be used to determine the MTP device.
                    if (deviceInfo.Id.Contains("#") && isSupportedMTPDevice(vendorId, productId))
                    {
                        // Some MTP devices have their product Id and vendor Ids included properly.
                        if (isSameProductIdAndVendorId(vendorId, productId, deviceInfo.Id))
                        {
                            // The first matching ID wins, in enumeration order.
                            return deviceInfo.Id;
                        }
                    }
                }

                // Format the Id array list to the exception message
                string allDeviceIdsAsString = string.Join(" || ", deviceIds.ToArray());

                throw new Exception("Unable to find a valid MTP Device Id with (#) in it DeviceIds: " + allDeviceIdsAsString);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get MTP device ID: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Retrieves the device information for an MSC device
        /// </summary>
        /// <param name="task">The input to the task. In this case, the input parameter is used for the device request.</param>
        /// <returns>DeviceResponse as an Object</returns>
        public async Task<object> GetDeviceInformation(object task)
        {
            try
            {
                DeviceRequest deviceRequest = JsonConvert.DeserializeObject<DeviceRequest>((string)task);
                DeviceInformationCollection deviceInfoCollection = null;
                                                
                ArrayList deviceIds = new ArrayList();
                
                // Wait 0.1 seconds between attempts
                var maxAttempts = 10;
                // Any exception from the per-device lookups leaves this loop at once and is
                // wrapped by the outer catch. Only an empty or non-matching enumeration is
                // retried. The 100 ms wait also follows the last attempt, so a miss costs at least
                // 10 × 100 ms = 1 s on top of the enumeration time.
                for(var attemptCount = 0; attemptCount < maxAttempts; attemptCount++)
                {
                    deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.PortableDevice);
                    deviceIds.Clear();
                    foreach (DeviceInformation deviceInfo in deviceInfoCollection)
                    {
                        deviceIds.Add(deviceInfo.Id);
                        // IDs without '#' are skipped for both connection types.
                        if (deviceInfo.Id.Contains("#"))
                        {
                            // first check if the device is an MTP connection
                            if (isSupportedMTPDevice(deviceRequest.vendorId, deviceRequest.productId)) {
                                if (!isSameProductIdAndVendorId(deviceRequest.vendorId, deviceRequest.productId, deviceInfo.Id)) {
                                    continue;
                                }

                                var deviceResponseMTP = await GetDeviceInformationMTP(deviceInfo, deviceRequest.vendorId);
                                if (deviceResponseMTP != null)
                                {
                                    return deviceResponseMTP;
                                }
                                
                                // continue trying to establish a connection
                                continue;
                            }

                            // in all other cases, try to get a response for possible MSC device
                            var deviceResponse = await GetDeviceInformationMSC(deviceInfo, deviceRequest);
                            // Null means the device is not a mass-storage drive, has no folder, or
                            // reported a different VID/PID than requested, so the scan moves on.
                            if (deviceResponse != null)
                            {
                                return deviceResponse;
                            }
                        }
                    }
                    await Task.Delay(100);
                }

                ArrayList wpdIdsSummary = new ArrayList();
                foreach (DeviceInformation deviceInfo in deviceInfoCollection)
                {
                    wpdIdsSummary.Add(string.Format("[{0} | hasHash={1}]", deviceInfo.Id, deviceInfo.Id.Contains("#")));
                }

                string wpdSummary =
                    string.Format("[WPD enumeration] requested VID=0x{0:x4} PID=0x{1:x4}; ", deviceRequest.vendorId, deviceRequest.productId) +
                    string.Format("deviceCount={0}; devices={1}", deviceInfoCollection.Count, string.Join(" || ", wpdIdsSummary.ToArray()));

                throw new Exception(string.Format("Unable to find device information after {0} attempts. {1}", maxAttempts, wpdSummary));
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device information: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Verify if the given VendorID and ProductID is a supported MTP device.
        /// </summary>
        /// <param name="vendorId">The VendorID of the given MTP device.</param>
        /// <param name="productId">The ProductID of the given MTP device.</param>
        /// <returns>Is the given device deemed a valid MTP device by Audible.</returns>
        private bool isSupportedMTPDevice(int vendorId, int productId)
        {
            // Audible only support certain devices for their MTP device
            List<KeyValuePair<string, string>> supportedMTPDevice = new List<KeyValuePair<string, string>>();
            // Key holds the product ID and Value holds the vendor ID. That is the order the
            // comparison below reads them in.
            supportedMTPDevice.Add(new KeyValuePair<string, string>("0xc150", "0x1c71"));

            foreach (KeyValuePair<string, string> mtpDevice in supportedMTPDevice)
            {
                // Both IDs are turned into lowercase hex with no leading zeros and then compared
                // as strings, so each entry must be written the same way. For example, product ID
                // 0x06c3 becomes "0x6c3", and a key written as "0x06c3" would never match.
                string productIdForComparison = "0x" + System.Convert.ToString(productId, 16);
                string vendorIdForComparison = "0x" + System.Convert.ToString(vendorId, 16);
                if (mtpDevice.Key.Equals(productIdForComparison) && mtpDevice.Value.Equals(vendorIdForComparison))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Verify if the given VendorID and ProductID is the same for a given Device Id.
        /// </summary>
        /// <param name="vendorId">The VendorID of the given MTP device.</param>
        /// <param name="productId">The ProductID of the given MTP device.</param>
        /// <param name="deviceId">The Device Id to check against.</param>
        /// <returns>Does the given device ids share the same Vendor Id and Product Id.</returns>
        private bool isSameProductIdAndVendorId(int vendorId, int productId, string deviceId)
        {
            // Sample1:  \\?\usb#vid_054c&pid_06c3&rev_0112&mi_00#6&7b42981&0&0000#{e595e9fe-4a77-4aa3-bb72-fbb2de330c22}\mtp
            // Sample2:  \\?\usb#vid_054c&pid_0605&rev_0217#095ef1ecb0bc8e0e030f049e033d018e062f0208071406a4&0#{e595e9fe-4a77-4aa3-bb72-fbb2de330c22}
            // Sample3:  \\?\usb#vid_054c&pid_06c3&mi_00#7&161b4553&2&0000#{e595e9fe-4a77-4aa3-bb72-fbb2de330c22}\mtp
            string[] deviceIdParts = deviceId.Split('#');
            for (int i = 0; i < deviceIdParts.Length; i++)
            {
                // Only the first segment that contains both markers is examined. Its first '&'
                // field is read as the VID and its second as the PID, so
                // "vid_1a2b&pid_3c4d&rev_0112" gives "1a2b" and "3c4d". The match ignores case. A
                // segment without '&' or '_' throws IndexOutOfRangeException.
                if (deviceIdParts[i].Contains("VID", StringComparison.OrdinalIgnoreCase) && deviceIdParts[i].Contains("PID", StringComparison.OrdinalIgnoreCase))
                {
                    string deviceIdVid = deviceIdParts[i].Split('&')[0];
                    string deviceIdPid = deviceIdParts[i].Split('&')[1];
                    string deviceIdVendorId = deviceIdVid.Split('_')[1];
                    return deviceIdPid.Split('_')[1].Equals(System.Convert.ToString(productId, 16), StringComparison.CurrentCultureIgnoreCase) && deviceIdVendorId.Equals(System.Convert.ToString(vendorId, 16), StringComparison.CurrentCultureIgnoreCase);
                }
            }

            // Also false when no segment contains both markers.
            return false;
        }

        /// <summary>
        /// Retrieves activation data from Audible server
        /// </summary>
        /// <param name="url">URL to the licenseForCustomerToken</param>
        /// <returns>Activation data in byte</returns>
        private static async Task<byte[]> ActivateDeviceWithUrl(string url)
        {
            RequestHelper.HttpRequestParameters parameter = new RequestHelper.HttpRequestParameters()
            {
                Url = url.Replace("itms://", "https://"),
                Method = HttpMethod.Get,
                Name = "licenseForCustomerToken",
                Authenticated = false
            };
            HttpResponseMessage message = await RequestHelper.SendRequestWithRetry(parameter);

            return await RequestHelper.ReadByteResponse(message);
        }

        /// <summary>
        /// Retrieve the Id of the Device. Useful for creating MTP Id.
        /// </summary>
        /// <param name="id">The current Id to be processed.</param>
        /// <returns>The deviceId as string.</returns>
        private static string GetMTPId(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new Exception("Given Id is either null or whitespace. Id: " + id);
                }
                else
                {
                    // Windows Devices Id follows the format
                    // \\?\usb#vid_04e8&pid_6860#HT65K0303820#{6ac27878-a6fa-4155-ba85-f98f491d4f33}
                    string[] splittedDeviceId = id.Split('#');
                    // Returns the first '#' segment that contains '-' and holds neither "VID" nor
                    // "PID" (both checks are case-sensitive). The last segment is never returned;
                    // in the sampled format it holds the interface GUID.
                    for (int x = 0; x < splittedDeviceId.Length; x++)
                    {
                        // Select the part containing a '-' that is not the VID/PID part.
                        if (splittedDeviceId[x].Contains("-") &&
                            !splittedDeviceId[x].Contains("VID") &&
                            !splittedDeviceId[x].Contains("PID"))
                        {
                            if (x < splittedDeviceId.Length - 1)
                            {
                                return splittedDeviceId[x];
                            }
                        }
                    }

                    throw new Exception("Cannot parse the given MTP deviceId, Id: " + id);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot get MTP deviceId, Id: " + id, ex);
            }
        }

        /// <summary>
        /// Retrieve the Id of the Device without '-'. Useful for creating Activation bytes for Mtp.
        /// </summary>
        /// <param name="id">The current Id to be processed.</param>
        /// <returns>The deviceId as string.</returns>
        private static string GetMTPIdWithoutDash(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new Exception("Given Id to remove dash is either null or whitespace. Id: " + id);
                }
                else
                {
                    // Dashes are removed only after extraction, so this fails exactly when
                    // GetMTPId fails, with one more wrapping layer.
                    return GetMTPId(id).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot get MTP deviceId without dash, Id: " + id, ex);
            }
        }

        /// <summary>
        /// Helper to isolate one piece of the string between the name passed and the next
        /// hash or ampersand value.
        /// </summary>
        /// <returns>A substring without hashes or ampersands.</returns>
        private static string GetIdSubstring(string id, string name)
        {
            // IndexOf(string) is case- and culture-sensitive, so "ven_" does not find "Ven_". For
            // example, ("Disk&Ven_ABC&Prod_X", "Ven_") returns "ABC", and a name at the very end
            // returns the rest of the string.
            int start = id.IndexOf(name);
            if (start == -1)
            {
                return null;
            }

            // Skip the name
            start += name.Length;

            // Find either the start of the next ampersand, hash, or end of string.
            int end = id.IndexOfAny(new[] { '#', '&' }, start);

            // Found nothing?
            if (end == -1)
            {
                // String is embedded or has format issues
                return id.Substring(start);
            }
            else
            {
                // Grab our string without the ending character
                return id.Substring(start, end - start);
            }
        }

        /// <summary>
        /// Retrieve activation Id of the Device.
        /// </summary>
        /// <param name="deviceId">The deviceId which is processed from Device.Id.</param>
        /// <param name="useSerialNumberConversion">if a conversion of serial number is desired.</param>
        /// <returns>byte value of the deviceId.</returns>
        private byte[] GetActivationId(string deviceId, bool useSerialNumberConversion)
        {
            // In conversion mode the length is fixed at 16 hex characters, which means at most 8
            // parsed bytes. Otherwise it is the character count, at most the 16-byte buffer.
            int length = useSerialNumberConversion ? 16 : Math.Min(deviceId.ToCharArray().Length, 16);

            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException(deviceId);
            }

            try
            {
                // the fixed length identifier sent to the player
                byte[] activationBytes = new byte[16];

                if (!useSerialNumberConversion)
                {
                    // pad the array with the deviceID bytes
                    System.Array.Copy(Encoding.ASCII.GetBytes(deviceId), 0, activationBytes, 0, length);
                }
                else if (deviceId.ToCharArray().Length < 16)
                {
                    // Each pair of hex digits becomes one byte: "0A1B" gives 0x0A, 0x1B and
                    // fourteen zero bytes. An odd trailing digit is dropped. A non-hex pair throws
                    // FormatException, which the catch below wraps.
                    for (int i = 0; i < deviceId.ToCharArray().Length / 2; i++)
                    {
                        activationBytes[i] = System.Convert.ToByte((deviceId.Substring(i * 2, 2)), 16);
                    }
                }
                else
                {
                    // IDs of 16 or more characters use only their first 16, which fill bytes 0 to
                    // 7. Bytes 8 to 15 stay zero.
                    for (int i = 0; i < length / 2; i++)
                    {
                        activationBytes[i] = System.Convert.ToByte((deviceId.Substring(i * 2, 2)), 16);
                    }
                }

                // Always 16 bytes long, zero-filled after the copied or parsed part.
                return activationBytes;
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot get activation, Id: " + deviceId + ".", ex);
            }
        }

        /// <summary>
        /// Retrieve the MSC Device Information.
        /// </summary>
        /// <param name="device">The Windows Device Information Object</param>
        /// <returns>DeviceResponse as an Object</returns>
        private async Task<object> GetDeviceInformationMSC(DeviceInformation device, DeviceRequest deviceRequest)
        {
            try
            {
                // A device with no "Ven_" segment, such as a phone, is not a mass-storage drive,
                // so the search moves on to the next device.
                if (!device.Id.Contains("Ven_"))
                {
                    return null;
                }

                string deviceId = GetDeviceId(device);
                StorageFolder storageForDevice = StorageDevice.FromId(device.Id);
                DevicePathResolver pathResolver = new DevicePathResolver();
                string devicePath = pathResolver.GetDevicePath(device, storageForDevice);
                
                // Checked before any command runs: a device whose path does not exist is passed
                // over, and the search moves on to the next device.
                if (!Directory.Exists(devicePath))
                {
                    return null;
                }
                
                GetDeviceVidAndPidCommand getDeviceVidAndPidCommand = new GetDeviceVidAndPidCommand();
                GetDeviceVidAndPidRequest getDeviceVidAndPidRequest = new GetDeviceVidAndPidRequest()
                {
                    DeviceId = deviceId
                };
                string getDeviceVidAndPidResponseAsString = getDeviceVidAndPidCommand.Process(JsonConvert.SerializeObject(getDeviceVidAndPidRequest));
                var getDeviceVidAndPidResponse = JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(getDeviceVidAndPidResponseAsString);

                // The Audible folder and the playback-position folder are both the home folder
                // under the device root. Id and the activation path stay empty.
                string requestAsString = JsonConvert.SerializeObject(new GetAudibleReadyDeviceInfoRequest()
                {
                    ActivationDataFilePath = "",
                    AudibleFolderPath = Path.Combine(devicePath, deviceRequest.audibleHomeFolder),
                    DeviceStoragePathList = new List<string>() { devicePath },
                    Id = "",
                    PlaybackPositionFilesFolder = Path.Combine(devicePath, deviceRequest.audibleHomeFolder),
                    PlaybackPositionInBytes = false
                });
                GetAudibleReadyDeviceInfoCommand getAudibleReadyDeviceInfoCommand = new GetAudibleReadyDeviceInfoCommand();
                
                try
                {
                    string responseAsString = getAudibleReadyDeviceInfoCommand.Process(requestAsString);
                    if (string.IsNullOrEmpty(responseAsString))
                    {
                        throw new Exception("Device info command returned null response");
                    }
                    
                    GetAudibleReadyDeviceInfoResponse getAudibleReadyDeviceInfoResponse = JsonConvert.DeserializeObject<GetAudibleReadyDeviceInfoResponse>(responseAsString);
                    if (getAudibleReadyDeviceInfoResponse == null)
                    {
                        throw new Exception("Failed to deserialize device info response");
                    }

                    
                    // A response is built only when the drive reports the requested VID and PID.
                    // Otherwise the method returns null.
                    if (deviceRequest.productId == getDeviceVidAndPidResponse.Pid && deviceRequest.vendorId == getDeviceVidAndPidResponse.Vid)
                    {
                        int[] vendorIds = new int[] { 0x0EF8, 0xC1CA };
                        // The device Id is not used as an activation bytes for any device.
                        // This method tries to retrieve the Id of connected Audible Ready Device.
                        // Based on current testing with NW-A45 (vendorId 1272) and Simply Refreshing device (vendorId 49610).
                        bool useSerialNumberConversion = !Array.Exists(vendorIds, vid => vid == deviceRequest.vendorId);
                        // Vendors in the list get their ID's ASCII bytes. Every other vendor gets
                        // the ID parsed as pairs of hex digits.
                        byte[] deviceIdByteArray = GetActivationId(deviceId, useSerialNumberConversion);
                        // The 16-byte ID goes into a 20-byte buffer, so the last 4 bytes are
                        // always zero. 20 bytes encode to 28 Base64 characters ending in one "=".
                        byte[] activationBytes = new byte[20];
                        Array.Copy(deviceIdByteArray, activationBytes, deviceIdByteArray.Length);
                        // This is standard Base64, not the URL-safe variant, so '+', '/' and the
                        // trailing '=' all need the percent-escaping that follows ('=' becomes
                        // %3D).
                        string activation = System.Convert.ToBase64String(activationBytes);

                        // Encode the activation bytes to a Base64 UrlEncoded string, So Audible can recognize symbols like '/' to convert back to bytes
                        string activationId_urlEncoded = Uri.EscapeDataString(activation);

                        StorageFolder storageForPath = await StorageFolder.GetFolderFromPathAsync(devicePath);

                        DeviceResponse deviceResponse = new DeviceResponse(deviceId, activationId_urlEncoded, getAudibleReadyDeviceInfoResponse, getDeviceVidAndPidResponse, storageForPath);
                        return deviceResponse;
                    }

                    getAudibleReadyDeviceInfoResponse = null;
                }
                catch (Exception e)
                {
                    throw e;
                }
                
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Retrieve the MTP Device Information.
        /// </summary>
        /// <param name="device">The Windows Device Information Object</param>
        /// <returns>DeviceResponse as an Object</returns>
        private Task<object> GetDeviceInformationMTP(DeviceInformation device, int vendorId)
        {
            // This method is not async. All work runs synchronously on the caller's thread, and
            // errors are thrown before any task exists, so they reach the caller's try directly.
            GetDeviceVidAndPidCommand getDeviceVidAndPidCommand = new GetDeviceVidAndPidCommand();
            GetAudibleReadyDeviceInfoCommand getAudibleReadyDeviceInfoCommand = new GetAudibleReadyDeviceInfoCommand();

            // MTP uses another method for retrieving deviceId, there might be more ways to improve this
            string deviceMTPId = GetMTPId(device.Id);
            StorageFolder storageForDevice = StorageDevice.FromId(device.Id);
            
            GetDeviceVidAndPidRequest getDeviceVidAndPidRequest = new GetDeviceVidAndPidRequest()
            {
                DeviceId = deviceMTPId
            };
            
            string getDeviceVidAndPidResponseAsString = getDeviceVidAndPidCommand.Process(JsonConvert.SerializeObject(getDeviceVidAndPidRequest));
            var getDeviceVidAndPidResponse = JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(getDeviceVidAndPidResponseAsString);

            // Unlike the mass-storage path, the full Windows ID is passed as Id and the folder
            // paths are left empty.
            GetAudibleReadyDeviceInfoRequest getAudibleReadyDeviceInfoRequest = new GetAudibleReadyDeviceInfoRequest()
            {
                ActivationDataFilePath = "",
                AudibleFolderPath = "",
                DeviceStoragePathList = new List<string>() { storageForDevice.Path },
                Id = device.Id,
                PlaybackPositionFilesFolder = "",
                PlaybackPositionInBytes = false
            };

            string getAudibleReadyDeviceInfoRequestAsString = JsonConvert.SerializeObject(getAudibleReadyDeviceInfoRequest);
            string getAudibleReadyDeviceInfoResponseAsString = getAudibleReadyDeviceInfoCommand.Process(getAudibleReadyDeviceInfoRequestAsString);
            var getAudibleReadyDeviceInfoResponse = JsonConvert.DeserializeObject<GetAudibleReadyDeviceInfoResponse>(getAudibleReadyDeviceInfoResponseAsString);

            // The device Id is not used as an activation bytes for any device.
            // This method tries to retrieve the Id of connected Audible Ready Device.
            // Based on current testing with NW-A45 (vendorId 1272) and Simply Refreshing device (vendorId 49610).
            int[] vendorIds = new int[] { 0x0EF8, 0xC1CA };
            bool useSerialNumberConversion = !Array.Exists(vendorIds, vid => vid == vendorId);
            // The activation bytes come from the dash-free ID, while the response carries the
            // dashed ID from GetMTPId.
            string deviceIdWithoutDash = GetMTPIdWithoutDash(device.Id);
            byte[] deviceIdByteArray = GetActivationId(deviceIdWithoutDash, useSerialNumberConversion);
            byte[] activationBytes = new byte[20];
            Array.Copy(deviceIdByteArray, activationBytes, deviceIdByteArray.Length);
            string activation = System.Convert.ToBase64String(activationBytes);

            // Encode the activation bytes to a Base64 UrlEncoded string, So Audible can recognize symbols like '/' to convert back to bytes
            string activationId_urlEncoded = Uri.EscapeDataString(activation);

            DeviceResponse deviceResponse = new DeviceResponse(deviceMTPId, activationId_urlEncoded, getAudibleReadyDeviceInfoResponse, getDeviceVidAndPidResponse, storageForDevice);
            return Task.FromResult<object>(deviceResponse);
        }

        /// <summary>
        /// Retrieves device storage information
        /// </summary>
        /// <param name="task">The index of the device, as a string</param>
        /// <returns>Device storage information as a string</returns>
        public async Task<object> GetDeviceStorageInformation(object task)
        {
            try
            {
                var deviceInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.PortableDevice);
                // The index refers to this call's own enumeration. A non-numeric string throws
                // FormatException, which the catch below wraps.
                int index = int.Parse((string)task);

                if (index < deviceInfoCollection.Count)
                {
                    StorageFolder storageForDevice = StorageDevice.FromId(deviceInfoCollection[index].Id);

                    if (storageForDevice != null)
                    {
                        return storageForDevice;
                    }
                    
                    throw new Exception(string.Format("Unable to get storage for device at index {0}", index));
                }
                else
                {
                    throw new Exception(string.Format("Invalid device index: {0}. Total devices: {1}", index, deviceInfoCollection.Count));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device storage information: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Retrieves the device ID from the device information.
        /// </summary>
        /// <param name="deviceInformation">The Windows Device Information Object.</param>
        /// <returns>The device ID as string.</returns>
        public string GetDeviceId(DeviceInformation deviceInformation)
        {
            try
            {
                string[] deviceIdParts = deviceInformation.Id.Split('#');
                for (int i = 0; i < deviceIdParts.Length; i++)
                {
                    // The segment after the one holding "Ven_" is read up to its first '&'. For
                    // "...#Disk&Ven_X&Prod_Y#SER123&0#{guid}" the result is "SER123". A "Ven_"
                    // segment in last position is passed over.
                    if (deviceIdParts[i].Contains("Ven_") && i < deviceIdParts.Length - 1)
                    {
                        // If "Ven_" is contained in the string, the next portion will be the DeviceId
                        GetIdSubstring(deviceIdParts[i], "Ven_");
                        GetIdSubstring(deviceIdParts[i], "Prod_");
                        GetIdSubstring(deviceIdParts[i], "Rev_");
                        return deviceIdParts[i + 1].Split('&')[0];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot get deviceId, Id: " + deviceInformation.Id, ex);
            }

            // Reached when no segment holds "Ven_". Unlike failures inside the try, this one is
            // not wrapped.
            throw new Exception("Cannot get deviceId external, Id: " + deviceInformation.Id);
        }
    }
}
