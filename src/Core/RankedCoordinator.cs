/*
 * Drives a ranked room through its lifecycle: filling until the required roster is present, a
 * timed confirmation vote, a hidden waiting and start phase, server approval of state requests
 * that clients write into C2, team forfeits and final MMR settlement. The host calls the public
 * On* hooks on room and player events and calls TickAsync periodically. Each hook returns at once
 * for rooms that IsRanked rejects. All room and player state is read and changed under
 * room.SyncRoot, and broadcasts started inside the lock are not awaited. Match results are written
 * to RankedStore before the final room state is published, and a store failure leaves finalization
 * open for a retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core
{
    /// <summary>
    /// Ranked flow state lives in two places: room.Properties, where the phase key C2 is also seen
    /// by clients, and room.Ranked, which every entry point creates on demand when it is null.
    /// </summary>
    internal sealed class RankedCoordinator
    {
        private const string RankedMode = "RankedDefuse";
        /// <summary>
        /// Sent as GameFailedErrorMsg whenever the room is cancelled before approval.
        /// </summary>
        private const string NotAllPlayersConnectedErrorJson = "{\"Code\":1,\"Message\":\"Not all players connected\",\"RpcExceptionCode\":0}";
        private readonly SwissServer _server;
        private readonly RankedRuntimeOptions _options;
        public RankedCoordinator(SwissServer server,RankedRuntimeOptions options){_server=server;_options=options;}
        /// <summary>
        /// A C0 of "RankedDefuse" matches by substring, and "competitive" matches by
        /// case-insensitive equality. Any mode matches once the room has a RankedExpectedPlayers
        /// property. A missing C0 becomes an empty string, so only that last test can pass.
        /// </summary>
        public bool IsRanked(GameRoom room)
        {
            var mode=Convert.ToString(room.Properties.GetValueOrDefault("C0"))??string.Empty;
            return mode.IndexOf("Ranked",StringComparison.OrdinalIgnoreCase)>=0
                || string.Equals(mode,"Competitive",StringComparison.OrdinalIgnoreCase)
                || room.Properties.ContainsKey("RankedExpectedPlayers");
        }
        /// <summary>
        /// Non-ranked rooms always get true. A ranked room gets false once it is finalized, either
        /// by the flag or by a post-match, failed or finished state, and also while C2 is 1 or 2.
        /// Otherwise it gets true only after approval or in a state that
        /// RankedStateRules.IsPreStart accepts.
        /// </summary>
        public bool ShouldKeepInactive(GameRoom room)
        {
            if (!IsRanked(room))
                return true;
            lock(room.SyncRoot)
            {
                _=room.Ranked ?? (room.Ranked=new RankedRoomState());
                var state=GetState(room);
                var finalized=GetBool(room.Properties,"ranked_finalized");
                // The state range counts as finalized even when the ranked_finalized flag was
                // never set.
                if((state>=RankedStateRules.FinalStatistics && state<=RankedStateRules.Reward) || state==RankedStateRules.GameFailed || state==RankedStateRules.GameFinished) finalized=true;
                if(finalized)
                    return false;
                if(state==1 || state==2)
                    return false;
                return room.Ranked.MatchApproved || IsPreApprovalRunningState(state);
            }
        }

        /// <summary>
        /// Raises the room's TTLs to at least the configured ranked values and never lowers them.
        /// It seeds phase 1 with C6 as the number of missing players: 10 required and 3 active
        /// gives 7, and more active than required gives 0.
        /// </summary>
        public void OnRoomCreated(GameRoom room)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                room.PlayerTtl=Math.Max(room.PlayerTtl,_options.PlayerTtlMs);
                room.EmptyRoomTtl=Math.Max(room.EmptyRoomTtl,_options.EmptyRoomTtlMs);
                room.Properties["C2"]=(byte)1;
                room.Properties["C6"]=Math.Max(0, RequiredPlayers(room)-room.ActivePlayerCount);
                room.Properties["ranked_match_id"]=room.Name;
                room.Properties["ranked_finalized"]=false;
                room.Properties["ranked_approved"]=false;
                room.Properties["swapped_team"]=false;
                _=room.Ranked ?? (room.Ranked=new RankedRoomState());
            }
        }

        /// <summary>
        /// Runs for both first joins and rejoins. Stats loading starts here and finishes later,
        /// outside this lock.
        /// </summary>
        public void OnPlayerJoined(GameRoom room,RoomPlayer player,bool rejoin)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                _=room.Ranked ?? (room.Ranked=new RankedRoomState());
                // A seat that already has both team keys keeps its team, so a rejoining player
                // returns to the same side.
                AssignTeam(room,player);
                player.Properties["conf_particip"]=false;
                player.Properties["disconnect_cause"]=(byte)0;
                // Only a player with no money yet gets a starting value, so a rejoin keeps its
                // balance. Team 2 reads CtMaxMoney and any other team reads TrMaxMoney; each
                // defaults to 10000 and is clamped to 0..10000.
                if(!player.Properties.ContainsKey("money"))
                    player.Properties["money"]=Math.Clamp(GetByte(player.Properties,"team")==2 ? GetInt(room.Properties,"CtMaxMoney",10000) : GetInt(room.Properties,"TrMaxMoney",10000),0,10000);
                room.Properties["C6"]=Math.Max(0, RequiredPlayers(room)-room.ActivePlayerCount);
                // Not awaited: the task takes room.SyncRoot on its own for each update after its
                // store calls, and it catches its own exceptions.
                _=LoadAndValidatePlayerAsync(room,player,rejoin);
                // A rejoin into an approved or pre-start match asks the client to restore. It also
                // clears the timers the absence started: the pre-approval missing timer and the
                // forfeit timer of the player's own team.
                if(rejoin && (room.Ranked.MatchApproved || IsPreApprovalRunningState(GetState(room))))
                {
                    player.Properties["restore_request"]=(byte)2;
                    room.Ranked.PreApprovalMissingSinceUtc=null;
                    var team=GetByte(player.Properties,"team");
                    if(team==1)room.Ranked.TrForfeitSinceUtc=null;
                    else if(team==2)room.Ranked.CtForfeitSinceUtc=null;
                }
            }
        }

        /// <summary>
        /// Confirmation begins only from phase 1, and only once the active count reaches the
        /// required count.
        /// </summary>
        public void OnJoinPublished(GameRoom room)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                if(GetState(room)!=1)return;
                if(room.ActivePlayerCount>=RequiredPlayers(room))
                    BeginConfirmation(room);
            }
        }

        /// <summary>
        /// Only a conf_particip change during phase 2 matters. A short roster resets to filling.
        /// Otherwise the countdown is republished with the current confirmed list, and once every
        /// active player has confirmed, the match starts without waiting for the deadline.
        /// </summary>
        public void OnPlayerPropertiesChanged(GameRoom room,RoomPlayer player,Dictionary<object,object> changed)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                if(changed.ContainsKey("conf_particip") && GetState(room)==2)
                {
                    // Once a player leaves warmup, reopen filling/reservations.
                    if(room.ActivePlayerCount<RequiredPlayers(room))
                    {
                        ResetToFilling(room);
                        BroadcastResetToFilling(room,"confirmation-player-left");
                        return;
                    }
                    UpdateConfirmation(room);
                    if(room.Players.Values.Where(p=>!p.IsInactive).All(p=>GetBool(p.Properties,"conf_particip")))
                        StartMatch(room);
                }
            }
        }

        /// <summary>
        /// Each request state written into C2 is answered with a routed state, a pause update or a
        /// settlement. Other states are ignored here.
        /// </summary>
        public void OnRoomPropertiesChanged(GameRoom room,Dictionary<object,object> changed)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                var state=GetState(room);
                if(state==RankedStateRules.RankedGameStartRequest)ApproveMatchStart(room);
                else if(state==RankedStateRules.RankedPauseStarting)ConsumePause(room);
                else if(state==RankedStateRules.TeamSwapStartRequest)ApproveTeamSwap(room);
                else if(state==RankedStateRules.RankedGameEndRequest)ApproveMatchEnd(room);
            }
        }

        /// <summary>
        /// When inactive is true, the player's seat is kept for a rejoin; when false, the player
        /// left for good. C6 is refreshed in every case.
        /// </summary>
        public void OnPlayerLeft(GameRoom room,RoomPlayer player,bool inactive)
        {
            if(!IsRanked(room))return;
            lock(room.SyncRoot)
            {
                _=room.Ranked ?? (room.Ranked=new RankedRoomState());
                var state=GetState(room);
                if(inactive)
                {
                    player.Properties["disconnect_cause"]=(byte)BoltServerDisconnectCause.RankedLeft;
                    player.LastSeenUtc=DateTime.UtcNow;
                }
                else if(room.Ranked.MatchApproved && !RankedStateRules.IsNativePostMatch(state) && state!=RankedStateRules.GameFailed)
                {
                    // A permanent leave from an approved match that is still running marks the
                    // player with cause 3.
                    player.Properties["disconnect_cause"]=(byte)3;
                }
                room.Properties["C6"]=Math.Max(0, RequiredPlayers(room)-room.ActivePlayerCount);
                // Phase 1 needs nothing more. In phase 2, only a roster that drops below the
                // requirement resets to filling.
                if(state==1 || state==2)
                {
                    if(state==2 && room.ActivePlayerCount<RequiredPlayers(room))
                    {
                        ResetToFilling(room);
                        BroadcastResetToFilling(room,"confirmation-player-left");
                    }
                    return;
                }
                // Before approval, a deliberate leave cancels the match at once. A dropped
                // connection only starts the missing timer, which TickAsync checks against the
                // warmup rejoin grace.
                if(!room.Ranked.MatchApproved)
                {
                    if(!inactive)
                    {
                        player.Properties["disconnect_cause"]=(byte)3;
                        CancelBeforeApproval(room,"explicit-leave-before-start");
                        return;
                    }
                    if(room.ActivePlayerCount < RequiredPlayers(room))
                        room.Ranked.PreApprovalMissingSinceUtc ??= DateTime.UtcNow;
                    return;
                }
                // After approval, a departure can leave one team with no active players, which
                // starts that team's forfeit timer.
                TryFinalizeTeamForfeit(room);
            }
        }

        /// <summary>
        /// Enforces the confirmation deadline, the warmup rejoin grace, player TTLs and team
        /// forfeit timers, and retries an end request whose earlier finalization failed. Awaiting
        /// is not allowed inside a lock statement, so broadcasts are gathered into roomPatch and
        /// playerPatches and sent after the lock is released.
        /// </summary>
        public async Task TickAsync(GameRoom room,CancellationToken token)
        {
            if(!IsRanked(room))return;
            Dictionary<object,object>? roomPatch=null;
            Dictionary<int,Dictionary<object,object>>? playerPatches=null;
            lock(room.SyncRoot)
            {
                _=room.Ranked ?? (room.Ranked=new RankedRoomState());
                var st=GetState(room);
                if(st==2)
                {
                    if(room.ActivePlayerCount<RequiredPlayers(room))
                    {
                        ResetToFilling(room);
                        roomPatch=BuildFillingPatch(room);
                    }
                    else
                    {
                        // Remaining seconds clamp at 0. A deadline left at default by
                        // ResetToFilling also yields 0.
                        var t=Math.Max(0d,(room.Ranked!.ConfirmationDeadlineUtc-DateTime.UtcNow).TotalSeconds);
                        // While time remains, the failure code is 5 with an empty unconfirmed
                        // list. At 0 it becomes 1, with the players who never confirmed.
                        SetExternal(room,(float)t,Confirmed(room),t<=0?(byte)1:(byte)5,t<=0?Unconfirmed(room):Array.Empty<string>());
                        roomPatch=new Dictionary<object,object>{["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"]};

                        if(t<=0)
                        {
                            // Photon ranked rooms fail warmup without starting a match
                            // when at least one expected player did not confirm.
                            playerPatches=new Dictionary<int,Dictionary<object,object>>();
                            foreach(var unconfirmed in room.Players.Values
                                .Where(p=>!p.IsInactive && !GetBool(p.Properties,"conf_particip")))
                            {
                                unconfirmed.Properties["disconnect_cause"]=(byte)7;
                                playerPatches[unconfirmed.ActorId]=new Dictionary<object,object>{["disconnect_cause"]=(byte)7};
                            }
                            ResetToFilling(room);
                            // The filling patch is merged over the countdown patch, so its
                            // RankedRoomExtParam, rebuilt by ResetToFilling, replaces the one set
                            // just above.
                            foreach(var patch in BuildFillingPatch(room))
                                roomPatch[patch.Key]=patch.Value;
                        }
                    }
                }
                else if(!room.Ranked.MatchApproved && IsPreApprovalRunningState(st))
                {
                    // Before approval in a pre-start state, a full roster clears the missing timer
                    // and retries a pending start request. A short roster cancels once the grace
                    // has run out.
                    if(room.ActivePlayerCount>=RequiredPlayers(room))
                    {
                        room.Ranked.PreApprovalMissingSinceUtc=null;
                        if(st==RankedStateRules.RankedGameStartRequest)ApproveMatchStart(room);
                    }
                    else
                    {
                        room.Ranked.PreApprovalMissingSinceUtc??=DateTime.UtcNow;
                        // The grace is never shorter than one second. With WarmupRejoinGraceMs at
                        // 30000 and a timer started 31 s ago, remaining is 0 and the match is
                        // cancelled.
                        var grace=TimeSpan.FromMilliseconds(Math.Max(1000,_options.WarmupRejoinGraceMs));
                        var remaining=Math.Max(0d,(grace-(DateTime.UtcNow-room.Ranked.PreApprovalMissingSinceUtc.Value)).TotalSeconds);
                        if(remaining<=0)CancelBeforeApproval(room,"warmup-rejoin-timeout");
                    }
                }
                else if(room.Ranked.MatchApproved && !RankedStateRules.IsNativePostMatch(st) && st!=RankedStateRules.GameFailed)
                {
                    // After approval, an inactive player whose LastSeenUtc is at least PlayerTtlMs
                    // old is marked RankedLeft before the forfeit check runs.
                    foreach(var inactive in room.Players.Values.Where(p=>p.IsInactive))
                        if(DateTime.UtcNow-inactive.LastSeenUtc>=TimeSpan.FromMilliseconds(_options.PlayerTtlMs))
                            inactive.Properties["disconnect_cause"]=(byte)BoltServerDisconnectCause.RankedLeft;
                    TryFinalizeTeamForfeit(room);
                }
                else if(st==RankedStateRules.RankedGameEndRequest)ApproveMatchEnd(room);
            }
            if(roomPatch!=null)
                await _server.BroadcastRoomPropertiesAsync(room,roomPatch,token);
            if(playerPatches!=null)
                foreach(var playerPatch in playerPatches)
                    await _server.BroadcastPlayerPropertiesAsync(room,playerPatch.Key,playerPatch.Value,token);
        }

        /// <summary>
        /// Checks the ranked queue for the room's mode, then loads MMR and rank into the player's
        /// properties. On a first join, a player the queue refuses is marked with cause 7 and made
        /// inactive. Any store or broadcast exception ends the method silently, and the player
        /// keeps whatever RankedStats it had.
        /// </summary>
        private async Task LoadAndValidatePlayerAsync(GameRoom room,RoomPlayer player,bool rejoin)
        {
            try
            {
                var mode=RankedModeRules.Detect(Convert.ToString(room.Properties.GetValueOrDefault("C0")),room.Name);
                var queue=await _server.RankedStore.GetQueueStatusAsync(player.UserId,mode);
                // A rejoin returns to this room's own running match, which the store lists as unfinished.
                if(!queue.Allowed && !rejoin)
                {
                    lock(room.SyncRoot)
                    {
                        player.Properties["disconnect_cause"]=(byte)7;
                        player.IsInactive=true;
                    }
                    await _server.BroadcastPlayerPropertiesAsync(room,player.ActorId,new Dictionary<object,object>{["disconnect_cause"]=(byte)7},CancellationToken.None);
                    return;
                }
                var stats=await _server.RankedStore.GetStatsAsync(player.UserId,mode);
                Dictionary<object,object> patch;
                lock(room.SyncRoot)
                {
                    // The player may have left while stats were loading, so the write is skipped
                    // for a seat no longer in the room.
                    if(!room.Players.ContainsKey(player.ActorId))return;
                    player.RankedStats=stats;
                    player.Properties["target_mmr"]=stats.Mmr;
                    player.Properties["current_rank"]=stats.Rank;
                    patch=new Dictionary<object,object>{["target_mmr"]=stats.Mmr,["current_rank"]=stats.Rank};
                }
                await _server.BroadcastPlayerPropertiesAsync(room,player.ActorId,patch,CancellationToken.None);
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Sets the deadline, moves to phase 2, closes the room and clears every confirmation, so
        /// earlier votes cannot carry over.
        /// </summary>
        private void BeginConfirmation(GameRoom room)
        {
            room.Ranked!.ConfirmationDeadlineUtc=DateTime.UtcNow.AddSeconds(_options.ConfirmationSeconds);
            room.Properties["C2"]=(byte)2;
            room.IsOpen=false;
            foreach(var p in room.Players.Values)p.Properties["conf_particip"]=false;
            SetExternal(room,_options.ConfirmationSeconds,Array.Empty<string>(),5,Array.Empty<string>());
            _=_server.BroadcastRoomPropertiesAsync(room,new Dictionary<object,object>{["C2"]=(byte)2,["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"]},CancellationToken.None);
        }

        private void UpdateConfirmation(GameRoom room)
        {
            var t=Math.Max(0d,(room.Ranked!.ConfirmationDeadlineUtc-DateTime.UtcNow).TotalSeconds);
            SetExternal(room,(float)t,Confirmed(room),5,Array.Empty<string>());
            _=_server.BroadcastRoomPropertiesAsync(room,new Dictionary<object,object>{["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"]},CancellationToken.None);
        }

        /// <summary>
        /// Re-checks the roster because a player can drop between the last confirmation and this
        /// call. The room enters WaitingPlayers closed and hidden, and approval stays false until a
        /// start request passes ApproveMatchStart.
        /// </summary>
        private void StartMatch(GameRoom room)
        {
            if(room.ActivePlayerCount<RequiredPlayers(room))
            {
                ResetToFilling(room);
                BroadcastResetToFilling(room,"start-roster-incomplete");
                return;
            }
            room.Properties["C2"]=(byte)RankedStateRules.WaitingPlayers;
            room.Properties["C6"]=0;
            room.IsOpen=false;
            room.IsVisible=false;
            room.Ranked!.StartedUtc=DateTime.UtcNow;
            room.Ranked.MatchApproved=false;
            room.Properties["ranked_approved"]=false;
            SetExternal(room,0,Confirmed(room),0,Array.Empty<string>());
            _=_server.BroadcastRoomPropertiesAsync(room,new Dictionary<object,object>{["C2"]=(byte)RankedStateRules.WaitingPlayers,["C6"]=0,["ranked_approved"]=false,["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"]},CancellationToken.None);
        }

        /// <summary>
        /// Approval needs the full roster. Otherwise the missing timer starts if it is not already
        /// running, and the request stays pending for TickAsync to retry. On approval, any earlier
        /// failure message is dropped, clients are routed to RoundStarting, and the running match
        /// is recorded in RankedStore without awaiting.
        /// </summary>
        private void ApproveMatchStart(GameRoom room)
        {
            if(room.ActivePlayerCount<RequiredPlayers(room))
            {
                room.Ranked ??= new RankedRoomState();
                room.Ranked.PreApprovalMissingSinceUtc ??= DateTime.UtcNow;
                return;
            }
            room.Ranked ??= new RankedRoomState();
            room.Ranked.MatchApproved=true;
            room.Properties["ranked_approved"]=true;
            var patch=new Dictionary<object,object>{
                ["ranked_approved"]=true,
                ["ranked_cancelled"]=false,
                ["RouteToGameStateId"]=(byte)RankedStateRules.RoundStarting
            };
            room.Properties.Remove("GameFailedErrorMsg");
            room.Properties["RouteToGameStateId"]=(byte)RankedStateRules.RoundStarting;
            _=_server.BroadcastRoomPropertiesAsync(room,patch,CancellationToken.None);
            _ = _server.RankedStore.UpsertUdpRunningMatchAsync(room);
        }

        /// <summary>
        /// Each team's pause flag at 1 becomes 2. Only changed flags are broadcast, and nothing is
        /// sent when neither flag is 1.
        /// </summary>
        private void ConsumePause(GameRoom room)
        {
            var patch=new Dictionary<object,object>();
            foreach(var key in new[]{"Tr_Pause","Ct_Pause"})
                if(GetInt(room.Properties,key)==1)
                {
                    room.Properties[key]=(byte)2;
                    patch[key]=(byte)2;
                }
            if(patch.Count>0)_=_server.BroadcastRoomPropertiesAsync(room,patch,CancellationToken.None);
        }

        private void ApproveMatchEnd(GameRoom room)
        {
            room.Ranked ??= new RankedRoomState();
            if(GetBool(room.Properties,"ranked_finalized") || GetBool(room.Properties,"ranked_finalization_started")) return;
            FinalizeMatch(room);
        }

        /// <summary>
        /// Does nothing a second time, after either a cancel or finalization. Inactive players fill
        /// the unconfirmed slot of RankedRoomExtParam with failure code 4, and clients are routed
        /// to GameFailed.
        /// </summary>
        private void CancelBeforeApproval(GameRoom room,string reason)
        {
            if(room.Ranked?.Cancelled==true || GetBool(room.Properties,"ranked_finalized"))return;
            room.Ranked=room.Ranked ?? new RankedRoomState();
            room.Ranked.Cancelled=true;
            room.Ranked.MatchApproved=false;
            room.IsOpen=false;
            room.IsVisible=false;
            room.Properties["ranked_approved"]=false;
            room.Properties["ranked_cancelled"]=true;
            SetExternal(room,0,Array.Empty<string>(),4,room.Players.Values.Where(p=>p.IsInactive).Select(p=>p.UserId).ToArray());
            room.Properties["GameFailedErrorMsg"]=NotAllPlayersConnectedErrorJson;
            room.Properties["RouteToGameStateId"]=(byte)RankedStateRules.GameFailed;
            _=_server.BroadcastRoomPropertiesAsync(room,new Dictionary<object,object>{["ranked_approved"]=false,["ranked_cancelled"]=true,["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"],["GameFailedErrorMsg"]=NotAllPlayersConnectedErrorJson,["RouteToGameStateId"]=(byte)RankedStateRules.GameFailed},CancellationToken.None);
        }

        /// <summary>
        /// Each team's timer starts when the team has members but none of them active, and clears
        /// as soon as one is active. Only an empty team facing active opponents can lose. With
        /// TeamForfeitGraceMs 500 the grace becomes 1 s, so if team 1 has been inactive for 2 s
        /// while team 2 is active, remaining is 0 and team 2 wins by give-up.
        /// </summary>
        private void TryFinalizeTeamForfeit(GameRoom room)
        {
            if(GetBool(room.Properties,"ranked_finalized") || room.Ranked?.MatchApproved!=true)
                return;
            var trActive=ActiveTeamCount(room,1);
            var ctActive=ActiveTeamCount(room,2);
            var now=DateTime.UtcNow;
            var grace=TimeSpan.FromMilliseconds(Math.Max(1000,_options.TeamForfeitGraceMs));

            if(trActive>0)room.Ranked.TrForfeitSinceUtc=null;
            else if(TeamHasAnyActor(room,1))room.Ranked.TrForfeitSinceUtc??=now;
            if(ctActive>0)room.Ranked.CtForfeitSinceUtc=null;
            else if(TeamHasAnyActor(room,2))room.Ranked.CtForfeitSinceUtc??=now;

            if(trActive==0 && ctActive>0)
            {
                // With no timer, as for a team that never had a member, elapsed is 0 and at least
                // one second of grace remains, so no forfeit follows.
                var elapsed=now-room.Ranked.TrForfeitSinceUtc.GetValueOrDefault(now);
                if(Math.Max(0,(grace-elapsed).TotalSeconds)<=0)
                    FinalizeMatch(room,winningTeam:2,isGiveUp:true,"tr-team-left-timeout");
            }
            else if(ctActive==0 && trActive>0)
            {
                var elapsed=now-room.Ranked.CtForfeitSinceUtc.GetValueOrDefault(now);
                if(Math.Max(0,(grace-elapsed).TotalSeconds)<=0)
                    FinalizeMatch(room,winningTeam:1,isGiveUp:true,"ct-team-left-timeout");
            }
        }

        private static bool TeamHasAnyActor(GameRoom room,byte team)
        {
            // A remembered rejoin seat counts as team membership even while inactive.
            // It does *not* count as active, so forfeit must still run.
            return room.Players.Values.Any(p=>GetByte(p.Properties,"team")==team);
        }

        private void ApproveTeamSwap(GameRoom room)
        {
            room.Properties["RouteToGameStateId"]=(byte)RankedStateRules.TeamSwap;
            _=_server.BroadcastRoomPropertiesAsync(room,new Dictionary<object,object>{["RouteToGameStateId"]=(byte)RankedStateRules.TeamSwap},CancellationToken.None);
        }


        /// <summary>
        /// Maps the losing match_team to its internal team through any player on it, then gives the
        /// other team a give-up win. Nothing changes when no such player has team 1 or 2, or when
        /// the match is already finalized.
        /// </summary>
        public void FinalizeSurrender(GameRoom room,byte losingMatchTeam,string reason)
        {
            lock(room.SyncRoot)
            {
                if(GetBool(room.Properties,"ranked_finalized"))return;
                var losingInternalTeam=room.Players.Values
                    .Where(p=>GetByte(p.Properties,"match_team")==losingMatchTeam)
                    .Select(p=>GetByte(p.Properties,"team"))
                    .FirstOrDefault(t=>t==1||t==2);
                if(losingInternalTeam==0)return;
                var winner=losingInternalTeam==1?(byte)2:(byte)1;
                FinalizeMatch(room,winner,true,reason);
            }
        }

        /// <summary>
        /// CtScore 13 against TrScore 9 gives winner 2, the reverse gives 1, and equal scores give
        /// 0, a draw.
        /// </summary>
        private void FinalizeMatch(GameRoom room)
        {
            var ct=GetInt(room.Properties,"CtScore");var tr=GetInt(room.Properties,"TrScore");
            var winner=(byte)(ct==tr?0:(ct>tr?2:1));FinalizeMatch(room,winner,false,"score");
        }

        /// <summary>
        /// Builds every player's result from their pre-match RankedStats and writes it to the
        /// player's properties. The results go to PublishFinalStateAsync, which stores them before
        /// the room is routed to FinalStatistics.
        /// </summary>
        private void FinalizeMatch(GameRoom room,byte winningTeam,bool isGiveUp,string reason)
        {
            if(GetBool(room.Properties,"ranked_finalized") || GetBool(room.Properties,"ranked_finalization_started"))return;
            // Mark finalization as owned under the lock, but do not publish the
            // terminal 202 result until the ranked store has committed.
            room.Properties["ranked_finalization_started"]=true;
            var ct=GetInt(room.Properties,"CtScore");var tr=GetInt(room.Properties,"TrScore");
            var draw=winningTeam==0;
            var results=new Dictionary<string,RankedPlayerResult>(StringComparer.Ordinal);
            var playerPublishTasks=new List<Task>();
            foreach(var player in room.Players.Values)
            {
                var stats=player.RankedStats;
                var oldMmr=stats.Mmr;
                var won=GetByte(player.Properties,"team")==winningTeam && winningTeam!=0;
                // MMR rises by WinMmr on a win and falls by LoseMmr on a loss, never below 0; a
                // draw leaves it unchanged. Outside a draw, a player whose team is not the winner
                // counts as a loss, including an unassigned one.
                var newMmr=Math.Max(0,oldMmr+(draw?0:won?_options.WinMmr:-_options.LoseMmr));
                var oldRank=RankByMmr(oldMmr);var newRank=RankByMmr(newMmr);
                var played=stats.PlayedMatches+1;var wins=stats.WonMatches+(won?1:0);
                // The calibration count caps at 10, and the result carries the matches left: a
                // player with 3 calibration matches reaches 4 and sees 6 remaining.
                var calCount=Math.Min(10,stats.CalibrationMatchCount+1);
                var calWins=stats.CalibrationWonMatches+(won?1:0);
                var result=new Dictionary<object,object>{["IsSuccessful"]=true,["RankNew"]=newRank,["RankOld"]=oldRank,["CalibrationMatchCount"]=Math.Max(0,10-calCount),["Mmr"]=newMmr,["DeltaMmr"]=newMmr-oldMmr};
                player.Properties["rank_assigment_result_prop"]=result;
                player.Properties["result_rank"]=result;
                player.Properties["target_mmr"]=newMmr;
                // The outcome code is 3 for a draw, 1 for a win and 2 for a loss. Best rank keeps
                // the higher of the stored best and the new rank.
                results[player.UserId]=new RankedPlayerResult(newMmr,newRank,played,wins,calCount,calWins,oldMmr,oldRank,newMmr-oldMmr,Math.Max(stats.BestRank,newRank),won,!draw&&!won,draw,false,false,draw?3:won?1:2,Math.Max(0,10-calCount),0,0,0);
                // These broadcasts start inside the loop; PublishFinalStateAsync awaits them after
                // the store call.
                playerPublishTasks.Add(_server.BroadcastPlayerPropertiesAsync(room,player.ActorId,new Dictionary<object,object>{["rank_assigment_result_prop"]=player.Properties["rank_assigment_result_prop"],["result_rank"]=player.Properties["result_rank"],["target_mmr"]=newMmr},CancellationToken.None));
            }
            var roomPatch=new Dictionary<object,object>{
                ["ranked_finalized"]=true,
                ["ranked_approved"]=true,
                ["ranked_cancelled"]=false,
               ["RouteToGameStateId"]=(byte)RankedStateRules.FinalStatistics};
            _=PublishFinalStateAsync(room,playerPublishTasks,roomPatch,ct,tr,results);
        }

        /// <summary>
        /// The store call comes first. If it throws, none of the room patch is published and the
        /// catch releases the started flag for a retry. On success, the flags, the route and the
        /// committed stats are set under the lock and then broadcast.
        /// </summary>
        private async Task PublishFinalStateAsync(GameRoom room,List<Task> playerPublishTasks,Dictionary<object,object> finalRoomPatch,int ctScore,int trScore,Dictionary<string,RankedPlayerResult> persistedResults)
        {
            try
            {
                await _server.RankedStore.FinalizeAsync(room,ctScore,trScore,persistedResults);
                await Task.WhenAll(playerPublishTasks);
                int oldMaster,newMaster;
                lock(room.SyncRoot)
                {
                    room.Properties["ranked_finalized"]=true;
                    room.Properties["ranked_finalization_started"]=false;
                    room.Properties["RouteToGameStateId"]=(byte)RankedStateRules.FinalStatistics;
                    // Stats move on only once stored, so a retry after a store failure starts from the same values.
                    foreach(var player in room.Players.Values)
                        if(persistedResults.TryGetValue(player.UserId,out var r))
                            player.RankedStats=new RankedStats(r.NewMmr,r.NewRank,r.PlayedMatches,r.WonMatches,r.CalibrationMatchCount,r.CalibrationWonMatches,0,-1,0,0,0,0,0,0);
                    // The master id is compared before and after SwissServer.EnsureMaster. A
                    // change to a non-zero id is added to the final patch, so clients receive it
                    // together with the result.
                    oldMaster=room.MasterClientId;
                    SwissServer.EnsureMaster(room);
                    newMaster=room.MasterClientId;
                    if(newMaster!=oldMaster && newMaster!=0)
                        finalRoomPatch[RoomProperties.MasterClientId]=newMaster;
                }
                await _server.BroadcastRoomPropertiesAsync(room,finalRoomPatch,CancellationToken.None);
            }
            catch(Exception)
            {
                lock(room.SyncRoot)
                {
                    // Release the finalization owner so the next room tick can retry.
                    room.Properties["ranked_finalization_started"]=false;
                }
            }
        }

        /// <summary>
        /// Returns the room to phase 1, open and visible, and drops approval, cancellation and the
        /// confirmation deadline. Callers broadcast the change themselves, through
        /// BroadcastResetToFilling or BuildFillingPatch.
        /// </summary>
        private void ResetToFilling(GameRoom room)
        {
            room.Ranked ??= new RankedRoomState();
            room.Ranked.ConfirmationDeadlineUtc=default;
            room.Ranked.MatchApproved=false;
            room.Ranked.Cancelled=false;
            room.Properties["ranked_approved"]=false;
            room.Properties["ranked_cancelled"]=false;
            room.Properties["C2"]=(byte)1;
            room.IsOpen=true;
            room.IsVisible=true;
            // Named before the reset below clears every confirmation.
            SetExternal(room,0,Array.Empty<string>(),1,Unconfirmed(room));
            foreach(var p in room.Players.Values)p.Properties["conf_particip"]=false;
            room.Properties["C6"]=Math.Max(0, RequiredPlayers(room)-room.ActivePlayerCount);
        }

        private void BroadcastResetToFilling(GameRoom room,string reason)
        {
            _=_server.BroadcastRoomPropertiesAsync(room,BuildFillingPatch(room),CancellationToken.None);
        }

        /// <summary>
        /// Reads C6 and RankedRoomExtParam with the dictionary indexer, so it relies on both keys
        /// existing, as they do after ResetToFilling; a missing key throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<object,object> BuildFillingPatch(GameRoom room)=>new()
        {
            ["C2"]=(byte)1,
            ["C6"]=room.Properties["C6"],
            ["ranked_approved"]=false,
            ["ranked_cancelled"]=false,
            ["RankedRoomExtParam"]=room.Properties["RankedRoomExtParam"]
        };

        /// <summary>
        /// Balances by counting every seat, active or not: with 2 on team 1 and 1 on team 2, the
        /// new player goes to team 2, and ties go to team 1. match_team mirrors this as 0 for team
        /// 1 and 1 for team 2.
        /// </summary>
        private void AssignTeam(GameRoom room,RoomPlayer player)
        {
            if(player.Properties.ContainsKey("team") && player.Properties.ContainsKey("match_team"))
                return;
            var tr=room.Players.Values.Count(p=>GetByte(p.Properties,"team")==1);
            var ct=room.Players.Values.Count(p=>GetByte(p.Properties,"team")==2);
            var team=tr<=ct?(byte)1:(byte)2;
            player.Properties["team"]=team;
            player.Properties["match_team"]=(byte)(team==1?0:1);
        }

        private static int ActiveTeamCount(GameRoom room,byte team)=>room.Players.Values.Count(p=>!p.IsInactive && GetByte(p.Properties,"team")==team);

        private static bool IsPreApprovalRunningState(byte state)
            => RankedStateRules.IsPreStart(state);

        /// <summary>
        /// RankedExpectedPlayers 10 gives 8 with MaxPlayers 8 and 10 with MaxPlayers 0. A value
        /// that is zero or below, or that fails to convert, falls back to the options, where a
        /// RequiredPlayers of zero or below means MaxPlayers.
        /// </summary>
        private int RequiredPlayers(GameRoom room)
        {
            // The room's explicit expected-player count wins over the configured default.
            if(room.Properties.TryGetValue("RankedExpectedPlayers",out var explicitValue))
            {
                try
                {
                    var explicitPlayers=Convert.ToInt32(explicitValue);
                    if(explicitPlayers>0)
                        return Math.Min(explicitPlayers,room.MaxPlayers==0?explicitPlayers:room.MaxPlayers);
                }
                catch{}
            }

            if(_options.RequiredPlayers<=0)return room.MaxPlayers;
            return Math.Min(_options.RequiredPlayers,room.MaxPlayers==0?_options.RequiredPlayers:room.MaxPlayers);
        }
        private static byte GetState(GameRoom room)=>GetByte(room.Properties,"C2");
        /// <summary>
        /// Inactive players appear in neither Confirmed nor Unconfirmed.
        /// </summary>
        private static string[] Confirmed(GameRoom room)=>room.Players.Values.Where(p=>!p.IsInactive && GetBool(p.Properties,"conf_particip")).Select(p=>p.UserId).ToArray();
        private static string[] Unconfirmed(GameRoom room)=>room.Players.Values.Where(p=>!p.IsInactive && !GetBool(p.Properties,"conf_particip")).Select(p=>p.UserId).ToArray();
        /// <summary>
        /// Keys are 1 for time left, 2 for confirmed ids, 3 for the failure code and 4 for
        /// unconfirmed ids. The whole value is replaced on each call.
        /// </summary>
        private static void SetExternal(GameRoom room,float time,string[] confirmed,byte failure,string[] unconfirmed)=>room.Properties["RankedRoomExtParam"]=new Dictionary<object,object>{[(byte)1]=time,[(byte)2]=confirmed,[(byte)3]=failure,[(byte)4]=unconfirmed};
        /// <summary>
        /// These readers return the default when the key is missing, null or fails to convert; for
        /// example, GetByte on an int 300 overflows and yields 0.
        /// </summary>
        internal static bool GetBool(Dictionary<object,object> p,object k,bool d=false){try{return p.TryGetValue(k,out var v)&&v!=null?Convert.ToBoolean(v):d;}catch{return d;}}
        internal static byte GetByte(Dictionary<object,object> p,object k,byte d=0){try{return p.TryGetValue(k,out var v)&&v!=null?Convert.ToByte(v):d;}catch{return d;}}
        internal static int GetInt(Dictionary<object,object> p,object k,int d=0){try{return p.TryGetValue(k,out var v)&&v!=null?Convert.ToInt32(v):d;}catch{return d;}}
        /// <summary>
        /// Ranks step every 100 MMR from 300: below 300 is 0, 450 is 2, 1750 is 15, 1800 to 2099 is
        /// 16, and 2100 and above is 17.
        /// </summary>
        public static int RankByMmr(int mmr)=>mmr<300?0:mmr<400?1:mmr<500?2:mmr<600?3:mmr<700?4:mmr<800?5:mmr<900?6:mmr<1000?7:mmr<1100?8:mmr<1200?9:mmr<1300?10:mmr<1400?11:mmr<1500?12:mmr<1600?13:mmr<1700?14:mmr<1800?15:mmr<2100?16:17;
    }
}
