namespace Dalrovan.Core.Health;

public enum DriveVerdict { Good, Watch, Failing, Unknown }

/// <summary>Ordered: a damaged file sorts after a suspicious one.</summary>
public enum IntegritySeverity { Suspicious, Damaged }

/// <summary>Windows' STORAGE_BUS_TYPE numbers, as the drive's descriptor reports them.</summary>
public enum StorageBus
{
    Unknown = 0, Scsi = 1, Atapi = 2, Ata = 3, Ieee1394 = 4, Ssa = 5, Fibre = 6, Usb = 7, Raid = 8,
    IScsi = 9, Sas = 10, Sata = 11, Sd = 12, Mmc = 13, Virtual = 14, FileBackedVirtual = 15, Spaces = 16, Nvme = 17,
}
