// One test a job, each through the controller as the game joins it.
using System.Linq;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using F = PvPGameFlowEvent;
using Single = PVPSingleGameFlowHandler;
using Team = PVPTeamGameFlowHandler;

public class MatchTests
{
    [Fact]
    public void Connect_CallsBackTrueAfterTheDelay()
    {
        Match m = Match.Create<Single>(2);
        bool? result = null;
        m.C.Connect(ok => result = ok, 1);
        m.Run(0.9);
        Assert.Null(result);
        m.Run(0.2);
        Assert.True(result);
        Assert.True(PhotonNetwork.connected);
    }

    [Fact]
    public void QuickPlay_CreatesARoom_AndAFullRoomSharesLevelData_ThenLoadsAndTakesTheBet()
    {
        Match m = Match.Create<Single>(2);
        m.Connect();
        m.C.QuickPlay(m.Config);
        m.RoomLoaded();
        Room room = PhotonNetwork.room;
        Assert.Equal(0, room.CustomProperties["r"]);
        Assert.True(room.IsOpen && room.IsVisible);

        Remote remote = m.Remotes[0];
        PhotonServer.JoinRoom(remote.Player, room.Name);
        m.WaitFor(F.AllPlayerJoinedRoomDone);
        PhotonServer.RaiseEvent(remote.Player, (byte)PvPSyncDataCode.LevelData, "level-p2");
        m.Frames();
        Assert.Equal(new[] { "level-p2" }, m.R.LevelData);
        Assert.Contains(PhotonServer.ReceivedEvents(remote.Player), e => (byte)e[0] == (byte)PvPSyncDataCode.LevelData && (string)e[1] == "level-p1");
        Assert.False(room.IsOpen || room.IsVisible);
        Assert.Equal(m.C.privateKey, room.CustomProperties["p"]);

        m.Run(2.9);
        Assert.Equal(0, m.Count(F.StartLoadingGameScene));
        Assert.Empty(m.R.Bets);
        m.Run(0.2);
        Assert.Equal(1, m.Count(F.StartLoadingGameScene));
        Assert.Equal(new[] { -50 }, m.R.Bets);
    }

    [Fact]
    public void QuickPlayOther_LeavesAndSearchesAgainWithoutPasswordOrFilter()
    {
        Match m = Match.Create<Single>(3);
        m.Config.roomFilterIndex = 4;
        m.Config.password = "old";
        m.Connect();
        m.C.QuickPlay(m.Config);
        m.RoomLoaded();
        Room first = PhotonNetwork.room;
        Assert.Equal(4, first.CustomProperties["r"]);
        PhotonServer.JoinRoom(m.Remotes[0].Player, first.Name);
        m.Frames();

        m.C.QuickPlayOther();
        m.RoomLoaded(2);
        Assert.NotSame(first, PhotonNetwork.room);
        Assert.Equal(0, PhotonNetwork.room.CustomProperties["r"]);
        Assert.Equal(string.Empty, m.C.Config.password);
        Assert.Equal(1, first.PlayerCount);
    }

    [Fact]
    public void RoomByCode_StartsWhenTheRemoteJoinsByIt_AndAnUnknownCodeFailsAfterLeaving()
    {
        Match m = Match.Create<Single>(2);
        m.Config.password = "k9";
        m.Connect();
        m.C.CreateRoomWithCode(m.Config);
        m.RoomLoaded();
        Assert.Equal("k9", PhotonNetwork.room.Name);
        Assert.False(PhotonNetwork.room.IsVisible);
        PhotonServer.JoinRoom(m.Remotes[0].Player, "k9");
        m.WaitFor(F.AllPlayerJoinedRoomDone);

        PvPGameConfig unknown = new PvPGameConfig { maxPlayer = 2, password = "nope" };
        m.C.LeaveRoom(() => m.C.JoinRoomWithCode(unknown));
        m.WaitFor(F.LoadingWaitingRoom, 2);
        Assert.Null(PhotonNetwork.room);
        m.C.FireGameEvent(PvPSyncDataCode.LoadRoomCompleted);
        m.WaitFor(F.JoinRoomFailed);
        Assert.Equal(string.Empty, unknown.password);
        Assert.Equal(0, m.Count(F.StartLoadingGameScene));
    }

    [Fact]
    public void Start_WhenAllLoaded_MarksTheRoomPlaying()
    {
        Match m = Match.Playing<Single>(2);
        Assert.Equal(1, m.Count(F.StartGame));
        Assert.Equal(1, PhotonNetwork.room.CustomProperties["k"]);
        Assert.NotEqual(0, m.C.privateKey);
        Assert.Equal(m.C.privateKey, PhotonNetwork.room.CustomProperties["p"]);
    }

