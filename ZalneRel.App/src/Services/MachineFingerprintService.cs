/*
 * Derives a machine id as the uppercase hex SHA-256 of attributes joined with '|': machine name,
 * OS version string, and WMI values for processor id, baseboard serial and disk serial. Attributes
 * that cannot be read are dropped, so the id changes whenever one of them changes, appears or
 * disappears, including after an OS version change.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace ZalneRel.App.Services;

public sealed class MachineFingerprintService
{
    public string GetMachineId()
    {
        var parts = new[]
        {
            GetMachineName(),
            GetOsVersion(),
            GetCpuId(),
            GetBaseBoardSerial(),
            GetDiskSerial()
        };

        // Blank parts are skipped before joining; for example, with only the machine name and OS
        // available, the input is "NAME|OSVERSION".
        var normalized = string.Join("|", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Reached only if all five parts are blank; it reads the same two environment values
            // again directly.
            normalized = $"{System.Environment.MachineName}|{System.Environment.OSVersion.VersionString}";
        }

        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
        // Always 64 uppercase hex characters.
        return Convert.ToHexString(hashBytes);
    }

    private static string GetMachineName() => System.Environment.MachineName ?? string.Empty;

    private static string GetOsVersion() => System.Environment.OSVersion.VersionString ?? string.Empty;

    private static string GetCpuId() => ReadWmiProperty("Win32_Processor", "ProcessorId");

    private static string GetBaseBoardSerial() => ReadWmiProperty("Win32_BaseBoard", "SerialNumber");

    private static string GetDiskSerial()
    {
        var serial = ReadWmiProperty("Win32_DiskDrive", "SerialNumber");
        if (!string.IsNullOrWhiteSpace(serial))
        {
            return serial;
        }

        // Win32_PhysicalMedia is queried only when no disk drive reported a serial.
        return ReadWmiProperty("Win32_PhysicalMedia", "SerialNumber");
    }

    /// <summary>
    /// Returns the first non-blank trimmed value across all instances, so with several disks the
    /// result follows WMI enumeration order; any query failure yields an empty string.
    /// </summary>
    private static string ReadWmiProperty(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            using var collection = searcher.Get();
            foreach (ManagementBaseObject item in collection)
            {
                var value = item[propertyName]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
            // Intentionally ignore platform/environment restrictions and fallback to other machine attributes.
        }

        return string.Empty;
    }
}
