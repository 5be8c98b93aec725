/*
 * Asks the Windows Plug and Play configuration manager to eject the physical device behind a drive
 * letter. WMI maps the letter through a partition to a disk drive and its PnP device ID, and only
 * USB or removable disks continue. The disk ID and up to five USB-like ancestors are tried in
 * turn, stopping at the first acceptance or veto. Except for an invalid letter, every outcome,
 * including not trying at all, is returned as a DeviceEjectResult with a message key and German
 * text rather than thrown.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbAuswerfen;

internal static class DeviceEjectService
{
    /// <summary>
    /// Buffer sizes, in characters, for the device-ID and veto-name StringBuilders passed to
    /// cfgmgr32.
    /// </summary>
    private const int MaxDeviceIdLength = 260;
    private const int MaxVetoNameLength = 512;
    /// <summary>
    /// The CM_* functions report errors through their return code, and this is the success value
    /// they are compared against.
    /// </summary>
    private const int CrSuccess = 0;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint dnDevInst, StringBuilder buffer, int bufferLen, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Request_Device_EjectW(
        uint dnDevInst,
        out PnpVetoType pVetoType,
        StringBuilder pszVetoName,
        int ulNameLength,
        uint ulFlags);

    public static DeviceEjectResult TryRequestDeviceEject(string driveLetter)
    {
        // NormalizeDriveLetter throws on an invalid letter, so that case escapes as
        // ArgumentException instead of becoming a result.
        var disk = FindDiskDevice(CommandLineOptions.NormalizeDriveLetter(driveLetter));
        if (disk is null || string.IsNullOrWhiteSpace(disk.PnpDeviceId))
            return DeviceEjectResult.NotAttempted("DeviceEjectNoNode", "Kein Windows-Geräteknoten für dieses Laufwerk gefunden.");

        if (!disk.IsUsbOrRemovable)
            return DeviceEjectResult.NotAttempted("DeviceEjectOnlyUsb", "Geräteebenen-Auswurf wird nur für USB- oder Wechsellaufwerke versucht.");

        DeviceEjectResult? lastResult = null;
        foreach (var deviceId in GetEjectCandidateDeviceIds(disk.PnpDeviceId))
        {
            var result = RequestEjectForDeviceId(deviceId);
            lastResult = result;
            // A veto ends the loop because it names what blocks the eject. A plain failure moves
            // on to the next, more distant ancestor.
            if (result.Accepted || result.HasVeto)
                return result;
        }

        // When no candidate was accepted or vetoed, the failure from the last, outermost candidate
        // is returned.
        return lastResult ?? DeviceEjectResult.NotAttempted(
            "DeviceEjectNoCandidate",
            "Kein geeigneter Windows-Geräteknoten für den Auswurf gefunden.");
    }

    private static DiskDeviceDetails? FindDiskDevice(string drive)
    {
        try
        {
            // The drive was normalized to a single letter, giving a query such as DeviceID = 'E:'.
            using var logical = new ManagementObjectSearcher(
                "SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '" + drive + ":'");

            // Returns at the first disk drive reached through the first partition. A letter
            // without such associations, or any WMI exception, yields null.
            foreach (var d in logical.Get().Cast<ManagementObject>())
            {
                foreach (var partition in d.GetRelated("Win32_DiskPartition").Cast<ManagementObject>())
                {
                    foreach (var disk in partition.GetRelated("Win32_DiskDrive").Cast<ManagementObject>())
                    {
                        var pnp = Convert.ToString(disk["PNPDeviceID"]) ?? "";
                        var interfaceType = Convert.ToString(disk["InterfaceType"]) ?? "";
                        var driveType = TryInt(d["DriveType"]);

                        var isUsb =
                            string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase) ||
                            pnp.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase) ||
                            pnp.Contains(@"\USB", StringComparison.OrdinalIgnoreCase);

                        // The code treats DriveType 2 as a removable drive, so such a drive
                        // qualifies even when its interface is not USB.
                        var isRemovableDriveType = driveType == 2;

                        return new DiskDeviceDetails
                        {
                            PnpDeviceId = pnp,
                            IsUsbOrRemovable = isUsb || isRemovableDriveType
                        };
                    }
                }
            }
        }
        catch { }

        return null;
    }

    private static IReadOnlyList<string> GetEjectCandidateDeviceIds(string pnpDeviceId)
    {
        // The disk's own ID is always the first candidate, even when its device node cannot be
        // located.
        var result = new List<string> { pnpDeviceId };

        if (CM_Locate_DevNodeW(out var devInst, pnpDeviceId, 0) != CrSuccess)
            return result;

        var current = devInst;
        // At most five parents are walked, giving at most six candidates. The walk stops at the
        // first parent whose ID cannot be read or does not look like USB storage.
        for (var depth = 0; depth < 5; depth++)
        {
            if (CM_Get_Parent(out var parent, current, 0) != CrSuccess)
                break;

            var parentId = GetDeviceId(parent);
            if (string.IsNullOrWhiteSpace(parentId) || !LooksLikeUsbStorageParent(parentId))
                break;

            if (!result.Contains(parentId, StringComparer.OrdinalIgnoreCase))
                result.Add(parentId);

            current = parent;
        }

        return result;
    }

    private static DeviceEjectResult RequestEjectForDeviceId(string deviceId)
    {
        var locateReturn = CM_Locate_DevNodeW(out var devInst, deviceId, 0);
        if (locateReturn != CrSuccess)
            return DeviceEjectResult.Failed(deviceId, locateReturn, "DeviceEjectOpenFailed", "Windows-Geräteknoten konnte nicht geöffnet werden.");

        var veto = new StringBuilder(MaxVetoNameLength);
        // veto.Capacity (512) is passed as the buffer length. On failure, Windows fills vetoType
        // and the veto name.
        var result = CM_Request_Device_EjectW(devInst, out var vetoType, veto, veto.Capacity, 0);
        var vetoName = veto.ToString();

        if (result == CrSuccess)
            return DeviceEjectResult.AcceptedResult(deviceId);

        // A failure counts as a veto when Windows gives a veto type or a vetoing name. HasVeto
        // applies the same test, which is what makes the caller's loop stop.
        if (vetoType != PnpVetoType.PNP_VetoTypeUnknown || !string.IsNullOrWhiteSpace(vetoName))
            return DeviceEjectResult.Vetoed(deviceId, result, vetoType, vetoName);

        return DeviceEjectResult.Failed(deviceId, result, "DeviceEjectNoReason", "Windows hat keinen auswertbaren PnP-Veto-Grund geliefert.");
    }

    private static string GetDeviceId(uint devInst)
    {
        var buffer = new StringBuilder(MaxDeviceIdLength);
        // An empty string on failure makes the parent walk stop.
        return CM_Get_Device_IDW(devInst, buffer, buffer.Capacity, 0) == CrSuccess ? buffer.ToString() : "";
    }

    private static bool LooksLikeUsbStorageParent(string deviceId)
    {
        if (deviceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
            return true;

        // Accepts USBSTOR nodes and USB devices with a vendor ID, but rejects any ID containing
        // ROOT_HUB, so the walk ends below the hub.
        return deviceId.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase) &&
               !deviceId.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase);
    }

    private static int? TryInt(object? value)
    {
        if (value is null) return null;
        // Parses the value's string form. A non-numeric value gives null, which never matches the
        // removable check.
        return int.TryParse(Convert.ToString(value), out var i) ? i : null;
    }

    private sealed class DiskDeviceDetails
    {
        public string PnpDeviceId { get; init; } = "";
        public bool IsUsbOrRemovable { get; init; }
    }
}

internal sealed class DeviceEjectResult
{
    /// <summary>
    /// False only from NotAttempted, meaning no eject request reached Windows.
    /// </summary>
    public bool Attempted { get; init; }
    public bool Accepted { get; init; }
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// The nonzero return code of the failing CM_* call. It stays 0 for accepted and not-attempted
    /// results.
    /// </summary>
    public int ConfigReturn { get; init; }
    public PnpVetoType VetoType { get; init; }
    public string VetoName { get; init; } = "";
    public string MessageKey { get; init; } = "";
    public string Message { get; init; } = "";
    public bool HasVeto => VetoType != PnpVetoType.PNP_VetoTypeUnknown || !string.IsNullOrWhiteSpace(VetoName);

    public static DeviceEjectResult NotAttempted(string messageKey, string message)
    {
        return new DeviceEjectResult { Attempted = false, MessageKey = messageKey, Message = message };
    }

    public static DeviceEjectResult AcceptedResult(string deviceId)
    {
        return new DeviceEjectResult { Attempted = true, Accepted = true, DeviceId = deviceId, MessageKey = "DeviceEjectAcceptedMsg", Message = "Windows hat den Geräteauswurf auf PnP-Ebene akzeptiert." };
    }

    public static DeviceEjectResult Vetoed(string deviceId, int configReturn, PnpVetoType vetoType, string vetoName)
    {
        return new DeviceEjectResult { Attempted = true, DeviceId = deviceId, ConfigReturn = configReturn, VetoType = vetoType, VetoName = vetoName, MessageKey = "DeviceEjectVetoedMsg", Message = "Windows hat den Geräteauswurf auf PnP-Ebene verweigert." };
    }

    public static DeviceEjectResult Failed(string deviceId, int configReturn, string messageKey, string message)
    {
        return new DeviceEjectResult { Attempted = true, DeviceId = deviceId, ConfigReturn = configReturn, MessageKey = messageKey, Message = message };
    }
}

/// <summary>
/// Windows' PNP_VETO_TYPE, as CM_Request_Device_EjectW reports why a device was not ejected.
/// </summary>
internal enum PnpVetoType
{
    /// <summary>
    /// Zero means no veto type. Combined with an empty veto name, the failure is reported as having
    /// no usable reason.
    /// </summary>
    PNP_VetoTypeUnknown = 0,
    PNP_VetoLegacyDevice = 1,
    PNP_VetoPendingClose = 2,
    PNP_VetoWindowsApp = 3,
    PNP_VetoWindowsService = 4,
    PNP_VetoOutstandingOpen = 5,
    PNP_VetoDevice = 6,
    PNP_VetoDriver = 7,
    PNP_VetoIllegalDeviceRequest = 8,
    PNP_VetoInsufficientPower = 9,
    PNP_VetoNonDisableable = 10,
    PNP_VetoLegacyDriver = 11,
    PNP_VetoInsufficientRights = 12,
    PNP_VetoAlreadyRemoved = 13
}