    [Fact]
    public void Start_LoadTimeOut_FreeForAllStartsWithTwoAndKicksTheOther()
    {
        Match m = Match.Lobby<Single>(3);
        m.Load(1, m.Remotes[0]);
        m.Run(14.9);
        Assert.Equal(0, m.Count(F.StartGame));
        m.Run(0.2);
        Assert.Equal(1, m.Count(F.StartGame));
        Assert.DoesNotContain(m.Remotes[1].Player, PhotonNetwork.playerList);
        Assert.Contains(m.Remotes[0].Player, PhotonNetwork.playerList);
        Assert.Equal(0, m.Count(F.WinGame));
    }

    [Fact]
    public void Start_LoadTimeOut_TeamRefundsAndReportsIt()
    {
        Match m = Match.Lobby<Team>(4);
        m.Load(1, m.Remotes[0], m.Remotes[1]);
        m.Run(15.1);
        Assert.Equal(0, m.Count(F.StartGame));
        Assert.Equal(1, m.Count(F.WaitOptLoadingTimeOut));
        Assert.Equal(new[] { -50, 50 }, m.R.Bets);
    }

    [Fact]
    public void Start_FailsWhenTheRoomIsAlreadyPlaying()
    {
        Match m = Match.Lobby<Single>(2);
        m.WaitFor(F.StartLoadingGameScene);
        PhotonNetwork.room.SetCustomProperties(new Hashtable { { "k", 1 } });
        m.C.FireGameEvent(PvPSyncDataCode.LoadGamePlayCompleted);
        Assert.Equal(1, m.Count(F.StartGameFailed));
        Assert.Equal(new[] { -50, 50 }, m.R.Bets);
        Assert.Equal(0, Match.Prop(PhotonNetwork.player, "d"));
    }

    [Fact]
    public void GameData_ReachesThePlayers_MovesTheLeader_AndTooFarBehindLoses()
    {
        Match m = Match.Playing<Single>(3);
        Remote p2 = m.Remotes[0];
        m.LocalWave(1);
        PvPPlayerData sent = PvPPlayerData.Parse((Hashtable)PhotonNetwork.player.CustomProperties["g"]);
        Assert.Equal(1, sent.wave);
        Assert.True(sent.matchTime > 0);

        p2.Wave(2);
        m.Frames();
        Assert.Equal("p2", m.C.CachedPlayerDatas[1].id);
        Assert.Equal(2, m.C.CachedPlayerDatas[1].wave);
        // All equal at the start: ties go to the later slot.
        Assert.Equal(new[] { 2, 0, 1 }, m.R.Leaders);
        Assert.Equal(0, m.Count(F.LoseGame));

        p2.Wave(4);
        m.Frames();
        Assert.Equal(1, m.Count(F.LoseGame));
        Assert.Equal(1, Match.Prop(PhotonNetwork.player, "f"));
    }

    [Fact]
    public void WinByTarget_WinsLocally()
    {
        Match m = Match.Playing<Single>(2);
        m.C.FireGameEvent(PvPSyncDataCode.WinOnReachTargetFirst);
        m.Frames();
        Assert.Equal(1, m.Count(F.WinGame));
        Assert.Equal(WinReason.WinOnReachTarget, PvPPlayerData.Parse((Hashtable)PhotonNetwork.player.CustomProperties["g"]).winReason);
    }

    [Fact]
    public void WinByTarget_OpponentsValidWinLoses()
    {
        Match m = Match.Playing<Single>(2);
        m.LocalWave(1);
        m.Remotes[0].Data.wave = 2;
        m.Remotes[0].Send(PvPSyncDataCode.WinOnReachTargetFirst);
        m.Frames();
        Assert.Equal(1, m.Count(F.LoseGame));
    }

    [Fact]
    public void WinByTarget_InvalidWinByTheMasterIsKicked()
    {
        Match m = Match.Playing<Single>(2);
        Remote cheat = m.Remotes[0];
        PhotonNetwork.SetMasterClient(cheat.Player);
        m.LocalWave(5);
        Assert.False(PhotonNetwork.isMasterClient);

        cheat.Data.wave = 1;
        cheat.Send(PvPSyncDataCode.WinOnReachTargetFirst);
        m.Frames(4);
        Assert.True(PhotonNetwork.isMasterClient);
        Assert.DoesNotContain(cheat.Player, PhotonNetwork.playerList);
        Assert.Equal(0, m.Count(F.LoseGame));
    }

    [Fact]
    public void Death_NotLeadingLoses()
    {
        Match m = Match.Playing<Single>(3);
        m.Remotes[0].Wave(1);
        m.Frames();
        m.C.FireGameEvent(PvPSyncDataCode.Death);
        Assert.Equal(1, m.Count(F.LoseGame));
        Assert.Equal(1, Match.Prop(PhotonNetwork.player, "f"));
    }

