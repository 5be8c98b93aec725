/*
 * Builds the list of drives to show by merging WMI logical-disk data with System.IO drive
 * information. GetWmiDiskDetails runs first and maps each drive letter to label, file system,
 * sizes and the first physical disk found behind it; GetVolumes then walks DriveInfo.GetDrives,
 * prefers the WMI values and asks DriveInfo only for what WMI left empty. Failures in either
 * source are swallowed, so a drive can appear with blank or null fields instead of aborting the
 * listing. Unless includeAll is set, only USB or removable drives are returned, sorted by letter.
 */
using System.IO;
using System.Linq;
using System.Management;

namespace UsbAuswerfen;

internal static class DriveService
{
    public static IReadOnlyList<VolumeInfo> GetVolumes(bool includeAll)
    {
        Dictionary<string, WmiDiskDetails> wmi = GetWmiDiskDetails();
        List<VolumeInfo> volumes = [];
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            // A name such as "E:\" is reduced to its uppercase letter, matching the WMI dictionary
            // keys.
            string letter = d.Name[..1].ToUpperInvariant();
            // Drives WMI did not report, such as those outside its type filter, get empty details.
            WmiDiskDetails details = wmi.TryGetValue(letter, out var found) ? found : new WmiDiskDetails();
            string label = details.Label;
            string fileSystem = details.FileSystem;
            double? size = details.SizeBytes.HasValue ? ToGb(details.SizeBytes.Value) : null;
            double? free = details.FreeBytes.HasValue ? ToGb(details.FreeBytes.Value) : null;
            try
            {
                // Network drives and drives that are not ready are never queried through
                // DriveInfo; a throwing property leaves the WMI values in place.
                if (d.DriveType != DriveType.Network && d.IsReady)
                {
                    if (string.IsNullOrWhiteSpace(label))
                        label = d.VolumeLabel;
                    if (string.IsNullOrWhiteSpace(fileSystem))
                        fileSystem = d.DriveFormat;
                    // Sizes fall back to DriveInfo only when WMI had no value.
                    size ??= ToGb(d.TotalSize);
                    free ??= ToGb(d.AvailableFreeSpace);
                }
            }
            catch
            {
            }
            // The system drive is the one holding the Windows system directory.
            bool isSystem = string.Equals(letter, Environment.SystemDirectory[..1], StringComparison.OrdinalIgnoreCase);
            bool isUsb = details.IsUsb;
            // A drive is removable if either source says so; WMI type 2 is the removable
            // logical-disk type.
            bool isRemovable = d.DriveType == DriveType.Removable || details.DriveType == 2;
            VolumeInfo volume = new()
            {
                DriveLetter = letter,
                Label = label,
                FileSystem = fileSystem,
                DriveTypeText = GetDriveTypeText(d.DriveType, details.DriveType),
                SizeGb = size,
                FreeGb = free,
                DiskIndex = details.DiskIndex,
                DiskModel = details.DiskModel,
                InterfaceType = details.InterfaceType,
                IsUsb = isUsb,
                IsRemovable = isRemovable,
                IsSystem = isSystem
            };
            if (includeAll || volume.IsUsb || volume.IsRemovable)
                volumes.Add(volume);
        }
        return [.. volumes.OrderBy(v => v.DriveLetter)];
    }

    private static Dictionary<string, WmiDiskDetails> GetWmiDiskDetails()
    {
        Dictionary<string, WmiDiskDetails> result = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using ManagementObjectSearcher logicalSearcher = new(
                "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3");
            foreach (ManagementObject logical in logicalSearcher.Get().Cast<ManagementObject>())
            {
                string? deviceId = Convert.ToString(logical["DeviceID"]);
                if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length < 1)
                    continue;

                string letter = deviceId[..1].ToUpperInvariant();
                WmiDiskDetails details = new()
                {
                    Label = Convert.ToString(logical["VolumeName"]) ?? "",
                    FileSystem = Convert.ToString(logical["FileSystem"]) ?? "",
                    DriveType = TryInt(logical["DriveType"]),
                    SizeBytes = TryLong(logical["Size"]),
                    FreeBytes = TryLong(logical["FreeSpace"])
                };

                // Both loops break after one pass, so only the first partition's first disk is
                // read, and a volume spanning disks reports just one of them.
                foreach (ManagementObject partition in logical.GetRelated("Win32_DiskPartition").Cast<ManagementObject>())
                {
                    foreach (ManagementObject disk in partition.GetRelated("Win32_DiskDrive").Cast<ManagementObject>())
                    {
                        details.DiskIndex = TryInt(disk["Index"]);
                        details.DiskModel = Convert.ToString(disk["Model"]) ?? "";
                        details.InterfaceType = Convert.ToString(disk["InterfaceType"]) ?? "";
                        string pnpDeviceId = Convert.ToString(disk["PNPDeviceID"]) ?? "";
                        // A disk counts as USB by its interface type or by a USB marker in its
                        // device path.
                        details.IsUsb =
                            string.Equals(details.InterfaceType, "USB", StringComparison.OrdinalIgnoreCase)
                            || pnpDeviceId.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)
                            || pnpDeviceId.Contains("\\USB", StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                    break;
                }
                // A later entry with the same letter replaces an earlier one.
                result[letter] = details;
            }
        }
        catch
        {
        }
        // After any WMI failure, the entries collected so far are returned, possibly none.
        return result;
    }
    /// <summary>
    /// Bytes become GiB rounded to one decimal; e.g. 16008609792 bytes gives 14.9.
    /// </summary>
    private static double ToGb(long bytes) => Math.Round(bytes / 1073741824d, 1);
    /// <summary>
    /// Values are parsed from their string form, so unparsable input yields null instead of an
    /// exception.
    /// </summary>
    private static int? TryInt(object? value)
    {
        if (value == null)
            return null;
        return int.TryParse(Convert.ToString(value), out int result) ? result : null;
    }
    private static long? TryLong(object? value)
    {
        if (value == null)
            return null;
        return long.TryParse(Convert.ToString(value), out long result) ? result : null;
    }
    private static string GetDriveTypeText(DriveType driveType, int? wmiDriveType)
    {
        // The removable label wins over every other type from either source.
        if (wmiDriveType == 2 || driveType == DriveType.Removable)
            return "Wechsel";
        return driveType switch
        {
            DriveType.Fixed => "Fest",
            DriveType.Network => "Netz",
            DriveType.CDRom => "CD/DVD",
            DriveType.Ram => "RAM",
            DriveType.NoRootDirectory => "Kein Root",
            _ => "Unbekannt"
        };
    }

    private sealed class WmiDiskDetails
    {
        public string Label { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public int? DriveType { get; set; }
        public long? SizeBytes { get; set; }
        public long? FreeBytes { get; set; }
        public int? DiskIndex { get; set; }
        public string DiskModel { get; set; } = "";
        public string InterfaceType { get; set; } = "";
        public bool IsUsb { get; set; }
    }
}

/// <summary>
/// One listed drive as GetVolumes reports it; sizes are in GiB with one decimal.
/// </summary>
internal sealed class VolumeInfo
{
    public string DriveLetter { get; init; } = "";
    public string Label { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public string DriveTypeText { get; init; } = "";
    public double? SizeGb { get; init; }
    public double? FreeGb { get; init; }
    public int? DiskIndex { get; init; }
    public string DiskModel { get; init; } = "";
    public string InterfaceType { get; init; } = "";
    public bool IsUsb { get; init; }
    public bool IsRemovable { get; init; }
    public bool IsSystem { get; init; }
}
