using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AudibleDevicesAppWin32.AudibleReadyDevices.SetActivationData;
using AudibleDevicesAppWin32.AudibleReadyDevices.TransferFileToDevice;
using Newtonsoft.Json;
using Xunit;

namespace AudibleWin32Adapter.Tests
{
    /// <summary>
    /// Joins the serial collection so no other test swaps PORTABLE_DEVICES while this one looks up
    /// devices.
    /// </summary>
    [Collection("Devices")]
    public class AdapterRuleTests
    {
        /// <summary>
        /// The decimal ids are the hex ones in the device ids: 4660 = 0x1234 and 22136 = 0x5678
        /// match MscId's vid_1234&amp;pid_5678. In MtpRequest, 7281 = 0x1C71 and 49488 = 0xC150
        /// match vid_1c71&amp;pid_c150.
        /// </summary>
        private const string MscRequest = "{\"productId\":22136,\"vendorId\":4660,\"audibleHomeFolder\":\"Audible\"}";
        private const string MtpRequest = "{\"productId\":49488,\"vendorId\":7281,\"audibleHomeFolder\":\"Audible\"}";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own adapter.
        /// </summary>
        private readonly Adapter adapter = new Adapter();

        [Fact]
        public async Task GetDeviceInformation_GivesAListedVendorTheSerialsAsciiBytes()
        {
            // vendorId 3832 = 0x0EF8 and productId 1 match this id's vid_0ef8&pid_0001.
            using (new ConnectedDevices(ConnectedDevices.ListedVendorMscId))
            {
                var response = (DeviceResponse)await adapter.GetDeviceInformation("{\"productId\":1,\"vendorId\":3832,\"audibleHomeFolder\":\"Audible\"}");

                // The id is 20 bytes: the 8 ASCII bytes of SERIAL01 and then 12 zero bytes. They
                // are Base64 encoded into 28 characters ending in one '=', then URL-escaped.
                byte[] expected = new byte[20];
                Encoding.ASCII.GetBytes("SERIAL01").CopyTo(expected, 0);
                Assert.Equal(Uri.EscapeDataString(Convert.ToBase64String(expected)), response.ActivationId);
            }

            // A serial longer than 16 characters gives the ASCII bytes of its first 16.
            using (new ConnectedDevices(@"\\?\usbstor#vid_0ef8&pid_0001#Disk&Ven_Other&Prod_Clip&Rev_2.00#SERIAL0123456789ABC&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}"))
            {
                var response = (DeviceResponse)await adapter.GetDeviceInformation("{\"productId\":1,\"vendorId\":3832,\"audibleHomeFolder\":\"Audible\"}");

                byte[] expected = new byte[20];
                Encoding.ASCII.GetBytes("SERIAL0123456789").CopyTo(expected, 0);
                Assert.Equal(Uri.EscapeDataString(Convert.ToBase64String(expected)), response.ActivationId);
            }
        }

        /// <summary>
        /// Each device matches its request's vid and pid, so these failures come from reading the
        /// id and not from finding the device.
        /// </summary>
        [Fact]
        public async Task GetDeviceInformation_FailsOnIdsItCannotRead()
        {
            using (new ConnectedDevices(@"\\?\usbstor#vid_1234&pid_5678#Disk&Ven_Maker&Prod_Player&Rev_1.00#SERIALXY&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}"))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => adapter.GetDeviceInformation(MscRequest));
                Assert.Contains("Cannot get activation, Id: SERIALXY", ex.Message);
            }

            // Unlike MtpId, this id is upper case and its serial has no dashes.
            using (new ConnectedDevices(@"\\?\USB#VID_1C71&PID_C150#0123456789AB#{6ac27878-a6fa-4155-ba85-f98f491d4f33}"))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => adapter.GetDeviceInformation(MtpRequest));
                Assert.Contains("Cannot get MTP deviceId", ex.Message);
            }
        }

        /// <summary>
        /// vendorId 2 and productId 2 match neither device. The error must give the attempt count
        /// and every id that was enumerated.
        /// </summary>
        [Fact]
        public async Task GetDeviceInformation_ListsTheEnumeratedIdsWhenNoDeviceMatches()
        {
            using (new ConnectedDevices(ConnectedDevices.MscId, ConnectedDevices.ListedVendorMscId))
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => adapter.GetDeviceInformation("{\"productId\":2,\"vendorId\":2,\"audibleHomeFolder\":\"Audible\"}"));

                Assert.Contains("after 10 attempts", ex.Message);
                Assert.Contains(ConnectedDevices.MscId, ex.Message);
                Assert.Contains(ConnectedDevices.ListedVendorMscId, ex.Message);
            }
        }

        [Fact]
        public void Activation_ReachesAnMscDevicesFile_AndAnMtpDevice()
        {
            using (var devices = new ConnectedDevices(ConnectedDevices.MscId, ConnectedDevices.MtpId))
            {
                // 70 bytes, 0 through 69, so a short or shifted write fails the comparison.
                byte[] activation = Enumerable.Range(0, 70).Select(i => (byte)i).ToArray();
                string mscFile = Path.Combine(devices.Folder(0), "Audible", "activation.sys");
                var mscRequest = new SetActivationDataRequest() { ActivationData = activation, ActivationDataFilePath = mscFile };

                // The command takes and returns JSON strings, so the request and response go
                // through the same serializer the host uses.
                var mscResponse = JsonConvert.DeserializeObject<SetActivationDataResponse>(new SetActivationDataCommand().Process(JsonConvert.SerializeObject(mscRequest)));

                Assert.Equal(SetActivationDataResponse.SetActivationDataResult.Success, mscResponse.Result);
                Assert.Equal(activation, File.ReadAllBytes(mscFile));

                // The source lives under Root and outside every device folder, so only the
                // transfer can put the bytes on the device.
                string source = Path.Combine(devices.Root, "AudibleActivation.sys");
                File.WriteAllBytes(source, activation);
                var mtpRequest = new TransferFileToDeviceRequest() { TargetFilePath = "Audible/activation.sys", SourceFilePath = source, Id = ConnectedDevices.MtpId };

                var mtpResponse = JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(new TransferFileToDeviceCommand().ProcessMTPActivation(mtpRequest));

                Assert.Equal(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success, mtpResponse.Result);
                // Folder(1) belongs to MtpId because ConnectedDevices makes its folders in the
                // order the ids are given.
                Assert.Equal(activation, File.ReadAllBytes(Path.Combine(devices.Folder(1), "Audible", "activation.sys")));
            }
        }
    }
}
