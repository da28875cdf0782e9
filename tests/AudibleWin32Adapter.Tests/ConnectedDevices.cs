using System;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace AudibleWin32Adapter.Tests
{
    /// <summary>
    /// PORTABLE_DEVICES is process-wide, so the tests that set it run one at a time.
    /// </summary>
    [CollectionDefinition("Devices", DisableParallelization = true)]
    public class DevicesCollection
    {
    }

    /// <summary>
    /// A temp folder with a folder per device and the PORTABLE_DEVICES file listing them.
    /// </summary>
    public sealed class ConnectedDevices : IDisposable
    {
        public const string MscId = @"\\?\usbstor#vid_1234&pid_5678#Disk&Ven_Maker&Prod_Player&Rev_1.00#1234567890ABCDEF&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string ListedVendorMscId = @"\\?\usbstor#vid_0ef8&pid_0001#Disk&Ven_Other&Prod_Clip&Rev_2.00#SERIAL01&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string MtpId = @"\\?\usb#vid_1c71&pid_c150#0123-4567-89AB#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";

        public ConnectedDevices(params string[] ids)
        {
            // Root has a new GUID each time, so runs and instances never share a folder.
            Root = Path.Combine(Path.GetTempPath(), "adapter-tests-" + Guid.NewGuid().ToString("N"));
            object[] devices = new object[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                Directory.CreateDirectory(Folder(i));
                // Device i's folder is Folder(i), so callers find a device's folder by its
                // position in ids.
                devices[i] = new { Id = ids[i], Name = "Player " + i, Path = Folder(i) };
            }
            File.WriteAllText(Path.Combine(Root, "devices.json"), JsonConvert.SerializeObject(devices));
            // The variable points at the file for the whole process. Dispose clears it.
            Environment.SetEnvironmentVariable("PORTABLE_DEVICES", Path.Combine(Root, "devices.json"));
        }

        public string Root { get; private set; }

        public string Folder(int index)
        {
            return Path.Combine(Root, "device" + index);
        }

        public string SourceFile(string text)
        {
            // Each call overwrites the same book.aax.
            string path = Path.Combine(Root, "book.aax");
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // The variable is cleared first, so nothing is left pointing at the deleted file.
            Environment.SetEnvironmentVariable("PORTABLE_DEVICES", null);
            Directory.Delete(Root, true);
        }
    }
}
