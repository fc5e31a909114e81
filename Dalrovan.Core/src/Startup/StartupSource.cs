namespace Dalrovan.Core.Startup;

/// <summary>Where Windows keeps a startup entry.</summary>
public enum StartupSource { UserRun, MachineRun, MachineRun32, UserStartupFolder, CommonStartupFolder, ScheduledTask, WindowsService }
