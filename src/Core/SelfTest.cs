/*
 * Runs a fixed list of in-process checks against the value and frame codecs, the ranked-mode rules
 * and the room manager, and prints PASS or FAIL for each one. Every check is a lambda passed to
 * the local Check function. Check turns a thrown exception into a failure and counts failures in a
 * counter that the lambdas capture. One sample dictionary, which holds every kind of value, drives
 * all the codec round trips. SameValue compares the decoded results by structure, because arrays
 * and dictionaries have no value equality. A summary line closes the run, and any failure sets
 * Environment.ExitCode to 1 without throwing.
 */
using System.Collections;
using System.Text;
using SwissRealtimeServer.Protocol;
namespace SwissRealtimeServer.Core;

/// <summary>
/// Checks the server's own codecs and rules without opening a socket (--self-test). Prints one
/// line per check and leaves a non-zero exit code when any check fails.
/// </summary>
internal static class SelfTest
{
    public static void Run()
    {
        // Only Check changes this counter, once per failing check, and the summary and exit code
        // both read it.
        var failed = 0;
        void Check(string name, Func<bool> check)
        {
            bool passed;
            string detail = string.Empty;
            // An exception becomes a failure instead of ending the run, so the later checks still
            // execute, and the exception type and message are added to the FAIL line.
            try { passed = check(); }
            catch (Exception ex) { passed = false; detail = ": " + ex.GetType().Name + " " + ex.Message; }
            Console.WriteLine((passed ? "PASS " : "FAIL ") + name + detail);
            if (!passed) failed++;
        }

        // The sample covers every scalar width, a string, a byte array, string and int arrays, a
        // nested dictionary whose keys mix a string and a byte, and a null value, so a single
        // round trip touches each kind of value the codec writes.
        var sample = new Dictionary<byte, object?>
        {
            [1] = true,
            [2] = (byte)7,
            [3] = (short)-12,
            [4] = 123456,
            [5] = 9876543210L,
            [6] = 1.5f,
            [7] = 2.25d,
            [8] = "swiss",
            [9] = new byte[] { 1, 2, 3 },
            [10] = new[] { "a", "b" },
            [11] = new[] { 4, 5, 6 },
            [12] = new Dictionary<object, object?> { ["C0"] = "RankedDefuse", [(byte)255] = (byte)10 },
            [13] = null
        };

        Check("ValueCodec round trip", () =>
        {
            using var ms = new MemoryStream();
            // The writer is disposed before reading so its bytes reach the stream, and leaveOpen
            // keeps the stream usable for the reader afterwards.
            using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true)) ValueCodec.WriteByteDictionary(writer, sample);
            ms.Position = 0;
            using var reader = new BinaryReader(ms, Encoding.UTF8);
            // Position == Length also requires the reader to consume exactly the bytes that were
            // written, so a codec that reads too much or too little fails here even when the
            // values match.
            return SameValue(sample, ValueCodec.ReadByteDictionary(reader)) && ms.Position == ms.Length;
        });

        Check("WireMessageCodec operation frame", () =>
        {
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // The frame is built by hand in this order: kind byte, operation code byte,
                // reliable flag, channel byte, then the parameter dictionary; the decoder must map
                // these onto Code, Reliable and Channel.
                writer.Write((byte)FrameKind.Operation);
                writer.Write((byte)226);
                writer.Write(true);
                writer.Write((byte)3);
                ValueCodec.WriteByteDictionary(writer, sample);
            }
            var (kind, operation, _) = WireMessageCodec.DecodeClientFrame(ms.ToArray());
            return kind == FrameKind.Operation && operation is { Code: 226, Reliable: true, Channel: 3 } && SameValue(sample, operation.Parameters);
        });

        Check("WireMessageCodec ping and pong", () =>
        {
            // A ping is 9 bytes, a kind byte followed by an 8-byte tick count at offset 1, written
            // in BitConverter's machine byte order.
            var ping = new byte[9];
            ping[0] = (byte)FrameKind.Ping;
            BitConverter.TryWriteBytes(ping.AsSpan(1), 424242L);
            var (kind, operation, ticks) = WireMessageCodec.DecodeClientFrame(ping);
            // The pong must repeat the ping's ticks first and then write the second value (7 here)
            // as another Int64; the reads below check that order.
            using var reader = new BinaryReader(new MemoryStream(WireMessageCodec.EncodePong(ticks, 7)));
            return kind == FrameKind.Ping && operation is null && ticks == 424242L
                && reader.ReadByte() == (byte)FrameKind.Pong && reader.ReadInt64() == 424242L && reader.ReadInt64() == 7;
        });

        Check("WireMessageCodec event and response", () =>
        {
            // An event is read back as kind byte, code byte, Int32 value, then the parameter
            // dictionary.
            using var eventReader = new BinaryReader(new MemoryStream(WireMessageCodec.EncodeEvent(new EventFrame(253, 4, sample))));
            var eventOk = eventReader.ReadByte() == (byte)FrameKind.Event && eventReader.ReadByte() == 253 && eventReader.ReadInt32() == 4
                && SameValue(sample, ValueCodec.ReadByteDictionary(eventReader));
            // A response is read back as kind byte, code byte, Int16 return code, a BinaryReader
            // length-prefixed string, then the dictionary; 32766 sits just under the Int16
            // maximum.
            using var responseReader = new BinaryReader(new MemoryStream(WireMessageCodec.EncodeResponse(new OperationResponseFrame(227, 32766, "Room already exists", sample))));
            return eventOk && responseReader.ReadByte() == (byte)FrameKind.OperationResponse && responseReader.ReadByte() == 227
                && responseReader.ReadInt16() == 32766 && responseReader.ReadString() == "Room already exists"
                && SameValue(sample, ValueCodec.ReadByteDictionary(responseReader));
        });

        Check("PhotonProtocol16Codec round trip", () =>
        {
            // An event is laid out like an operation request: code, count, tagged parameters.
            var parameters = new Dictionary<byte, object?>(sample);
            // The dictionary under key 12 is dropped, and a Hashtable with a string key and a byte
            // key is placed under key 14 instead.
            parameters.Remove(12);
            parameters[14] = new Hashtable { ["C0"] = "RankedDefuse", [(byte)1] = 3 };
            var bytes = PhotonProtocol16Codec.SerializeEventData(230, parameters);
            return PhotonProtocol16Codec.TryDeserializeOperationRequest(bytes, out var request, out var error)
                && error.Length == 0 && request.OperationCode == 230 && SameValue(parameters, request.Parameters);
        });

        Check("PhotonProtocol16Codec response layout", () =>
        {
            // A return code of -2 in two's complement is 0xFFFE, and a null debug message becomes
            // the single Nil byte 42 rather than an empty string.
            var bytes = PhotonProtocol16Codec.SerializeOperationResponse(226, -2, null, new Dictionary<byte, object?> { [255] = "room" });
            // code, Int16 return code big-endian, Nil debug message, UInt16 count, key, tag 's', UInt16 length, "room".
            return bytes.AsSpan().SequenceEqual(new byte[] { 226, 0xFF, 0xFE, 42, 0, 1, 255, 115, 0, 4, (byte)'r', (byte)'o', (byte)'o', (byte)'m' });
        });

        // The expected results show the second argument taking priority when it names a mode
        // ("RankedDuel" with "Ranked2v2_ranked_1" gives Ranked2v2), and both "RankedDefuse" and
        // null falling back to Ranked5v5.
        Check("RankedModeRules.Detect", () =>
            RankedModeRules.Detect("Ranked2v2") == RankedModeKind.Ranked2v2
            && RankedModeRules.Detect("RankedDuel") == RankedModeKind.RankedDuel
            && RankedModeRules.Detect("RankedDuel", "Ranked2v2_ranked_1") == RankedModeKind.Ranked2v2
            && RankedModeRules.Detect(null, "RankedDuel_abc") == RankedModeKind.RankedDuel
            && RankedModeRules.Detect("RankedDefuse") == RankedModeKind.Ranked5v5
            && RankedModeRules.Detect(null) == RankedModeKind.Ranked5v5);

        Check("RankedModeRules.RankByMmr", () =>
        {
            var rules = RankedModeRules.Defaults(RankedModeKind.Ranked5v5);
            // The pair 299 and 300 pins the first threshold exactly: 299 is still rank 0 and 300
            // is rank 1. 550 maps to rank 3 and 5000 to rank 17.
            return rules.RankByMmr(550) == 3 && rules.RankByMmr(5000) == 17 && rules.RankByMmr(100) == 0 && rules.RankByMmr(299) == 0 && rules.RankByMmr(300) == 1;
        });

        Check("RoomManager create and capacity", () =>
        {
            var rooms = new RoomManager();
            // The byte key 250 lists the lobby-visible properties and 255 is also set; the next
            // lines expect 255 to stay out of Properties and 250 to become
            // PropertiesListedInLobby.
            var state = new Dictionary<object, object> { ["C0"] = "Casual", [(byte)250] = new[] { "C0" }, [(byte)255] = (byte)4 };
            if (!rooms.TryCreate("r1", "app", "1", "", 0, state, 4, true, true, true, 0, 0, new[] { "friend" }, out var room)) return false;
            // A second create with the same name, app and version must fail, even with a different
            // expected-user list.
            if (rooms.TryCreate("r1", "app", "1", "", 0, state, 4, true, true, true, 0, 0, Array.Empty<string>(), out _)) return false;
            if (!Equals(room.Properties["C0"], "Casual") || room.Properties.ContainsKey((byte)255) || room.PropertiesListedInLobby is not ["C0"]) return false;
            AddPlayer(room, "a", inactive: false);
            AddPlayer(room, "b", inactive: true);
            // Two seats (one inactive) and one expected user leave one seat.
            return RoomManager.HasCapacity(room, "joiner", Array.Empty<string>())
                && !RoomManager.HasCapacity(room, "joiner", new[] { "another" })
                && RoomManager.HasCapacity(room, "friend", Array.Empty<string>())
                && rooms.TryGet("app", "1", "r1", out var found) && ReferenceEquals(found, room)
                && !rooms.TryGet("app", "2", "r1", out _);
        });

        Check("RoomManager random match filter", () =>
        {
            var rooms = new RoomManager();
            // All three rooms share lobby "lobby" and type 2. "closed" passes false where the
            // others pass true, and the second filter, which matches both Rust rooms by
            // properties, is expected to return only "rust".
            rooms.TryCreate("rust", "app", "1", "lobby", 2, new() { ["C0"] = "Defuse", ["C1"] = "Rust", ["C2"] = 0 }, 10, true, true, true, 0, 0, Array.Empty<string>(), out _);
            rooms.TryCreate("zone", "app", "1", "lobby", 2, new() { ["C0"] = "Defuse", ["C1"] = "Zone9", ["C2"] = 3 }, 10, true, true, true, 0, 0, Array.Empty<string>(), out _);
            rooms.TryCreate("closed", "app", "1", "lobby", 2, new() { ["C0"] = "Defuse", ["C1"] = "Rust", ["C2"] = 0 }, 10, false, true, true, 0, 0, Array.Empty<string>(), out _);
            // Trace: the IN list matches only Zone9, and C2 <= 1 excludes zone (C2 = 3). No room
            // has C0 'Casual'. Asking with 12 in the argument after the filter finds nothing among
            // rooms created with 10, and lobby "other" holds no rooms.
            return rooms.FindRandom("app", "1", "u", "lobby", 2, "C0 = 'Defuse' AND C1 IN ('Zone9', 'Dust')", 0, Array.Empty<string>())?.Name == "zone"
                && rooms.FindRandom("app", "1", "u", "lobby", 2, "C0 = 'Defuse' AND C2 <= 1", 0, Array.Empty<string>())?.Name == "rust"
                && rooms.FindRandom("app", "1", "u", "lobby", 2, "C0 = 'Casual'", 0, Array.Empty<string>()) is null
                && rooms.FindRandom("app", "1", "u", "lobby", 2, null, 12, Array.Empty<string>()) is null
                && rooms.FindRandom("app", "1", "u", "other", 2, null, 0, Array.Empty<string>()) is null;
        });

        Check("RoomManager empty room expiry", () =>
        {
            var rooms = new RoomManager();
            // "kept" passes 60000 where "gone" passes 0 in the same argument slot; "kept" is
            // expected to survive every RemoveIfExpired call below.
            rooms.TryCreate("kept", "app", "1", "", 0, new(), 4, true, true, true, 0, 60000, Array.Empty<string>(), out var kept);
            rooms.TryCreate("gone", "app", "1", "", 0, new(), 4, true, true, true, 0, 0, Array.Empty<string>(), out var gone);
            AddPlayer(gone, "a", inactive: true);
            rooms.RemoveIfExpired(kept);
            rooms.RemoveIfExpired(gone);
            // An inactive seat keeps the room until it expires.
            var keptWhileSeated = rooms.Rooms.Count == 2;
            // Clearing the seats is what lets "gone" qualify for removal on the next call.
            gone.Players.Clear();
            rooms.RemoveIfExpired(gone);
            return keptWhileSeated && rooms.Rooms.Count == 1 && rooms.TryGet("app", "1", "kept", out _);
        });

        Console.WriteLine(failed == 0 ? "Self-test passed" : $"Self-test failed: {failed} check(s)");
        // The failure is reported only through the exit code, so the summary line prints in every
        // case and the process ends normally.
        if (failed > 0) Environment.ExitCode = 1;
    }

    private static void AddPlayer(GameRoom room, string userId, bool inactive)
    {
        // Seats go straight into Players with ids from AllocateActorId, so ids stay unique within
        // the room; no connection is attached because these checks never send anything.
        var player = new RoomPlayer { ActorId = room.AllocateActorId(), UserId = userId, NickName = userId, Connection = null!, IsInactive = inactive };
        room.Players[player.ActorId] = player;
    }

    /// <summary>
    /// Dictionaries match by key, other sequences by position, and everything else by Equals.
    /// </summary>
    private static bool SameValue(object? expected, object? actual)
    {
        if (expected is IDictionary expectedMap)
        {
            // Keys are looked up with Contains, so a key must match in type as well as value: a
            // boxed byte 255 does not find an int 255.
            if (actual is not IDictionary actualMap || expectedMap.Count != actualMap.Count) return false;
            foreach (DictionaryEntry entry in expectedMap)
            {
                if (!actualMap.Contains(entry.Key) || !SameValue(entry.Value, actualMap[entry.Key])) return false;
            }
            return true;
        }
        // Strings are kept out of the sequence branch so that they compare with Equals and not
        // char by char.
        if (expected is IEnumerable expectedItems && expected is not string)
        {
            if (actual is not IEnumerable actualItems || actual is string) return false;
            var left = expectedItems.Cast<object?>().ToArray();
            var right = actualItems.Cast<object?>().ToArray();
            // Sequences match by position regardless of their collection type, so an int[] { 4, 5,
            // 6 } equals any decoded list holding 4, 5, 6 in that order.
            return left.Length == right.Length && left.Zip(right).All(pair => SameValue(pair.First, pair.Second));
        }
        return Equals(expected, actual);
    }
}
