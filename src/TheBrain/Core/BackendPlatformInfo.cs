using System.Security.Cryptography;
using System.Text;
using TheBrain.Core.Model;

namespace TheBrain.Core
{
    public enum OsType
    {
        Windows,
        MacOs,
        Android,
        Ios,
        Linux,
        BlazorWasm,
    }

    /// <summary>How the running copy was installed; decides how an update is applied.</summary>
    public enum InstallerType
    {
        Unknown,
        MSI,
        NSIS,
        DMG,
        Zip,
        AppImage,
        Deb,
        Rpm,
    }

    /// <summary>What the application runs on: version, environment, OS and device.</summary>
    public class BackendPlatformInfo
    {
        private BackendPlatformInfo(string machineSignature, Version applicationVersion, EnvironmentType environmentType,
            OsType osType, Version osVersion, string osVersionString, string deviceName)
        {
            MachineSignature = machineSignature;
            ApplicationVersion = applicationVersion;
            EnvironmentType = environmentType;
            OsType = osType;
            OsVersion = osVersion;
            OsVersionString = osVersionString;
            DeviceName = deviceName;
        }

        public static bool IsWindows => OperatingSystem.IsWindows();

        public string MachineSignature { get; }
        public Version ApplicationVersion { get; }
        public EnvironmentType EnvironmentType { get; }
        public OsType OsType { get; }
        public Version OsVersion { get; }
        public string OsVersionString { get; }
        public string DeviceName { get; }
        public bool IsElectron { get; set; }
        public InstallerType InstallerType { get; set; } = InstallerType.Unknown;

        public static BackendPlatformInfo Create(string machineSignature, Version appVersion, EnvironmentType environmentType,
            OsType osType, Version osVersion, string osVersionString, string deviceName) =>
            new(machineSignature, appVersion, environmentType, osType, osVersion, osVersionString, deviceName);
    }

    public static class MachineSignatureHelper
    {
        /// <summary>
        /// A stable id of this device: a hash of the OS machine id where there is one (Linux), else of the
        /// machine and user names. Nothing identifying leaves the hash.
        /// </summary>
        public static string GetMachineSignature()
        {
            string source = $"{Environment.MachineName}|{Environment.UserName}";
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    source = File.ReadAllText(path).Trim();
                    break;
                }
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }
}
