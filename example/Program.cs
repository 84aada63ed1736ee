/*
 * One match of the controllers, with this program as the engine (GameObject, scene loads, frames),
 * as the game (the callbacks and its rules, the local player's waves) and as the other devices
 * (remote players on the stand-in Photon server).
 * Usage: single N | team | code CODE | replay
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

class Program
{
    /// <summary>
    /// Scheduled actions, each keyed by the engine time (Time.realtimeSinceStartup) when it falls
    /// due. After adds entries, and the main loop runs and removes them once that time has passed.
    /// </summary>
    static readonly List<KeyValuePair<double, Action>> later = new List<KeyValuePair<double, Action>>();
    /// <summary>
    /// The simulated other devices, in creation order p2, p3, p4. In Play, a remote's index in this
    /// list sets when it dies in free-for-all.
    /// </summary>
    static readonly List<Remote> remotes = new List<Remote>();
    static PVPBaseController controller;
    /// <summary>
    /// Kept here so Play can advance the local player's record through room.me, which
    /// InitLocalPlayerData sets.
    /// </summary>
    static RoomScene room = new RoomScene();
    static string mode;
    static string code;
    /// <summary>
    /// Counts StartGame events. Scheduled wave chains check it against the match they were started
    /// for, so they stop once a rematch begins, and the second start ends the run.
    /// </summary>
    static int starts;
    static bool done;

    static int Main(string[] args)
    {
        mode = args.Length > 0 ? args[0] : "single";
        bool team = mode == "team";
        // For example, "single 3" gives 3 players, "team" gives 4 and every other mode gives 2. A
        // non-number after single makes int.Parse throw.
        int players = mode == "single" && args.Length > 1 ? int.Parse(args[1]) : team ? 4 : 2;
        code = mode == "code" && args.Length > 1 ? args[1] : "abc123";
        // Exit code 2 marks bad arguments, 1 a run that timed out without a result, and 0 a run
        // that a flow event finished.
        if (players < 2 || players > 4 || (mode != "single" && mode != "team" && mode != "code" && mode != "replay"))
        {
            Console.WriteLine("usage: single N (2 to 4) | team | code CODE | replay");
            return 2;
        }

        GameObject gameObject = new GameObject("PvP");
        // Only "team" uses the team handler; single, code and replay all run the free-for-all
        // handler.
        controller = team ? (PVPBaseController)gameObject.AddComponent<PVPTeamGameFlowHandler>() : gameObject.AddComponent<PVPSingleGameFlowHandler>();
        controller.roomCallback = room;
        // Remotes are named p2 up to p{players}. In team mode p4 clears a wave every second and
        // the others every 3 s, so its side pulls ahead.
        for (int i = 2; i <= players; i++) remotes.Add(new Remote("p" + i, team && i == 4 ? 1 : 3));

        PvPGameConfig config = new PvPGameConfig { maxPlayer = players, bet = 50, betType = 1, password = code };
        // Each remote gets a fresh record before matchmaking starts, so remote.data is set before
        // the main loop tries to join it.
        controller.Connect(connected =>
        {
            Print("connected: " + connected);
            foreach (Remote remote in remotes) remote.player.SetCustomProperties(remote.Init());
            if (mode == "code") controller.CreateRoomWithCode(config);
            else controller.QuickPlay(config);
        }, 1);

        // The run ends when a flow event sets done, or after 600 s of engine time.
        while (!done && Time.realtimeSinceStartup < 600)
        {
            EngineLoop.Frame();
            // FindAll takes a snapshot, so actions that schedule more work, such as the wave
            // chains, add to later without disturbing this pass. Those new entries run on a later
            // pass.
            foreach (KeyValuePair<double, Action> due in later.FindAll(p => p.Key <= Time.realtimeSinceStartup))
            {
                later.Remove(due);
                due.Value();
            }
            // Remotes join only after the local client is in a room, and each joins once. The
            // server carries out the join a frame later, under the local room's name.
            if (PhotonNetwork.room != null)
                foreach (Remote remote in remotes)
                    if (!remote.joined && remote.data != null)
                    {
                        remote.joined = true;
                        PhotonServer.JoinRoom(remote.player, PhotonNetwork.room.Name);
                    }
        }
        Print(done ? "end" : "no result");
        return done ? 0 : 1;
    }

    static void After(double seconds, Action action)
    {
        // The due time is measured from now: After(2, a) called at 10.5 s makes a due at 12.5 s.
        later.Add(new KeyValuePair<double, Action>(Time.realtimeSinceStartup + seconds, action));
    }

    static void Print(string line)
    {
        // Each line is prefixed with the engine time, right-aligned to 7 characters with two
        // decimals, such as "[  12.50s]".
        Console.WriteLine("[{0,7:0.00}s] {1}", Time.realtimeSinceStartup, line);
    }

    /// <summary>What the engine and the other devices do when the controller reports a flow event.</summary>
    static void OnFlow(PvPGameFlowEvent flow)
    {
        switch (flow)
        {
            case PvPGameFlowEvent.LoadingWaitingRoom:
                // Stands for the engine finishing the waiting-room load half a second later.
                After(0.5, () => controller.FireGameEvent(PvPSyncDataCode.LoadRoomCompleted));
                break;
            case PvPGameFlowEvent.AllPlayerJoinedRoomDone:
                foreach (Remote remote in remotes)
                {
                    // After a game has started, the remotes' records and flags are reset before a
                    // new round. For the first round, Init already ran in the connect callback.
                    if (starts > 0) remote.player.SetCustomProperties(remote.Init());
                    // A raised event reaches every player in the room except its sender, so the
                    // local client receives each remote's level data through OnEventCall.
                    PhotonServer.RaiseEvent(remote.player, (byte)PvPSyncDataCode.LevelData, "{\"level\":" + remote.player.ID + "}");
                }
                // In code mode the local player leaves and asks for a room named after the code
                // plus "-gone". No such room exists, so the join is refused, and the
                // JoinRoomFailed case below ends the run.
                if (mode == "code")
                    controller.LeaveRoom(() => controller.JoinRoomWithCode(new PvPGameConfig { maxPlayer = 2, password = code + "-gone" }));
                break;
            case PvPGameFlowEvent.JoinRoomFailed:
                done = true;
                break;
            case PvPGameFlowEvent.StartLoadingGameScene:
                // The game scene is installed a second later, standing in for the scene load, and
                // only then reports its load. This gives the controller a gameCallback before play
                // begins, while the remotes report their load at once with "d" = 1.
                After(1, () =>
                {
                    controller.gameCallback = new GameScene();
                    controller.FireGameEvent(PvPSyncDataCode.LoadGamePlayCompleted);
                });
                foreach (Remote remote in remotes) remote.Send(PvPSyncDataCode.LoadGamePlayCompleted, "d", 1);
                break;
            case PvPGameFlowEvent.StartGame:
                // The first StartGame starts the waves; the second, which is the rematch in replay
                // mode, ends the run.
                if (++starts == 2) done = true;
                else Play(starts);
                break;
            case PvPGameFlowEvent.WinGame:
            case PvPGameFlowEvent.LoseGame:
                // Outside replay mode, a result ends the run. In replay mode, after 1 s, every
                // remote sends a room change and then its rematch flag, and the local player asks
                // for a replay too.
                if (mode != "replay") done = true;
                else After(1, () =>
                {
                    Print("replay by all");
                    foreach (Remote remote in remotes)
                    {
                        remote.Send(PvPSyncDataCode.RoomDataChange);
                        remote.Send(PvPSyncDataCode.RequestReplay, "j", 1);
                    }
                    controller.Replay();
                });
                break;
        }
    }

    /// <summary>The local player clears a wave every 2 s; remotes clear one every few seconds, and
    /// in free-for-all the slower ones die after 9 s and more.</summary>
    static void Play(int match)
    {
        // Declared before it is assigned so that the lambda can reschedule itself.
        Action wave = null;
        wave = () =>
        {
            if (starts != match || done) return;
            room.me.wave++;
            // waveTime grows by the 2 s each local wave takes: after three waves the record holds
            // wave 3 and waveTime 6.
            room.me.waveTime += 2;
            controller.FireGameEvent(PvPSyncDataCode.GameDataChange, room.me);
            After(2, wave);
        };
        After(2, wave);
        for (int i = 0; i < remotes.Count; i++)
        {
            Remote remote = remotes[i];
            Action remoteWave = null;
            remoteWave = () =>
            {
                // A defeated remote stops clearing waves, so its record stays frozen from then on.
                if (starts != match || done || remote.data.isDefeat) return;
                remote.data.wave++;
                remote.data.waveTime += remote.secondsPerWave;
                remote.Send(PvPSyncDataCode.GameDataChange);
                After(remote.secondsPerWave, remoteWave);
            };
            After(remote.secondsPerWave, remoteWave);
            // Free-for-all only: remote i dies 9 + 2i s after the start, so p2 dies at 9 s, p3 at
            // 11 s and p4 at 13 s. Each sends its record together with the death flag.
            if (!(controller is PVPTeamGameFlowHandler))
                After(9 + 2 * i, () =>
                {
                    if (starts != match || done) return;
                    remote.data.isDefeat = true;
                    remote.Send(PvPSyncDataCode.Death, "f", 1);
                });
        }
    }

    /// <summary>Another device, playing as its own PvPPlayerEventHandler would.</summary>
    class Remote
    {
        public readonly PhotonPlayer player;
        public PvPPlayerData data;
        /// <summary>
        /// The delay between this remote's waves, which is also added to its waveTime on each wave.
        /// </summary>
        public readonly int secondsPerWave;
        /// <summary>
        /// Set once the remote has been asked to join, so the main loop asks only once.
        /// </summary>
        public bool joined;

        public Remote(string id, int secondsPerWave)
        {
            player = PhotonServer.AddRemotePlayer(id);
            this.secondsPerWave = secondsPerWave;
        }

        public Hashtable Init()
        {
            // Builds a new record on every call, so a rematch starts from wave 0. Both id and
            // userId are the name given to the constructor.
            data = new PvPPlayerData { id = player.UserId, userId = player.UserId };
            // Clears the load, rematch and death flags as PvPPlayerEventHandler.InitData does for
            // the local player, and publishes the record. No "c" is set, so the other clients only
            // store it.
            return new Hashtable { { "d", 0 }, { "j", 0 }, { "f", 0 }, { "g", PvPPlayerData.CreateData(data) } };
        }

        public void Send(PvPSyncDataCode code, string key = null, object value = null)
        {
            // Works like SendSyncData: the code under "c" makes every client dispatch the update,
            // and the current record always goes along under "g". The optional key and value add
            // the flag that some codes need.
            Hashtable props = new Hashtable { { "c", (byte)code }, { "g", PvPPlayerData.CreateData(data) } };
            if (key != null) props[key] = value;
            player.SetCustomProperties(props);
        }
    }

    /// <summary>The game's waiting-room scene.</summary>
    class RoomScene : IRoomCallback
    {
        /// <summary>
        /// Play advances this record in place and sends it with GameDataChange.
        /// </summary>
        public PvPPlayerData me;

        public PvPPlayerData InitLocalPlayerData()
        {
            // The id "p1" sorts ordinally before p2 to p4, so the local player comes first in the
            // id order.
            me = new PvPPlayerData { id = "p1" };
            return me;
        }

        public string CreateLevelData() { return "{\"level\":1}"; }
        public void OnReceivedSyncLevelDataEvent(string jsonLevelData) { Print("room: level data " + jsonLevelData); }
        public void OnSubOrAddBetEvent(int value, int betType) { Print("room: bet " + value + " (type " + betType + ")"); }
        public void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn) { Print("room: players " + Describe(players)); }

        public void OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent)
        {
            Print("room: flow " + gameFlowEvent);
            OnFlow(gameFlowEvent);
        }
    }

    /// <summary>The game's play scene: its rules and what it shows.</summary>
    class GameScene : IGameCallback
    {
        public void OnSubOrAddBetEvent(int value, int betType) { Print("game: bet " + value + " (type " + betType + ")"); }
        public void OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent) { Print("game: flow " + gameFlowEvent); }

        public void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn, ArrayList disconnectedPlayers)
        {
            Print("game: players " + Describe(players) + (disconnectedPlayers.Count > 0 ? ", left: " + disconnectedPlayers.Count : ""));
        }

        public void OnCountDownTickEvent(string value) { Print("game: countdown " + value); }
        public void OnCountDownEndingMatchTickEvent(string value) { Print("game: match ending in " + value); }
        public void OnCountDownEndMatchTickEvent(string value) { Print("game: match clock " + value); }
        public void OnChangeLeaderEvent(int leaderIndex) { Print("game: leader " + leaderIndex); }
        public void ShowMsgWaitOptPlaying(bool show) { Print("game: wait for the others " + show); }

        /// <summary>More waves is higher; on equal waves, less wave time.</summary>
        public bool IsFirstHigherSecondResult(PvPPlayerData first, PvPPlayerData second)
        {
            // For example, 5 waves at 12 s beats 5 waves at 15 s, and also beats 4 waves at any
            // time. Records equal on both values give false in either order.
            return first.wave > second.wave || (first.wave == second.wave && first.waveTime < second.waveTime);
        }

        public bool IsLoseSoFarCompareWithLeader(PvPPlayerData player, PvPPlayerData leader)
        {
            // Being three or more waves behind counts as already lost: 2 waves against a leader at
            // 5 is lost, and 3 against 5 is not.
            return leader.wave - player.wave >= 3;
        }

        public bool IsValidOpponentWinResult(PvPPlayerData winPlayer, PvPPlayerData localPlayer)
        {
            // An opponent's win claim holds only if that opponent has at least as many waves as
            // the local player.
            return winPlayer.wave >= localPlayer.wave;
        }
    }

    static string Describe(PvPPlayerData[] players)
    {
        List<string> parts = new List<string>();
        foreach (PvPPlayerData p in players)
            parts.Add(p == null ? "-" : p.id + " w" + p.wave + (p.teamId > 0 ? " t" + p.teamId : "") + (p.isDefeat ? " out" : ""));
        return string.Join(", ", parts);
    }
}
