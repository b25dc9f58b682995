namespace RemoteShare.Protocol;

// =====================================================================
// Input events.
// Mouse coordinates are normalized (independent of resolution).
// =====================================================================

public record MouseMoveMsg(double Nx, double Ny);

/// <summary>Mouse button. Down: true=press.</summary>
public record MouseButtonMsg(int Button, bool Down);

/// <summary>Wheel delta.</summary>
public record MouseWheelMsg(int Delta);
