/*
 * Works out the root directory of the removable drive that belongs to a given device, falling back
 * to the StorageFolder's own path. GetDevicePath tries three lookups in a fixed order and takes
 * the first result that names an existing directory. The first lookup goes by device instance id,
 * the second by comparing folder size and volume label, and the third by volume label alone. Each
 * lookup scans removable, ready drives, logs to the console and returns null instead of throwing,
 * so the next one can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.FileProperties;

public class DevicePathResolver
{
    // Windows API declarations
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer,
        int nFileSystemNameSize);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetVolumeNameForVolumeMountPoint(
        string lpszVolumeMountPoint,
        StringBuilder lpszVolumeName,
        uint cchBufferLength);

    private const int ERROR_SUCCESS = 0;
    /// <summary>
    /// Capacity in characters for the label, file system name and volume name buffers.
    /// </summary>
    private const int MAX_PATH = 260;

    /// <summary>
    /// A lookup whose path fails IsValidPath is skipped rather than returned. If all three lookups
    /// fail, or anything throws, storage.Path is returned instead.
    /// </summary>
    public string GetDevicePath(DeviceInformation device, StorageFolder storage)
    {
        try
        {
            // Method 1: Try to get path using device instance ID
            string path = GetPathByDeviceInstanceId(device);
            if (IsValidPath(path))
            {
                Console.WriteLine($"Found path by device instance ID: {path}");
                return path;
            }

            // Method 2: Try to match by storage properties
            path = GetPathByStorageProperties(storage, device);
            if (IsValidPath(path))
            {
                Console.WriteLine($"Found path by storage properties: {path}");
                return path;
            }

            // Method 3: Try to enumerate removable drives
            path = GetPathByDriveProperties(device);
            if (IsValidPath(path))
            {
                Console.WriteLine($"Found path by drive properties: {path}");
                return path;
            }

            // Fallback: Use storage folder path
            Console.WriteLine("All resolution attempts failed, falling back to storage path");
            return storage.Path;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in GetDevicePath: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
            return storage.Path;
        }
    }

    private string GetPathByDeviceInstanceId(DeviceInformation device)
    {
        try
        {
            // Try to get device instance ID from properties
            if (device.Properties.TryGetValue("System.Devices.DeviceInstanceId", out object deviceIdObj))
            {
                string instanceId = deviceIdObj?.ToString();
                if (!string.IsNullOrEmpty(instanceId))
                {
                    Console.WriteLine($"Found device instance ID: {instanceId}");
                    return FindDriveByDeviceInstanceId(instanceId);
                }
            }

            Console.WriteLine("Device instance ID not found");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in GetPathByDeviceInstanceId: {ex.Message}");
            return null;
        }
    }

    private string GetPathByStorageProperties(StorageFolder storage, DeviceInformation device)
    {
        try
        {
            var storageProps = Task.Run(async () => await storage.GetBasicPropertiesAsync()).Result;
            // Only removable drives that report ready are scanned, since reading TotalSize or the
            // label of a drive that is not ready would fail.
            var removableDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady);

            foreach (var drive in removableDrives)
            {
                try
                {
                    Console.WriteLine($"Checking drive: {drive.Name}");
                    // The first drive that CompareStorageProperties accepts is returned as its
                    // root directory, such as E:\; an IOException on one drive only skips that
                    // drive.
                    if (CompareStorageProperties(drive, storage, device))
                    {
                        Console.WriteLine($"Found matching drive: {drive.Name}");
                        return drive.RootDirectory.FullName;
                    }
                }
                catch (IOException ioEx)
                {
                    Console.WriteLine($"Error accessing drive {drive.Name}: {ioEx.Message}");
                    continue;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in GetPathByStorageProperties: {ex.Message}");
            return null;
        }
    }

    private string GetPathByDriveProperties(DeviceInformation device)
    {
        try
        {
            var removableDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady);

            // Drives are tried in the order DriveInfo.GetDrives lists them, and the first whose
            // label appears in the device name wins.
            foreach (var drive in removableDrives)
            {
                try
                {
                    if (MatchesDriveProperties(drive, device))
                    {
                        Console.WriteLine($"Found matching drive by properties: {drive.Name}");
                        return drive.RootDirectory.FullName;
                    }
                }
                catch (IOException ioEx)
                {
                    Console.WriteLine($"Error accessing drive {drive.Name}: {ioEx.Message}");
                    continue;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in GetPathByDriveProperties: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Accepts a drive if its total size is within 1 MiB of the folder's reported size, or if its
    /// volume label appears in the device name. For example, 16,000,000,000 and 15,999,500,000
    /// bytes differ by 500,000, which is under 1,048,576, so sizeMatch is true even when the labels
    /// differ. Any failure returns false.
    /// </summary>
    private bool CompareStorageProperties(DriveInfo drive, StorageFolder storage, DeviceInformation device)
    {
        try
        {
            var storageProps = Task.Run(async () => await storage.GetBasicPropertiesAsync()).Result;
            
            // Match based on various criteria
            long driveSize = drive.TotalSize;
            long storageSize = (long)storageProps.Size;

            // Match if sizes are close (within 1MB) or if volume label matches
            bool sizeMatch = Math.Abs(driveSize - storageSize) < 1024 * 1024;
            
            // Try to match volume label against device name
            string volumeLabel = GetVolumeLabel(drive.Name);
            // An empty label, which GetVolumeLabel also returns on failure, never matches.
            // Otherwise the test is a case-insensitive substring search, so the label AUDIO
            // matches the device name My Audio Player.
            bool labelMatch = !string.IsNullOrEmpty(volumeLabel) && 
                            device.Name.IndexOf(volumeLabel, StringComparison.OrdinalIgnoreCase) >= 0;

            return sizeMatch || labelMatch;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error comparing storage properties: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// This is the label-only form of the CompareStorageProperties test; with no size check, a
    /// drive whose label is empty or unreadable is rejected outright.
    /// </summary>
    private bool MatchesDriveProperties(DriveInfo drive, DeviceInformation device)
    {
        try
        {
            // Get drive volume label
            string volumeLabel = GetVolumeLabel(drive.Name);
            if (string.IsNullOrEmpty(volumeLabel))
                return false;

            // Check if device name contains volume label
            return device.Name.IndexOf(volumeLabel, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error matching drive properties: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the label of a root path such as E:\, or an empty string when GetVolumeInformation
    /// fails or throws; callers treat empty as no match. The serial number, flags and file system
    /// name are read into locals and discarded.
    /// </summary>
    private string GetVolumeLabel(string drivePath)
    {
        StringBuilder label = new StringBuilder(MAX_PATH);
        StringBuilder fsType = new StringBuilder(MAX_PATH);
        
        try
        {
            if (GetVolumeInformation(
                drivePath, label, MAX_PATH,
                out uint serialNumber,
                out uint maxComponentLength,
                out uint flags,
                fsType, MAX_PATH))
            {
                return label.ToString();
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting volume label: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the volume name mounted at each removable, ready drive root. Returns the first drive
    /// whose volume name contains the instance id as an ordinal, case-sensitive substring; no match
    /// or any exception gives null.
    /// </summary>
    private string FindDriveByDeviceInstanceId(string targetInstanceId)
    {
        try
        {
            foreach (var drive in DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady))
            {
                StringBuilder volumeName = new StringBuilder(MAX_PATH);
                // The size argument must not exceed the buffer's capacity.
                if (GetVolumeNameForVolumeMountPoint(drive.Name, volumeName, MAX_PATH))
                {
                    string volumeInstanceId = volumeName.ToString();
                    if (volumeInstanceId.Contains(targetInstanceId))
                    {
                        return drive.RootDirectory.FullName;
                    }
                }
            }
            
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error finding drive by instance ID: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Null or empty paths fail at once. Otherwise the result is whether the directory exists at
    /// this moment, so a drive removed between lookup and check is rejected.
    /// </summary>
    private bool IsValidPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        try
        {
            return Directory.Exists(path);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error validating path: {ex.Message}");
            return false;
        }
    }
}
