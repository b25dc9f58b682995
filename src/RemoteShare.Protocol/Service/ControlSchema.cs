namespace RemoteShare.Protocol;

// =====================================================================
// Control messages sent from the controller to the service.
// =====================================================================

/// <summary>Quality preference level.</summary>
public record QualityPrefMsg(int Level);

/// <summary>Clipboard-text push from the controller to the service.</summary>
public record ClipboardTextMsg(string Text);
