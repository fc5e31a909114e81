namespace Dalrovan.Core.Apps;

/// <summary>Who an installed app is installed for.</summary>
public enum AppScope { SystemWide, User, Store }
