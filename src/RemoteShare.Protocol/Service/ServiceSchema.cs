namespace RemoteShare.Protocol;

// =====================================================================
// Service control protocol
//
// Service   -> Controller : MonitorList  — available displays plus current selection
// Controller -> Service   : SelectMonitor — change displays
// =====================================================================

/// <summary>Metadata for one capturable display surface.</summary>
public record MonitorInfo(int Index, string Name, int Width, int Height, bool Primary);

/// <summary>Monitor inventory sent by the service to the controller.</summary>
public record MonitorListMsg(MonitorInfo[] Monitors, int Current);

/// <summary>User selection requested by the controller.</summary>
public record SelectMonitorMsg(int Index);
