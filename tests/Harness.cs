// A match as the program joins it: the controller added to a GameObject, recording callbacks as
// the game, remote players on the stand-in server as the other devices, and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Recorder : IRoomCallback, IGameCallback
{
    public readonly List<PvPGameFlowEvent> Flows = new List<PvPGameFlowEvent>();
    public readonly List<int> Bets = new List<int>();
    public readonly List<int> GameBets = new List<int>();
    public readonly List<string> LevelData = new List<string>();
    public readonly List<int> Leaders = new List<int>();
    public readonly List<string> Ticks = new List<string>();
    public readonly List<string> EndingTicks = new List<string>();
    public readonly List<string> EndTicks = new List<string>();
    public PvPPlayerData Me;

    public PvPPlayerData InitLocalPlayerData() { Me = new PvPPlayerData { id = "p1" }; return Me; }
    public string CreateLevelData() { return "level-p1"; }
    public void OnReceivedSyncLevelDataEvent(string jsonLevelData) { LevelData.Add(jsonLevelData); }
    public void OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent) { Flows.Add(gameFlowEvent); }
    public void OnSubOrAddBetEvent(int value, int betType) { Bets.Add(value); }
    public void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn) { }
    void IGameCallback.OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent) { }
    void IGameCallback.OnSubOrAddBetEvent(int value, int betType) { GameBets.Add(value); }
    public void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn, ArrayList disconnectedPlayers) { }
    public void OnCountDownTickEvent(string value) { Ticks.Add(value); }
    public void OnCountDownEndingMatchTickEvent(string value) { EndingTicks.Add(value); }
    public void OnCountDownEndMatchTickEvent(string value) { EndTicks.Add(value); }
    public void OnChangeLeaderEvent(int leaderIndex) { Leaders.Add(leaderIndex); }
    public void ShowMsgWaitOptPlaying(bool show) { }

    public bool IsFirstHigherSecondResult(PvPPlayerData first, PvPPlayerData second)
    {
        return first.wave > second.wave || (first.wave == second.wave && first.waveTime < second.waveTime);
    }

    public bool IsLoseSoFarCompareWithLeader(PvPPlayerData player, PvPPlayerData leader) { return leader.wave - player.wave >= 3; }
    public bool IsValidOpponentWinResult(PvPPlayerData winPlayer, PvPPlayerData localPlayer) { return winPlayer.wave >= localPlayer.wave; }
}

/// <summary>Another device, writing its properties as its PvPPlayerEventHandler would.</summary>
public class Remote
{
    public readonly PhotonPlayer Player;
    public PvPPlayerData Data;
    readonly int teamId;

    public Remote(string id, int teamId)
    {
        Player = PhotonServer.AddRemotePlayer(id);
        this.teamId = teamId;
        Reset();
    }

    public void Reset()
    {
        Data = new PvPPlayerData { id = Player.UserId, userId = Player.UserId, teamId = teamId };
        Player.SetCustomProperties(new Hashtable { { "d", 0 }, { "j", 0 }, { "f", 0 }, { "g", PvPPlayerData.CreateData(Data) } });
    }

    public void Send(PvPSyncDataCode code, string key = null, object value = null)
    {
        Hashtable props = new Hashtable { { "c", (byte)code }, { "g", PvPPlayerData.CreateData(Data) } };
        if (key != null) props[key] = value;
        Player.SetCustomProperties(props);
    }

    public void Wave(int wave, int waveTime = 0)
    {
        Data.wave = wave;
        Data.waveTime = waveTime;
        Send(PvPSyncDataCode.GameDataChange);
    }

    public void SendEndGame(PvPPlayerData[] winners, PvPPlayerData[] losers)
    {
        Hashtable results = new Hashtable();
        for (int i = 0; i < winners.Length; i++) results["win" + (i + 1)] = PvPPlayerData.CreateData(winners[i]);
        for (int i = 0; i < losers.Length; i++) results["lose" + (i + 1)] = PvPPlayerData.CreateData(losers[i]);
        Send(PvPSyncDataCode.EndGamePlayersData, "e", results);
    }
}

