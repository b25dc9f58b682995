/*
 * Assigns each protocol message a one-byte code, grouped in numeric blocks for relay session,
 * authentication, screen, input, file transfer and keep-alive.
 */
namespace RemoteShare.Protocol;

/// <summary>
/// The byte base caps codes at 255, and both peers must use the same numbering to understand each
/// other.
/// </summary>
public enum MessageType : byte
{
    RegisterHost = 1,
    RegisterHostResult = 2,
    ConnectRequest = 3,
    ConnectResult = 4,
    PeerJoined = 5,
    PeerLeft = 6,
    PresenceQuery = 7,
    PresenceResult = 8,

    AuthRequest = 10,
    AuthResult = 11,
    AuthChallenge = 12,
    KeyExchange = 13,

    ScreenInfo = 20,
    ScreenTile = 21,
    FrameEnd = 22,
    MonitorList = 23,
    SelectMonitor = 24,

    MouseMove = 30,
    MouseButton = 31,
    MouseWheel = 32,
    KeyEvent = 33,
    QualityPref = 34,
    ClipboardText = 35,

    FileOffer = 40,
    FileAccept = 41,
    FileReject = 42,
    /// <summary>Chunk of file data.</summary>
    FileChunk = 43,
    FileComplete = 44,
    FileError = 45,

    Ping = 100,
    Pong = 101,
}
