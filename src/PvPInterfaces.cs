/*
 * The contracts between the parts of a match. IPvPEventInterface is what the sync and room handlers
 * call on the controller. IRoomCallback (waiting room) and IGameCallback (game play) are what the
 * controller calls on the game that hosts it; the game implements them and sets the controller's
 * public roomCallback and gameCallback.
 */
using System.Collections;

public interface IPvPEventInterface
{
    void OnParseJsonLevelData(object data);
    void OnReplayRequestEvent();
    void OnOpponentDisconnected(PhotonPlayer otherPlayer);
    void OnOpponentWin(PhotonPlayer winPlayer, PvPPlayerData winPlayerData);
    void OnOpponentDeath(PvPPlayerData deathPlayer);
    void OnOpponentDataChange(DataIn dataIn);
    void OnOpponentLoadGameCompleted();
    void OnStartCountDown(PvPPlayerData triggerPlayer);
    void OnStopCountDown();
    void OnSyncEndgameWithWinPlayerData(PvPPlayerData[] winPlayers, PvPPlayerData[] losePlayers);
    void OnLeftRoom();
    void OnDisconnectFromPhoton();
    void JoinRoomFaild();
    void CheckStartGame();
    bool ForceChangeMasterClient { get; }
    void KickAllPlayer();
}

public interface IRoomCallback
{
    /// <summary>A negative value takes the wager, a positive one gives it back.</summary>
    void OnSubOrAddBetEvent(int value, int betType);
    void OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent);
    string CreateLevelData();
    void OnReceivedSyncLevelDataEvent(string jsonLevelData);
    void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn);
    PvPPlayerData InitLocalPlayerData();
}

public interface IGameCallback
{
    void OnSubOrAddBetEvent(int value, int betType);
    void OnGameFlowEvent(PvPGameFlowEvent gameFlowEvent);
    void OnSomePlayerDataChangeEvent(PvPPlayerData[] players, DataIn dataIn, ArrayList disconnectedPlayers);
    void OnCountDownTickEvent(string value);
    void OnCountDownEndingMatchTickEvent(string value);
    void OnCountDownEndMatchTickEvent(string value);
    bool IsFirstHigherSecondResult(PvPPlayerData first, PvPPlayerData second);
    bool IsLoseSoFarCompareWithLeader(PvPPlayerData player, PvPPlayerData leader);
    bool IsValidOpponentWinResult(PvPPlayerData winPlayer, PvPPlayerData localPlayer);
    void OnChangeLeaderEvent(int leaderIndex);
    void ShowMsgWaitOptPlaying(bool show);
}
