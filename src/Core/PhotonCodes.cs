namespace SwissRealtimeServer.Core;

// Event, parameter and property codes as the clients use them (see GameRoom.BuildGameProperties).
internal static class PhotonEventCode
{
    public const byte Leave = 254;
    public const byte PropertiesChanged = 253;
}

internal static class PhotonUdpEventCode
{
    public const byte Join = 255;
}

internal static class ParameterCode
{
    public const byte ActorNr = 254;
    public const byte TargetActorNr = 253;
    public const byte Properties = 251;
    public const byte CustomEventContent = 245;
    public const byte ExpectedValues = 231;
}

internal static class Param
{
    public const byte ActorList = 252;
    public const byte ActorProperties = 249;
}

internal static class RoomProperties
{
    public const byte MaxPlayers = 255;
    public const byte IsVisible = 254;
    public const byte IsOpen = 253;
    public const byte PlayerCount = 252;
    public const byte CleanupCacheOnLeave = 249;
    public const byte MasterClientId = 248;
    public const byte ExpectedUsers = 247;
    public const byte PlayerTtl = 246;
    public const byte EmptyRoomTtl = 245;
}

internal static class ActorProperties
{
    public const byte NickName = 255;
    public const byte IsInactive = 254;
    public const byte UserId = 253;
}

// The "disconnect_cause" actor property: 0 a plain leave, 3 a vote kick.
internal enum BoltServerDisconnectCause : byte { RankedLeft = 2 }

// The result codes a ranked player's statistics keep (1 win, 2 loss, 3 draw, 4 abandon, 5 kick).
internal static class RankedStatisticsFlags
{
    public const int Abandon = 4;
    public const int Kick = 5;
}
