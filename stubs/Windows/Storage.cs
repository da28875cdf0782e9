// Stand-in for the Windows Runtime storage types (Windows.Storage and its FileProperties and
// Streams namespaces, with the buffer extensions of System.Runtime.InteropServices.WindowsRuntime),
// over the local file system.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path, string displayName)
        {
            Path = path;
            DisplayName = displayName;
        }

        public string Path { get; private set; }

        public string DisplayName { get; private set; }

        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            // There is no existence check here, so a missing folder still gives a StorageFolder,
            // where the real method fails with FileNotFoundException.
            return Task.FromResult(new StorageFolder(path, new DirectoryInfo(path).Name));
        }

        /// <summary>
        /// Size is the sum of the sizes of the files in the folder.
        /// </summary>
        public Task<BasicProperties> GetBasicPropertiesAsync()
        {
            long size = new DirectoryInfo(Path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return Task.FromResult(new BasicProperties((ulong)size));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8
    }

    public interface IBuffer
    {
    }

    public class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; private set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static Stream AsStream(this IBuffer source)
        {
            // Only the stub's own Buffer works here; any other IBuffer throws InvalidCastException
            // at the cast, whereas the real extension accepts any buffer.
            return new MemoryStream(((global::Windows.Storage.Streams.Buffer)source).Bytes, false);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
        }
    }
}
