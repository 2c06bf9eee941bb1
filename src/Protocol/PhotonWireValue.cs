/*
 * Wire-shaped records for vectors, quaternions, players and enums; the JSON attributes set
 * snake_case names for player and enum fields.
 */
using System.Text.Json.Serialization;

namespace SwissRealtimeServer.Protocol;

internal sealed record WireVector2(float X, float Y);

internal sealed record WireVector3(float X, float Y, float Z);

internal sealed record WireQuaternion(float X, float Y, float Z, float W);

internal sealed record WirePhotonPlayer([property: JsonPropertyName("actor_id")] int ActorId);

internal sealed record WireEnum(
    [property: JsonPropertyName("type_name")]
    string TypeName,
    [property: JsonPropertyName("value")] object? UnderlyingValue);
