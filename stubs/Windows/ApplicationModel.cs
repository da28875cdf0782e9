// Stand-in for the Windows Runtime package and device-family information
// (Windows.ApplicationModel and Windows.System.Profile): the entry assembly's version
// (0.0.0.0 when there is none) and the "Windows.Desktop" device family.
using System;
using System.Reflection;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        public PackageId Id { get; private set; }

        public static Package Current
        {
            get
            {
                Version v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
                PackageVersion version = new PackageVersion
                {
                    Major = (ushort)Math.Max(v.Major, 0),
                    Minor = (ushort)Math.Max(v.Minor, 0),
                    Build = (ushort)Math.Max(v.Build, 0),
                    Revision = (ushort)Math.Max(v.Revision, 0)
                };
                return new Package { Id = new PackageId { Version = version } };
            }
        }
    }
}

namespace Windows.System.Profile
{
    public sealed class AnalyticsVersionInfo
    {
        /// <summary>
        /// A fixed value here, whereas on Windows the real property reports the family of the
        /// device it runs on.
        /// </summary>
        public string DeviceFamily => "Windows.Desktop";
    }

    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }
}
