namespace Dalrovan.Core.Health;

public enum DriveVerdict { Good, Watch, Failing, Unknown }

/// <summary>Ordered: a damaged file sorts after a suspicious one.</summary>
public enum IntegritySeverity { Suspicious, Damaged }

/// <summary>Windows' STORAGE_BUS_TYPE numbers, as the drive's descriptor reports them.</summary>
public enum StorageBus
{
    Unknown = 0, Usb = 7, Sd = 12, Mmc = 13, Nvme = 17,
}
