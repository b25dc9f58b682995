/*
 * Message records for host registration, connection requests, presence lookups, an authentication
 * exchange built on a salt, an iteration count and a Base64 proof, and screen dimensions with a
 * tile size.
 */
namespace RemoteShare.Protocol;

public record RegisterHostMsg(string DesiredId);
public record RegisterHostResultMsg(string Id);
public record ConnectRequestMsg(string HostId);
public record ConnectResultMsg(bool Ok, string Reason);

public record PresenceQueryMsg(string[] Ids);
public record PresenceResultMsg(string[] Online);

public record AuthChallengeMsg(string Salt, int Iterations);
public record AuthRequestMsg(string ProofBase64);
public record AuthResultMsg(bool Accepted, string Reason);

public record ScreenInfoMsg(int Width, int Height, int TileSize);
