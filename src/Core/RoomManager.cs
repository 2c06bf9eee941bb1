namespace SwissRealtimeServer.Core;

internal sealed class RoomManager
{
}
