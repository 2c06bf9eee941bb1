/*
 * Static helpers for the ranked store turn per-player match results into BSON and back, and read
 * typed values out of loosely typed documents, falling back to a default rather than throwing.
 * ResultToBson writes the entries that ReadResults later pulls from a match's "playerResults"
 * array through ResultFromBson, so the key names in those two methods must stay in step. The int
 * and byte readers for documents go through GetNumber, which reads only BSON numeric types. The
 * remaining helpers build identity lookup candidates, pull avatar bytes from several storage
 * shapes and compute match performance and level XP.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Text.Json;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
/// <summary>
/// A null snapshot records every combat stat as zero, and the XP derived from those stats is stored
/// under both "xp" and "xpReward" with the same value.
/// </summary>
private static BsonDocument ResultToBson(string playerId,RankedPlayerResult result,UdpRankedPlayerSnapshot? player=null)
        {
            var kills=player?.Kills??0;
            var deaths=player?.Deaths??0;
            var assists=player?.Assists??0;
            var score=player?.Score??0;
            var mvp=player?.Mvp??0;
            var damage=player?.Damage??0;
            var xp=ComputeMatchXp(kills,deaths,assists,ReadSnapshotInt(player,"headshots"),score,result.Won);
            return new BsonDocument{
            {"playerId",playerId},
            {"oldMmr",result.OldMmr},
            {"newMmr",result.NewMmr},
            {"mmrDelta",result.MmrDelta},
            {"winLossMmr",result.WinLossMmr},
            {"roundDifferenceMmr",result.RoundDifferenceMmr},
            {"personalResultMmr",result.PersonalResultMmr},
            {"oldRank",result.OldRank},
            {"newRank",result.NewRank},
            {"bestRank",result.BestRank},
            {"playedMatches",result.PlayedMatches},
            {"wonMatches",result.WonMatches},
            {"calibrationMatchCount",result.CalibrationMatchCount},
            {"calibrationWonMatches",result.CalibrationWonMatches},
            {"calibrationMatchesLeft",result.CalibrationMatchesLeft},
            {"won",result.Won},
            {"lost",result.Lost},
            {"draw",result.Draw},
            {"abandoned",result.Abandoned},
            {"kicked",result.Kicked},
            {"lastMatchStatus",result.LastMatchStatus},
            {"kills",kills},
            {"deaths",deaths},
            {"assists",assists},
            {"score",score},
            {"mvp",mvp},
            {"damage",damage},
            {"xp",xp},
            {"xpReward",xp}
        };}

        /// <summary>
        /// The arguments are positional, so their order must follow the RankedPlayerResult
        /// constructor, which is not the order of the document keys; a missing MMR reads as 500,
        /// the same starting value SetLegacyFallback writes.
        /// </summary>
        private static RankedPlayerResult ResultFromBson(BsonDocument doc)
        {
            return new RankedPlayerResult(
                ReadInt("newMmr",500),
                ReadInt("newRank"),
                ReadInt("playedMatches"),
                ReadInt("wonMatches"),
                ReadInt("calibrationMatchCount"),
                ReadInt("calibrationWonMatches"),
                ReadInt("oldMmr",500),
                ReadInt("oldRank"),
                ReadInt("mmrDelta"),
                ReadInt("bestRank"),
                doc.GetValue("won",false).ToBoolean(),
                doc.GetValue("lost",false).ToBoolean(),
                doc.GetValue("draw",false).ToBoolean(),
                doc.GetValue("abandoned",false).ToBoolean(),
                doc.GetValue("kicked",false).ToBoolean(),
                ReadInt("lastMatchStatus"),
                ReadInt("calibrationMatchesLeft"),
                ReadInt("winLossMmr",ReadInt("mmrDelta")),
                ReadInt("roundDifferenceMmr"),
                ReadInt("personalResultMmr"));

            // This local helper captures doc, so each field becomes a one-name call that returns
            // the fallback when the field is missing or not numeric.
            int ReadInt(string name,int fallback=0)=>GetNumber(doc,name,fallback);
        }

        private static Dictionary<string,RankedPlayerResult> ReadResults(BsonDocument match)
        {
            var result=new Dictionary<string,RankedPlayerResult>(StringComparer.Ordinal);
            // A match with no "playerResults" field, or one that is not an array, yields an empty
            // dictionary.
            if(!match.TryGetValue("playerResults",out var resultsValue)||resultsValue is not BsonArray array)return result;
            foreach(var value in array)
            {
                if(value is not BsonDocument item)continue;
                var playerId=item.GetValue("playerId",string.Empty).AsString;
                // Blank ids are skipped, and because the comparer is ordinal and assignment
                // overwrites, a repeated playerId keeps only the last entry.
                if(!string.IsNullOrWhiteSpace(playerId))result[playerId]=ResultFromBson(item);
            }
            return result;
        }

        private static bool GetBool(BsonDocument document,string name,bool fallback=false)
        {
            // Conversion errors from ToBoolean are caught, so a field that can't convert gives the
            // fallback.
            try{return document.TryGetValue(name,out var value)?value.ToBoolean():fallback;}
            catch{return fallback;}
        }

        private static int GetInt(BsonDocument document,string name,int fallback=0)=>GetNumber(document,name,fallback);

        private static long GetLong(BsonDocument document,string name,long fallback=0)
        {
            // Only BSON numeric types are read, so a string such as "42" gives the fallback.
            if(!document.TryGetValue(name,out var value)||!value.IsNumeric)return fallback;
            try{return value.ToInt64();}
            catch{return fallback;}
        }

        private static byte GetByte(BsonDocument document,string name,byte fallback=0)
        {
            var number=GetNumber(document,name,fallback);
            // An out-of-range value is not truncated: 300 gives the fallback, not 44.
            return number<0||number>255?fallback:(byte)number;
        }

        private static int GetNumber(BsonDocument document,string name,int fallback)
        {
            // Numeric strings are not parsed here, and any conversion exception is turned into the
            // fallback.
            if(!document.TryGetValue(name,out var value)||!value.IsNumeric)return fallback;
            try{return value.ToInt32();}
            catch{return fallback;}
        }

        private static byte GetByte(Dictionary<object,object> properties,object key,byte fallback)
        {
            // Convert.ToByte accepts numbers and numeric strings; overflow such as 256, or a
            // format error, is caught and gives the fallback.
            try{return properties.TryGetValue(key,out var raw)&&raw is not null?Convert.ToByte(raw):fallback;}
            catch{return fallback;}
        }

        /// <summary>
        /// The remainder goes in Low and the quotient in High, so time equals
        /// High*int.MaxValue+Low; for example int.MaxValue+5 splits to (5,1), and a negative time
        /// gives negative parts.
        /// </summary>
        private static (int Low,int High) SplitTime(long time)=>((int)(time%int.MaxValue),(int)(time/int.MaxValue));

        /// <summary>
        /// Each input is clamped to at least zero, so deaths are the only negative term: 10 kills,
        /// 4 deaths, 2 assists, 20 score, 1 MVP and 1000 damage give 20+1.5-2+5+1.5+4 = 30, while 0
        /// kills and 4 deaths give -2.
        /// </summary>
        internal static double ComputeMatchPerformance(UdpRankedPlayerSnapshot p)=>Math.Max(0,p.Kills)*2d+Math.Max(0,p.Assists)*0.75-Math.Max(0,p.Deaths)*0.5+Math.Max(0,p.Score)*0.25+Math.Max(0,p.Mvp)*1.5+Math.Max(0,p.Damage)/250.0;

        /// <summary>
        /// The key is built per mode through rules.Key, so one stats document can hold separate
        /// values for each ranked mode.
        /// </summary>
        private static int Stat(string suffix,int fallback,BsonDocument stats,RankedModeRules rules)=>GetNumber(stats,rules.Key(suffix),fallback);

        /// <summary>
        /// Every listed per-mode stat is overwritten, not merged: MMR goes back to 500, ranks and
        /// counters to 0, ban_code to -1 and client_key_contract to 1.
        /// </summary>
        private static void SetLegacyFallback(RankedModeRules rules,BsonDocument stats)
        {
            stats[rules.Key("current_mmr")]=500; stats[rules.Key("rank")]=0; stats[rules.Key("best_rank")]=0;
            stats[rules.Key("played_matches")]=0; stats[rules.WonMatchesKey]=0; stats[rules.CalibrationMatchCountKey]=0;
            stats[rules.Key("calibration_won_match_count")]=0; stats[rules.Key("calibration_status")]=0; stats[rules.Key("client_key_contract")]=1;
            stats[rules.Key("ban_code")]=-1; stats[rules.Key("ban_duration")]=0; stats[rules.Key("banned_match_no")]=0;
            stats[rules.Key("ban_reason")]=0; stats[rules.Key("banned_until")]=0; stats[rules.Key("last_match_status")]=0; stats[rules.Key("last_match_running")]=0;
        }

        /// <summary>
        /// For example, " C:\avatars\_default_red_7.png?v=2 " becomes
        /// "C:/avatars/_default_red_7.png" after trimming, slash unification and the cut at '?',
        /// then its last segment "_default_red_7.png".
        /// </summary>
        internal static string NormalizeIdentity(string? value)
        {
            if(string.IsNullOrWhiteSpace(value))return string.Empty;
            var text=value.Trim().Replace('\\','/');
            var split=text.IndexOfAny(['?','#']);
            if(split>=0)text=text[..split];
            var parts=text.Split(['/'],StringSplitOptions.RemoveEmptyEntries);
            // Text made only of slashes has no segments, so it is returned as it stands.
            return parts.Length>0?parts[^1]:text;
        }

        /// <summary>
        /// Candidates keep first-seen order with ordinal de-duplication: "_default_red_7" gives
        /// itself, then "7", "default_7" and "red_7" from its underscore parts.
        /// </summary>
        internal static string[] CandidateIdentities(string? requested)
        {
            var ids=new List<string>();
            void Add(string? value)
            {
                if(string.IsNullOrWhiteSpace(value))return;
                var normalized=value.Trim();
                if(!ids.Contains(normalized,StringComparer.Ordinal))ids.Add(normalized);
            }
            Add(requested);
            var normalizedRequest=NormalizeIdentity(requested);
            Add(normalizedRequest);
            if(normalizedRequest.StartsWith("_default_",StringComparison.OrdinalIgnoreCase))
            {
                var parts=normalizedRequest.Split('_',StringSplitOptions.RemoveEmptyEntries);
                if(parts.Length>0)
                {
                    var tail=parts[^1];
                    Add(tail);
                    Add("default_"+tail);
                    if(parts.Length>=2)Add(parts[^2]+"_"+tail);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Three shapes are accepted: BSON binary, a Base64 string or an array of numbers. Each is
        /// capped at 4 MiB, and an empty or too-large result returns null.
        /// </summary>
        internal static byte[]? ReadAvatarBinary(BsonValue value)
        {
            try
            {
                if(value.IsBsonBinaryData)
                {
                    var bytes=value.AsBsonBinaryData.Bytes;
                    return bytes.Length>0&&bytes.Length<=4*1024*1024?bytes:null;
                }
                if(value.IsString)
                {
                    var text=value.AsString.Trim();
                    if(text.Length==0)return null;
                    try
                    {
                        var bytes=Convert.FromBase64String(text);
                        return bytes.Length>0&&bytes.Length<=4*1024*1024?bytes:null;
                    }
                    catch{return null;}
                }
                if(!value.IsBsonArray)return null;
                // Non-numeric elements are dropped, but an element outside 0..255 makes the
                // checked cast throw, and the outer catch then rejects the whole array.
                var array=value.AsBsonArray.Where(x=>x.IsNumeric).Select(x=>checked((byte)x.ToInt32())).ToArray();
                return array.Length>0&&array.Length<=4*1024*1024?array:null;
            }
            catch{return null;}
        }

        internal static byte[]? ReadAvatarBinary(BsonDocument doc)
        {
            // Fields are tried in this order, and the first one that decodes to non-empty bytes
            // wins; an unreadable field just moves the search on to the next name.
            foreach(var name in new[]{"bytes","avatar","data","image","payload"})
            {
                if(!doc.TryGetValue(name,out var value)||value.IsBsonNull)continue;
                var bytes=ReadAvatarBinary(value);
                if(bytes is{Length:>0})return bytes;
            }
            return default;
        }

        internal static int ComputeXpNeededForLevel(int level)
        {
            if(level<=1)return 0;
            // The cap matches the formula itself at level 300, where n=299 rounds to 4813795.
            if(level>=300)return 4813795;
            const double linear=246.9810441965388;
            const double quadratic=53.0189558034612;
            var n=level-1d;
            // Level 2 gives n=1, so 53.02+246.98 = 300; level 3 gives 212.08+493.96, which rounds
            // to 706.
            return (int)Math.Round(quadratic*n*n+linear*n,MidpointRounding.AwayFromZero);
        }

        public readonly record struct CasualCurrencyRewardResult(bool Applied,double Amount,double OldValue,double NewValue);
}
