namespace SwissRealtimeServer.Core;

internal sealed class VotingCoordinator
{
}
