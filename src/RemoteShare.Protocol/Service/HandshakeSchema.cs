namespace RemoteShare.Protocol;

// =====================================================================
// Key exchange and tile metadata.
// =====================================================================

/// <summary>Public key exchange message carrying the key as Base64.</summary>
public record KeyExchangeMsg(string PublicKeyBase64);

/// <summary>
/// Per-tile metadata:
///  X, Y, Width, Height (pixel locations) + Encoding.
/// </summary>
public record TileHeader(int X, int Y, int Width, int Height, int Encoding);
