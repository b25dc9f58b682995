/*
 * Carries one key press or release by virtual-key code.
 */
namespace RemoteShare.Protocol;

public record KeyEventMsg(int VirtualKey, bool Down);
