namespace RemoteShare.Protocol;

/// <summary>Offer a file to the remote peer.</summary>
public record FileOfferMsg(string TransferId, string FileName, long Size);
/// <summary>
/// Every reply and chunk carries the TransferId from its FileOfferMsg.
/// </summary>
public record FileAcceptMsg(string TransferId);
public record FileRejectMsg(string TransferId, string Reason);

/// <summary>Header for a chunk of file data.</summary>
public record FileChunkHeaderMsg(string TransferId, long Offset, int Length);

public record FileCompleteMsg(string TransferId);
public record FileErrorMsg(string TransferId, string Reason);
