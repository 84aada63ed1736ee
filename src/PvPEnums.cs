/*
 * The codes and states shared by the controllers and the sync handlers. PvPSyncDataCode is sent as
 * the byte under the player property "c", so it starts at 1: a missing "c" reads as 0 and means
 * nothing.
 */
public enum PvPSyncDataCode : byte
{
    LoadGamePlayCompleted = 1,
    LoadRoomCompleted,
    WinOnReachTargetFirst,
    WinOnCountDownTimeOut,
    Death,
    GameDataChange,
    DumpGameDataChange,
    RoomDataChange,
    RequestReplay,
    LevelData,
    StartCountDown,
    StopCountDown,
    EndGamePlayersData,
    ResetState
}

public enum PvPGameFlowEvent
{
    LoadingWaitingRoom,
    ReplayFailedSomePlayerLeavedRoom,
    StartGameFailed,
    MatchEndedWhileInBackground,
    LoadGamePlayFaildCauseTimeOut,
    Disconnected,
    JoinRoomFailed,
    AllPlayerJoinedRoomDone,
    StartLoadingGameScene,
    StartGame,
    WaitOptReplayTimeOut,
    WinGame,
    LoseGame,
    WaitOptLoadingTimeOut
}

/// <summary>
/// Which scene a player-data update belongs to: the waiting room or the game play.
/// </summary>
public enum DataIn
{
    Room,
    Game
}

public enum WinReason
{
    WinOnCountdown,
    WinOnReachTarget
}
