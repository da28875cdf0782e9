// Stand-in for the Windows Runtime device enumeration (Windows.Devices.Enumeration and
// Windows.Devices.Portable). The connected devices are read, on every call, from the JSON file
// named by the environment variable PORTABLE_DEVICES: an array of
// {"Id": "...", "Name": "...", "Path": "/folder/standing/for/its/storage", "Properties": {...}}.
// No variable or no file: no devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        PortableDevice = 6
    }

    public class DeviceInformation
    {
        [JsonProperty]
        public string Id { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public IReadOnlyDictionary<string, object> Properties { get; private set; } = new Dictionary<string, object>();

        [JsonProperty]
        internal string Path { get; private set; }

        public static Task<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass)
        {
            return Task.FromResult(new DeviceInformationCollection(ReadDevices()));
        }

        internal static List<DeviceInformation> ReadDevices()
        {
            string file = Environment.GetEnvironmentVariable("PORTABLE_DEVICES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new List<DeviceInformation>();
            }
            return JsonConvert.DeserializeObject<List<DeviceInformation>>(File.ReadAllText(file)) ?? new List<DeviceInformation>();
        }
    }

    public class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices)
        {
            this.devices = devices;
        }

        public int Count => devices.Count;

        public DeviceInformation this[int index] => devices[index];

        public IEnumerator<DeviceInformation> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Windows.Devices.Portable
{
    using Windows.Devices.Enumeration;

    public static class StorageDevice
    {
        /// <summary>
        /// The listed device's folder, named after the device; null for an id not listed.
        /// </summary>
        public static StorageFolder FromId(string deviceId)
        {
            DeviceInformation device = DeviceInformation.ReadDevices().Find(d => d.Id == deviceId);
            return device == null ? null : new StorageFolder(device.Path, device.Name);
        }
    }
}
