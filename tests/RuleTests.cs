// The rules the jobs rest on, where a fault would hide.
using Xunit;
using F = PvPGameFlowEvent;
using Single = PVPSingleGameFlowHandler;
using Team = PVPTeamGameFlowHandler;

public class RuleTests
{
    [Fact]
    public void PlayerData_EveryFieldSurvivesAPropertyUpdate()
    {
        Match m = Match.Lobby<Single>(2);
        Remote p2 = m.Remotes[0];
        // Every field gets a non-default value, so a field lost in the update leaves its default
        // and fails an assertion below.
        p2.Data = new PvPPlayerData
        {
            id = "p2", userId = "u2", wave = 7, waveTime = 12, teamId = 2, localPosIndex = 3,
            matchTime = 4.5f, isDefeat = true, isReplayRegisted = true, winReason = WinReason.WinOnCountdown,
        };
        p2.Send(PvPSyncDataCode.RoomDataChange);
        m.Frames();

        // Slot 1 holds the remote player's copy and slot 0 the local player, as the isLocalPlayer
        // checks confirm.
        PvPPlayerData got = m.C.CachedPlayerDatas[1];
        Assert.Equal(("p2", "u2", 7, 12, 2, 3), (got.id, got.userId, got.wave, got.waveTime, got.teamId, got.localPosIndex));
        Assert.Equal((4.5f, true, true, WinReason.WinOnCountdown), (got.matchTime, got.isDefeat, got.isReplayRegisted, got.winReason));
        Assert.False(got.isLocalPlayer);
        Assert.True(m.C.CachedPlayerDatas[0].isLocalPlayer);
    }

    /// <summary>
    /// Minutes and seconds add up: "00:01:10" gives 60 + 10 = 70. An ending tick fires at
    /// "00:00:30" but not at "00:00:31".
    /// </summary>
    [Theory]
    [InlineData("00:01:10", null, "70")]
    [InlineData("00:00:30", "30", "30")]
    [InlineData("00:00:31", null, "31")]
    public void MatchClockTick_ParsesMinutesAndSeconds_AndEndsUnderThirtySeconds(string tick, string ending, string end)
    {
        Match m = Match.Create<Single>(2);
        m.C.onTimeTickCallback(tick);
        Assert.Equal(ending == null ? new string[0] : new[] { ending }, m.R.EndingTicks);
        Assert.Equal(new[] { end }, m.R.EndTicks);
    }

    [Fact]
    public void FreeForAll_ATieCountsAsLeadingWhenDying()
    {
        Match m = Match.Playing<Single>(2);
        m.LocalWave(1);
        m.Remotes[0].Wave(1);
        m.Frames();
        m.C.FireGameEvent(PvPSyncDataCode.Death);
        m.Frames();
        Assert.Equal(new[] { "45" }, m.R.Ticks);
        Assert.Equal(0, m.Count(F.LoseGame));
    }

    [Fact]
    public void Team_ATieIsLedByTheTeamOfTheHighestPlayer()
    {
        Match m = Match.Playing<Team>(4);
        Remote p2 = m.Remotes[0];
        p2.Wave(1, 5);
        m.Frames();
        m.LocalWave(1, 2);
        p2.Wave(1, 1);
        m.Frames();
        // Both sides sit on wave 1, and the expected order of leaders is 1, 0, 1 as the second
        // values move from 5 against 2 to 1 against 2.
        Assert.Equal(new[] { 1, 0, 1 }, m.R.Leaders);
    }
}