public class Match
{
    public PVPBaseController C;
    public readonly Recorder R = new Recorder();
    public Remote[] Remotes;
    public PvPGameConfig Config;

    /// <summary>Teams as the id order gives them: p1 and p4 against p2 and p3.</summary>
    public static Match Create<T>(int players) where T : PVPBaseController, new()
    {
        EngineLoop.Reset();
        PhotonServer.Reset();
        Match m = new Match();
        m.C = new GameObject("PvP").AddComponent<T>();
        m.C.roomCallback = m.R;
        m.C.gameCallback = m.R;
        m.Config = new PvPGameConfig { maxPlayer = players, bet = 50, betType = 1 };
        bool team = typeof(T) == typeof(PVPTeamGameFlowHandler);
        m.Remotes = Enumerable.Range(2, players - 1).Select(i => new Remote("p" + i, !team ? 0 : i == 4 ? 2 : 1)).ToArray();
        return m;
    }

    /// <summary>Quick play until every player has joined.</summary>
    public static Match Lobby<T>(int players) where T : PVPBaseController, new()
    {
        Match m = Create<T>(players);
        m.Connect();
        m.C.QuickPlay(m.Config);
        m.RoomLoaded();
        foreach (Remote remote in m.Remotes) PhotonServer.JoinRoom(remote.Player, PhotonNetwork.room.Name);
        m.WaitFor(PvPGameFlowEvent.AllPlayerJoinedRoomDone);
        return m;
    }

    public static Match Playing<T>(int players) where T : PVPBaseController, new()
    {
        Match m = Lobby<T>(players);
        m.Load(1, m.Remotes);
        m.WaitFor(PvPGameFlowEvent.StartGame);
        return m;
    }

    public void Connect()
    {
        C.Connect(null, 0);
        Frames();
    }

    /// <summary>The engine reports the waiting room loaded; the room is then entered.</summary>
    public void RoomLoaded(int times = 1)
    {
        WaitFor(PvPGameFlowEvent.LoadingWaitingRoom, times);
        C.FireGameEvent(PvPSyncDataCode.LoadRoomCompleted);
        Until(() => PhotonNetwork.room != null);
    }

    /// <summary>The given remotes and the local player report the game scene loaded.</summary>
    public void Load(int times, params Remote[] loaded)
    {
        WaitFor(PvPGameFlowEvent.StartLoadingGameScene, times);
        foreach (Remote remote in loaded) remote.Send(PvPSyncDataCode.LoadGamePlayCompleted, "d", 1);
        Frames();
        C.FireGameEvent(PvPSyncDataCode.LoadGamePlayCompleted);
        Frames();
    }

    public void LocalWave(int wave, int waveTime = 0)
    {
        R.Me.wave = wave;
        R.Me.waveTime = waveTime;
        R.Me.teamId = GameBase.PvPGameManager.playerData.teamId;
        C.FireGameEvent(PvPSyncDataCode.GameDataChange, R.Me);
        Frames();
    }

    public void Frames(int count = 2)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame();
    }

    public void Run(double seconds) { EngineLoop.Run(seconds); }

    public int Count(PvPGameFlowEvent flow) { return R.Flows.Count(f => f == flow); }

    public void WaitFor(PvPGameFlowEvent flow, int times = 1, double seconds = 60)
    {
        Until(() => Count(flow) >= times, seconds);
    }

    public void Until(Func<bool> done, double seconds = 60)
    {
        double end = Time.realtimeSinceStartup + seconds;
        while (!done())
        {
            Assert.True(Time.realtimeSinceStartup < end, "timed out");
            EngineLoop.Frame();
        }
    }

    public static int Prop(PhotonPlayer player, string key)
    {
        return Convert.ToInt32(player.CustomProperties[key]);
    }
}
