namespace RemoteShare.App.Sessions;

/// <summary>One decoded screen tile: its place on the remote screen and the encoded image bytes.</summary>
public record TileUpdate(int X, int Y, int Width, int Height, byte[] Jpeg);