    [Fact]
    public void Death_LeadingStartsTheCountdown_AndWinsWhenItEnds()
    {
        Match m = Match.Playing<Single>(3);
        m.LocalWave(2);
        m.C.FireGameEvent(PvPSyncDataCode.Death);
        m.Frames();
        Assert.Equal(PvPSyncDataCode.StartCountDown, (PvPSyncDataCode)(byte)PhotonNetwork.player.CustomProperties["c"]);
        Assert.Equal(new[] { "45" }, m.R.Ticks);
        m.Run(45);
        Assert.Equal(0, m.Count(F.WinGame));
        m.Run(1.1);
        Assert.Equal(1, m.Count(F.WinGame));
        Assert.Equal(WinReason.WinOnCountdown, PvPPlayerData.Parse((Hashtable)PhotonNetwork.player.CustomProperties["g"]).winReason);
    }

    [Fact]
    public void Countdown_StartedByAnotherClient_StopsOnStopCountDown()
    {
        Match m = Match.Playing<Single>(3);
        Remote p2 = m.Remotes[0];
        p2.Wave(2);
        p2.Send(PvPSyncDataCode.StartCountDown);
        m.Frames();
        m.Run(2);
        Assert.Equal(new[] { "45", "44", "43" }, m.R.Ticks);
        p2.Send(PvPSyncDataCode.StopCountDown);
        m.Frames();
        int ticks = m.R.Ticks.Count;
        Assert.Equal(string.Empty, m.R.Ticks.Last());
        m.Run(5);
        Assert.Equal(ticks, m.R.Ticks.Count);
    }

    [Fact]
    public void MatchClock_TicksThenDecidesByTheLeader_FreeForAll()
    {
        Match m = Match.Playing<Single>(2);
        Assert.Equal("300", m.R.EndTicks[0]);
        m.LocalWave(1);
        Assert.Empty(m.R.EndingTicks);
        m.Run(299);
        Assert.Equal(0, m.Count(F.WinGame));
        m.Run(1.1);
        Assert.Equal(1, m.Count(F.WinGame));
        Assert.NotEmpty(m.R.EndingTicks);
        Assert.All(m.R.EndingTicks, t => Assert.InRange(int.Parse(t), 1, 30));
    }

    [Fact]
    public void MatchClock_TimeOutDecidesByTheLeader_Team()
    {
        Match m = Match.Playing<Team>(4);
        m.LocalWave(1);
        m.Run(300.1);
        Assert.Equal(1, m.Count(F.WinGame));
        Assert.Equal(0, m.Count(F.LoseGame));
    }

    [Fact]
    public void OpponentLeaves_FreeForAllSurvivorWins()
    {
        Match m = Match.Playing<Single>(2);
        PhotonServer.LeaveRoom(m.Remotes[0].Player);
        m.Frames();
        Assert.Equal(1, m.Count(F.WinGame));
    }

    [Fact]
    public void OpponentLeaves_TeamWinsWhenBothOpponentsAreGone()
    {
        Match m = Match.Playing<Team>(4);
        m.LocalWave(1);
        PhotonServer.LeaveRoom(m.Remotes[0].Player);
        m.Frames();
        Assert.Equal(0, m.Count(F.WinGame));
        PhotonServer.LeaveRoom(m.Remotes[1].Player);
        m.Frames(3);
        Assert.Equal(1, m.Count(F.WinGame));
    }

    [Fact]
    public void Team_AssignsTeams_AndSendsAWinAsEndGameData()
    {
        Match m = Match.Playing<Team>(4);
        m.LocalWave(0);
        PvPPlayerData[] slots = m.C.CachedPlayerDatas;
        Assert.Equal(new[] { "p1", "p4" }, slots.Take(2).Select(p => p.id));
        Assert.All(slots, p => Assert.Equal(p.id == "p1" || p.id == "p4" ? 2 : 1, p.teamId));

        m.LocalWave(3);
        Hashtable results = (Hashtable)PhotonNetwork.player.CustomProperties["e"];
        string Id(string key) => PvPPlayerData.Parse((Hashtable)results[key]).id;
        Assert.Equal(new[] { "p1", "p4" }, new[] { Id("win1"), Id("win2") });
        Assert.Equal(new[] { "p2", "p3" }, new[] { Id("lose1"), Id("lose2") }.OrderBy(i => i));
        Assert.Equal(1, m.Count(F.WinGame));
    }

