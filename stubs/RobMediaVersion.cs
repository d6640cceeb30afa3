// The version of a RobotWare or other installation media, as the host application's controller
// API gives it. Missing parts count as 0; null compares lower than any version.
using System;

namespace RobotStudio.Services.RobApi
{
    public class RobMediaVersion : IComparable<RobMediaVersion>, IComparable
    {
        private readonly Version _version;

        public RobMediaVersion(int major, int minor)
            : this(new Version(major, minor))
        {
        }

        public RobMediaVersion(Version version)
        {
            _version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        public int Major => _version.Major;

        public int Minor => _version.Minor;

        public int Build => _version.Build;

        public int Revision => _version.Revision;

        public static bool TryParse(string text, out RobMediaVersion version)
        {
            version = Version.TryParse(text, out var parsed) ? new RobMediaVersion(parsed) : null;
            return version != null;
        }

        public int CompareTo(RobMediaVersion other) => other is null ? 1 : _version.CompareTo(other._version);

        public int CompareTo(object obj) => CompareTo(obj as RobMediaVersion);

        public override bool Equals(object obj) => obj is RobMediaVersion other && _version.Equals(other._version);

        public override int GetHashCode() => _version.GetHashCode();

        public override string ToString() => _version.ToString();

        private static int Compare(RobMediaVersion a, RobMediaVersion b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

        public static bool operator ==(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) == 0;

        public static bool operator !=(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) != 0;

        public static bool operator <(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) < 0;

        public static bool operator >(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) > 0;

        public static bool operator <=(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) <= 0;

        public static bool operator >=(RobMediaVersion a, RobMediaVersion b) => Compare(a, b) >= 0;
    }
}