    [Fact]
    public void Team_OpponentsEndGameDataWithUsAsLosersLoses()
    {
        Match m = Match.Playing<Team>(4);
        PvPPlayerData Player(string id) => new PvPPlayerData { id = id };
        m.Remotes[0].SendEndGame(new[] { Player("p2"), Player("p3") }, new[] { Player("p1"), Player("p4") });
        m.Frames();
        Assert.Equal(1, m.Count(F.LoseGame));
        Assert.Equal(0, m.Count(F.WinGame));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Team_ForcedLossAfterTwoSeconds_IsCancelledByAnIncomingWin(bool teammateWins)
    {
        Match m = Match.Playing<Team>(4);
        m.Remotes[0].Wave(3);
        m.Frames();
        m.Run(1.5);
        Assert.Equal(0, m.Count(F.LoseGame));
        if (teammateWins)
            m.Remotes[2].SendEndGame(new[] { m.R.Me, m.Remotes[2].Data }, new[] { m.Remotes[0].Data, m.Remotes[1].Data });
        m.Run(1);
        Assert.Equal(teammateWins ? 0 : 1, m.Count(F.LoseGame));
        Assert.Equal(teammateWins ? 1 : 0, m.Count(F.WinGame));
    }

    static Match Replaying()
    {
        Match m = Match.Playing<Single>(2);
        m.C.FireGameEvent(PvPSyncDataCode.WinOnReachTargetFirst);
        m.Frames();
        m.C.Replay();
        m.RoomLoaded(2);
        return m;
    }

    [Fact]
    public void Rematch_ByAllPlayersStartsAgain()
    {
        Match m = Replaying();
        Remote p2 = m.Remotes[0];
        p2.Send(PvPSyncDataCode.RoomDataChange);
        p2.Send(PvPSyncDataCode.RequestReplay, "j", 1);
        m.WaitFor(F.AllPlayerJoinedRoomDone, 2);
        p2.Reset();
        m.Load(2, p2);
        m.WaitFor(F.StartGame, 2);
        Assert.Equal(0, m.Count(F.WaitOptReplayTimeOut));
    }

    [Fact]
    public void Rematch_TimesOutWithoutTheOthers_AndFailsWhenOneLeaves()
    {
        Match m = Replaying();
        m.Run(29.9);
        Assert.Equal(0, m.Count(F.WaitOptReplayTimeOut));
        m.Run(0.2);
        Assert.Equal(1, m.Count(F.WaitOptReplayTimeOut));
        PhotonServer.LeaveRoom(m.Remotes[0].Player);
        m.Frames();
        Assert.Equal(1, m.Count(F.ReplayFailedSomePlayerLeavedRoom));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Background_PauseThenLeavingEndsALiveMatchOnce(bool alreadyWon)
    {
        Match m = Match.Playing<Single>(2);
        if (alreadyWon) m.C.FireGameEvent(PvPSyncDataCode.WinOnReachTargetFirst);
        m.C.gameObject.SendMessage("OnApplicationPause", true);
        m.C.gameObject.SendMessage("OnApplicationPause", false);
        m.C.LeaveRoom();
        m.Frames();
        Assert.Equal(alreadyWon ? 0 : 1, m.Count(F.MatchEndedWhileInBackground));
    }

    [Fact]
    public void Leave_DuringAMatchStopsTheMatchClock()
    {
        Match m = Match.Playing<Single>(2);
        m.C.LeaveRoom();
        m.Frames();
        int ticks = m.R.EndTicks.Count;
        m.Run(300.1);
        Assert.Equal(ticks, m.R.EndTicks.Count);
        Assert.Equal(0, m.Count(F.WinGame) + m.Count(F.LoseGame));
    }

    [Fact]
    public void Background_PauseThenLeavingWhileLoadingRefunds()
    {
        Match m = Match.Lobby<Single>(2);
        m.WaitFor(F.StartLoadingGameScene);
        m.C.gameObject.SendMessage("OnApplicationPause", true);
        m.C.LeaveRoom();
        m.Frames();
        Assert.Equal(new[] { -50, 50 }, m.R.Bets);
        Assert.Equal(1, m.Count(F.LoadGamePlayFaildCauseTimeOut));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Disconnect_MidMatchCreditsTheBet(bool died)
    {
        Match m = Match.Playing<Single>(2);
        m.Remotes[0].Wave(1);
        m.Frames();
        if (died) m.C.FireGameEvent(PvPSyncDataCode.Death);
        PhotonNetwork.Disconnect();
        m.Frames();
        Assert.Equal(1, m.Count(F.Disconnected));
        Assert.Equal(died ? new[] { -50 } : new[] { -50, 50 }, m.R.GameBets);
        m.Run(300.1);
        Assert.Equal(died ? 1 : 0, m.Count(F.LoseGame));
        Assert.Equal(0, m.Count(F.WinGame));
    }
}
