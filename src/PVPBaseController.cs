/*
 * Runs one head-to-head match from matchmaking to result. It turns the quick-play, code-room and
 * rematch requests into room joins through the Photon handler singleton. It then waits for a full
 * room, sends the level data, deducts the wager and waits until every player reports the game
 * scene loaded. After that it starts an end-of-match clock and forwards flow, bet and player-state
 * events to the room and game callbacks. Its state lives in the cached player array, where slot 0
 * is the local player, and in waiting-mode flags that InitData resets before each room. Subclasses
 * supply the win, death, timeout and leader rules through the empty virtual hooks.
 */
using System.Collections;
using System;
using ExitGames.Client.Photon;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class PVPBaseController : MonoBehaviour, IPvPEventInterface
{
    /// <summary>
    /// Pending-mode flags set by QuickPlay, Replay, CreateRoomWithCode and JoinRoomWithCode are
    /// consumed once in OnLoadRoomComplete; the rest track match progress and are mostly cleared by
    /// InitData.
    /// </summary>
    protected bool syncEndgameWithWinPlayerData;
    protected bool receivedStopEvent;
    protected bool isMatchEnded;
    protected bool isDeath;
    protected bool isReplayWaiting;
    protected bool isWaitingRoomLoadDoneForQuickPlay;
    protected bool isWaitingLoadingGamePlay;
    protected bool isWaitingDelayRoomPreview;
    /// <summary>
    /// Set on every OnApplicationPause call, so OnLeftRoom can tell that the room was left while
    /// the app was backgrounded.
    /// </summary>
    protected bool isReturnFromBackgroundThread;
    protected bool countdownTriggerIsMe;
    protected int mLastLeaderPositionIndex;
    protected bool isWaitingCreateRoomWithCode;
    protected bool isWaitingJoinRoomWithCode;
    protected bool isPauseWhilePlayingGame;
    protected bool forceChangeMasterClient;
    protected DateTime lastPauseTime = DateTime.Now;
    /// <summary>
    /// Players queued by ForceKickCheatPlayer; KickAllPlayer empties it after kicking each entry.
    /// </summary>
    protected System.Collections.ArrayList kickOutPlayerList;

    public IRoomCallback roomCallback;
    public IGameCallback gameCallback;

    protected Coroutine mICountDown;
    protected PvPGameConfig mPvPGameConfig;
    protected Coroutine mWaitLoadingTimeOut;
    protected Coroutine mDelayRoomPreview;
    protected Coroutine mWaitReplayTimeOut;

    protected bool isGameStarted;
    /// <summary>
    /// Sized to config.maxPlayer in InitData; index 0 always holds the local player, which
    /// LocalPlayer relies on.
    /// </summary>
    protected PvPPlayerData[] mCachedPlayerDatas;
    protected System.Collections.ArrayList mDisconnectedPlayerDatas;
    protected PvPPlayerData mTriggerCountdownPlayer;
    protected float startPlayTime;
    protected float endPlayTime;
    /// <summary>
    /// Mirrors the loop counter of ICountDown after each decrement, so it reads one below the value
    /// last shown.
    /// </summary>
    protected int countDownValue;
    protected bool isTeamAssigned;
    protected CountDownClock countdownEndMatchClock;
    protected string[] opponentIds;

    /// <summary>
    /// Zero until CheckStartGame or a StartGame dispatch assigns it; InitData resets it to zero.
    /// </summary>
    public int privateKey=0;
    /// <summary>
    /// Guards FireGameEvent so LoadGamePlayComplete runs once per InitData cycle even if the scene
    /// reports loading more than once.
    /// </summary>
    protected bool eventLoadDoneSend = false;

    #region Match
    /// <summary>
    /// Only records the config and the pending mode; the actual random join happens in
    /// OnLoadRoomComplete once the waiting-room scene reports loaded.
    /// </summary>
    public void QuickPlay(PvPGameConfig config)
    {
        mPvPGameConfig = config;
        isWaitingRoomLoadDoneForQuickPlay = true;
        DispatchGameFlowEvent(PvPGameFlowEvent.LoadingWaitingRoom);
    }

    public void QuickPlayOther()
    {
        // The rejoin runs inside the leave callback, so it starts only after the current room is
        // left.
        LeaveRoom(() =>
        {
            // A password left from a code room would otherwise carry into the random search;
            // filter index 0 is forced for the same reason.
            if (!string.IsNullOrEmpty(mPvPGameConfig.password))
            {
                mPvPGameConfig.password = string.Empty;
                BPDebug.LogMessage("Chú ý gán lại roomFilter trong trường hợp tìm người chơi ngẫu nhiên sau khi Create hoặc Join Room dùng mã", true);
            }
            mPvPGameConfig.roomFilterIndex = 0;
            QuickPlay(mPvPGameConfig);
        });
    }

    /// <summary>
    /// A rematch needs both that the local player is still in the room and that the match has ended
    /// with the room still full; otherwise it reports failure or only logs.
    /// </summary>
    public void Replay()
    {
        if (PvPSington<PvPPhotonEventHandler>.Instance.IsLeftRoom)
        {
            BPDebug.LogMessage("Người chơi đã rời khỏi phòng nên không thể Replay được!!!");
            DispatchGameFlowEvent(PvPGameFlowEvent.ReplayFailedSomePlayerLeavedRoom);
        }
        else
        {
            if (isMatchEnded)
            {
                if (IsAllPlayerRemainInRoom())
                {
                    // Stores a "replay" flag of 1 in PlayerPrefs, then reloads the waiting room;
                    // the replay handshake continues in OnLoadRoomComplete because isReplayWaiting
                    // is set.
                    PlayerPrefs.SetInt("replay", 1);
                    isReplayWaiting = true;
                    DispatchGameFlowEvent(PvPGameFlowEvent.LoadingWaitingRoom);
                }
                else
                {
                    BPDebug.LogMessage("PvPGameFlowEvent.ReplayFailedSomePlayerLeavedRoom");
                    DispatchGameFlowEvent(PvPGameFlowEvent.ReplayFailedSomePlayerLeavedRoom);
                }
            }
            else
            {
                BPDebug.LogMessage("Chỉ gọi hàm này sau khi đã kết thúc trận đấu!!!");
            }
        }
    }

    public void CreateRoomWithCode(PvPGameConfig config)
    {
        isWaitingCreateRoomWithCode = true;
        mPvPGameConfig = config;
        DispatchGameFlowEvent(PvPGameFlowEvent.LoadingWaitingRoom);
    }

    public void JoinRoomWithCode(PvPGameConfig config)
    {
        isWaitingJoinRoomWithCode = true;
        mPvPGameConfig = config;
        DispatchGameFlowEvent(PvPGameFlowEvent.LoadingWaitingRoom);
    }
    #endregion

    #region Game Event
    /// <summary>
    /// Entry point for gameplay code; each sync code maps to one handler, and codes not listed fall
    /// through with no effect.
    /// </summary>
    public void FireGameEvent(PvPSyncDataCode gameEvent, PvPPlayerData data = null)
    {
        switch (gameEvent)
        {
            case PvPSyncDataCode.LoadGamePlayCompleted:
                {                   
                    if(!eventLoadDoneSend)
                    {
                        eventLoadDoneSend = true;
                        LoadGamePlayComplete();
                    }

                    break;
                }

            case PvPSyncDataCode.LoadRoomCompleted:
                {
                    OnLoadRoomComplete();
                    break;
                }
            case PvPSyncDataCode.WinOnReachTargetFirst:
                {
                    OnReachTargetFirst();
                    break;
                }
            case PvPSyncDataCode.WinOnCountDownTimeOut:
                {
                    OnCountdownWin();
                    break;
                }
            case PvPSyncDataCode.Death:
                {
                    Death();
                    break;
                }
            case PvPSyncDataCode.GameDataChange:
                {
                    OnGameDataChange(data);
                    break;
                }
            case PvPSyncDataCode.DumpGameDataChange:
                {
                    OnDumpGameDataChange(data);
                    break;
                }
        }
    }
    public virtual void OnDumpGameDataChange(PvPPlayerData data = null)
    {
        TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.DumpGameDataChange, PvPPlayerData.CreateData(data));
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this returns when the local player is defeated, or
    /// the match has ended, or the player is dead; otherwise it stamps the current MatchTime on the
    /// data before sending.
    /// </summary>
    public virtual void OnGameDataChange(PvPPlayerData data = null)
    {
        if (LocalPlayer != null && LocalPlayer.isDefeat || isMatchEnded || isDeath) return;

        data.matchTime = MatchTime;
        TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.GameDataChange, PvPPlayerData.CreateData(data));
    }

    /// <summary>
    /// Both win paths record the reason on the local player's data and then send the whole local
    /// record with the matching sync code.
    /// </summary>
    public virtual void OnCountdownWin()
    {
        LocalPlayer.winReason = WinReason.WinOnCountdown;
        SendWinEvent(PvPSyncDataCode.WinOnCountDownTimeOut);
    }

    public virtual void OnReachTargetFirst()
    {
        LocalPlayer.winReason = WinReason.WinOnReachTarget;
        SendWinEvent(PvPSyncDataCode.WinOnReachTargetFirst);
    }

    /// <summary>
    /// Resetting startPlayTime makes MatchTime read 0 until StartGame sets the real start time.
    /// </summary>
    public void LoadGamePlayComplete()
    {
        startPlayTime = 0;
        // Room property "k" equal to 1 means the match already started, for example when the other
        // player loaded first and started without us; then the bet deducted at the end of the
        // preview is refunded and StartGameFailed is dispatched instead of joining.
        if (!IsGameStarted())
        {
            isWaitingLoadingGamePlay = false;

            // Starts a 15 second timer that calls CheckWaitingOpponentLoadGameTimeOut unless
            // OnOpponentLoadGameCompleted stops it first when all players have loaded.
            mWaitLoadingTimeOut = StartCoroutine(ICheckWaitingOpponentTimeOut(15f));
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.LoadGamePlayCompleted, 1);
        }
        else
        {
            DispatchBetEvent(true);
            DispatchGameFlowEvent(PvPGameFlowEvent.StartGameFailed);
        }
    }

    /// <summary>
    /// The mode blocks are independent ifs, so each pending flag set before the room scene loaded
    /// is consumed here and then cleared.
    /// </summary>
    public virtual void OnLoadRoomComplete()
    {
        if (isReplayWaiting)
        {
            // Any earlier replay timer is stopped first so only one 30 second wait runs; if it
            // expires, WaitOptReplayTimeOut is dispatched.
            CheckStopCorountine(ref mWaitReplayTimeOut);
            mWaitReplayTimeOut = StartCoroutine(ICheckWaitingOpponentReplayTimeOut(30f));
            // Marks the local player as registered for a rematch, shares the updated record, then
            // sends the replay request that the other clients count.
            LocalPlayer.isReplayRegisted = true;
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.RoomDataChange, LocalPlayerHashtable);
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.RequestReplay, 1);
            DispatchPlayerStateChangeEvent(DataIn.Room);

        }

        if (isWaitingRoomLoadDoneForQuickPlay)
        {
            // InitData runs before the join so the cached player array and the local player's
            // properties exist when the room is entered.
            InitData(mPvPGameConfig);
            isWaitingRoomLoadDoneForQuickPlay = false;
            PvPSington<PvPPhotonEventHandler>.Instance.JoinRandomRoom(mPvPGameConfig);
            DispatchPlayerStateChangeEvent(DataIn.Room);
        }

        if (isWaitingCreateRoomWithCode)
        {
            isWaitingCreateRoomWithCode = false;
            InitData(mPvPGameConfig);
            PvPSington<PvPPhotonEventHandler>.Instance.CreateRoomWithCode(mPvPGameConfig);
            DispatchPlayerStateChangeEvent(DataIn.Room);
        }

        if (isWaitingJoinRoomWithCode)
        {
            isWaitingJoinRoomWithCode = false;
            InitData(mPvPGameConfig);
            PvPSington<PvPPhotonEventHandler>.Instance.JoinRoomWithCode(mPvPGameConfig);
            DispatchPlayerStateChangeEvent(DataIn.Room);
        }
    }

    public virtual void Death()
    {

    }

    /// <summary>
    /// Routes through the virtual SendWinEventHandle so subclasses can change what a win sends.
    /// </summary>
    protected void SendWinEvent(PvPSyncDataCode dataCode)
    {
        SendWinEventHandle(dataCode);
    }
    public virtual void SendWinEventHandle(PvPSyncDataCode dataCode)
    {
        // Setting isMatchEnded first makes OnGameDataChange drop any later game-data updates from
        // this client.
        isMatchEnded = true;
        LocalPlayer.matchTime = MatchTime;
        TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(dataCode, LocalPlayerHashtable);
    }

    protected void SendDefeatState()
    {
        // Sent as GameDataChange with the whole local record, so opponents read defeat from the
        // synced isDefeat field.
        LocalPlayer.isDefeat = true;
        TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.GameDataChange, LocalPlayerHashtable);
    }
    #endregion

    #region Awake
    /// <summary>
    /// Registers this controller as the receiver of synced player events before any match call is
    /// made.
    /// </summary>
    void Awake()
    {
        TSingleton<PvPPlayerEventHandler>.Instance.eventInterface = this;
    }
    #endregion

    #region Properties

    public PvPPlayerData[] CachedPlayerDatas
    {
        get { return mCachedPlayerDatas; }
    }

    public System.Collections.ArrayList DisconnectedPlayer
    {
        get { return mDisconnectedPlayerDatas; }
    }

    public PvPGameConfig Config
    {
        get { return mPvPGameConfig; }
    }

    #endregion

    #region Common
    /// <summary>
    /// Clears the pending flags so a room scene that loads after LeaveRoom triggers no join, create
    /// or replay step.
    /// </summary>
    public void ResetAllWaitingModeState()
    {
        isReplayWaiting = false;
        isWaitingCreateRoomWithCode = false;
        isWaitingRoomLoadDoneForQuickPlay = false;
        isWaitingJoinRoomWithCode = false;
    }
    /// <summary>
    /// Stops every pending timer first so no load, replay, countdown or end-match callback fires
    /// after leaving.
    /// </summary>
    public void OnLeftRoom()
    {
        CheckStopCorountine(ref mDelayRoomPreview);
        CheckStopCorountine(ref mWaitLoadingTimeOut);
        CheckStopCorountine(ref mWaitReplayTimeOut);
        CheckStopCorountine(ref mICountDown);
        if (countdownEndMatchClock != null) countdownEndMatchClock.StopCount();

        if (isReturnFromBackgroundThread)
        {
            isReturnFromBackgroundThread = false;
            // A pause during a started match ends it once with MatchEndedWhileInBackground;
            // isMatchEnded guards against a second dispatch.
            if (isPauseWhilePlayingGame)
            {
                if (!isMatchEnded)
                {
                    isMatchEnded = true;
                    DispatchGameFlowEvent(PvPGameFlowEvent.MatchEndedWhileInBackground);
                }
            }
            else
            {
                // If the app was paused during the preview delay or while the game scene loaded,
                // the match is marked ended and reported as a load timeout.
                if (isWaitingDelayRoomPreview)
                {
                    isMatchEnded = true;
                    CheckStopCorountine(ref mDelayRoomPreview);
                    DispatchGameFlowEvent(PvPGameFlowEvent.LoadGamePlayFaildCauseTimeOut);
                }

                if (isWaitingLoadingGamePlay)
                {
                    isMatchEnded = true;
                    CheckStopCorountine(ref mWaitLoadingTimeOut);
                    // Only the loading case refunds, because the bet is deducted when the preview
                    // delay ends, before isWaitingLoadingGamePlay is set.
                    DispatchBetEvent(true);
                    DispatchGameFlowEvent(PvPGameFlowEvent.LoadGamePlayFaildCauseTimeOut);
                }
            }
        }
    }

    /// <summary>
    /// The sign carries the direction: with a bet of 50, true sends +50 and false sends -50, to
    /// each callback that is set.
    /// </summary>
    protected void DispatchBetEvent(bool added)
    {
        int value = mPvPGameConfig.bet;

        if (roomCallback != null)
        {
            roomCallback.OnSubOrAddBetEvent(added ? value : -value, mPvPGameConfig.betType);
        }

        if (gameCallback != null)
        {
            gameCallback.OnSubOrAddBetEvent(added ? value : -value, mPvPGameConfig.betType);
        }
    }

    public void OnDisconnectFromPhoton()
    {
        // Credits the bet to the game callback only for a disconnect in the middle of a live match
        // that was not already ended, lost by death or interrupted by backgrounding; Disconnected
        // is dispatched in every case, and the end-match clock stops.
        if (countdownEndMatchClock != null) countdownEndMatchClock.StopCount();
        if (isGameStarted && !isMatchEnded && !isDeath && !isReturnFromBackgroundThread)
        {
            if (gameCallback != null) gameCallback.OnSubOrAddBetEvent(mPvPGameConfig.bet, mPvPGameConfig.betType);
        }
        DispatchGameFlowEvent(PvPGameFlowEvent.Disconnected);
    }

    public void OnOpponentDisconnected(PhotonPlayer otherPlayer)
    {
        BPDebug.LogMessage("OnPhotonPlayerDisconnected");
        // While waiting for a rematch, a leaving opponent cancels the replay timer and fails the
        // replay; otherwise the subclass hook decides.
        if (isReplayWaiting)
        {
            CheckStopCorountine(ref mWaitReplayTimeOut);
            UpdateAllPlayerState(DataIn.Room);
            DispatchGameFlowEvent(PvPGameFlowEvent.ReplayFailedSomePlayerLeavedRoom);
        }
        else
        {
            OnOpponentDisconnectedHandle(otherPlayer);
        }
    }

    public virtual void OnOpponentDisconnectedHandle(PhotonPlayer otherPlayer)
    {

    }
    public void LeaveRoom(Action leaveSuccessCallback = null)
    {
        ResetAllWaitingModeState();
        PvPSington<PvPPhotonEventHandler>.Instance.LeaveRoom(leaveSuccessCallback);
    }
    /// <summary>
    /// The callback always fires with true after the delay, whether or not the connect call has
    /// finished.
    /// </summary>
    public void Connect(Action<bool> callback, float delayCallBack = 3)
    {
        PvPSington<PvPPhotonEventHandler>.Instance.Connect();
        StartCoroutine(IDelayCallback(delayCallBack, callback));
    }

    private IEnumerator IDelayCallback(float delay, Action<bool> callback)
    {
        yield return new WaitForSeconds(delay);
        if (callback != null) callback(true);
    }

    public void JoinRoomFaild()
    {
        if (roomCallback != null)
        {
            roomCallback.OnGameFlowEvent(PvPGameFlowEvent.JoinRoomFailed);
        }
        // Clearing the password keeps a failed code join from affecting the next search.
        mPvPGameConfig.password = String.Empty;
    }

    public void CheckStartGame()
    {
        // Runs only once the room is full; the master client then picks a key from 100 to
        // 99,999,999 and unpublishes the room.
        if (PhotonNetwork.room.PlayerCount == mPvPGameConfig.maxPlayer)
        {
            if (PhotonNetwork.isMasterClient)
            {
                privateKey = UnityEngine.Random.Range(100, 100000000);

                PvPSington<PvPPhotonEventHandler>.Instance.UnpublishRoom(privateKey, mPvPGameConfig.maxPlayer);
            }

            // Every client with a room callback generates level data and raises it as a LevelData
            // event, then starts the 3 second preview before loading the game scene.
            if (roomCallback != null)
            {
                string levelData = roomCallback.CreateLevelData();
                SendEventCallData(PvPSyncDataCode.LevelData, levelData);

                DispatchGameFlowEvent(PvPGameFlowEvent.AllPlayerJoinedRoomDone);
                StartLoadingGame(3);
            }
        }
    }

    /// <summary>
    /// The wager is deducted only when the preview delay ends, and isWaitingLoadingGamePlay is set
    /// then; a background interruption in either phase is handled in OnLeftRoom.
    /// </summary>
    public void StartLoadingGame(float delay)
    {
        isWaitingDelayRoomPreview = true;
        mDelayRoomPreview = StartCoroutine(IDelayCallback(delay, () =>
        {
            isWaitingDelayRoomPreview = false;
            DispatchGameFlowEvent(PvPGameFlowEvent.StartLoadingGameScene);
            DispatchBetEvent(false);
            isWaitingLoadingGamePlay = true;
        }));
    }
    protected bool IsAllPlayerRemainInRoom()
    {
        return PhotonNetwork.room.PlayerCount == mPvPGameConfig.maxPlayer;
    }
    /// <summary>
    /// The payload is expected to be the JSON string sent by CheckStartGame; a null payload is
    /// ignored.
    /// </summary>
    public void OnParseJsonLevelData(object data)
    {
        if (data != null)
        {
            string jsonLevelData = (string)data;
            if (roomCallback != null)
            {
                roomCallback.OnReceivedSyncLevelDataEvent(jsonLevelData);
            }
        }
    }
    IEnumerator ICheckWaitingOpponentTimeOut(float watingTimeOut)
    {
        yield return new WaitForSeconds(watingTimeOut);
        CheckWaitingOpponentLoadGameTimeOut();
    }
    IEnumerator ICheckWaitingOpponentReplayTimeOut(float watingTimeOut)
    {
        yield return new WaitForSeconds(watingTimeOut);
        OnWaitingReplayTimeOut();
    }
    /// <summary>
    /// Proceeds only when every player has flagged a replay; the event handler is removed before
    /// being re-added so it is attached exactly once.
    /// </summary>
    public virtual void OnReplayRequestEvent()
    {
        if (IsAllReplay())
        {
            CheckStopCorountine(ref mWaitReplayTimeOut);
            PhotonNetwork.OnEventCall -= PvPSington<PvPPhotonEventHandler>.Instance.OnEventCall;
            PhotonNetwork.OnEventCall += PvPSington<PvPPhotonEventHandler>.Instance.OnEventCall;

            // The match state is rebuilt, a RoomDataChange is sent, and only the master client
            // calls CheckStartGame.
            InitData(mPvPGameConfig);

            PublishLocalPlayerData(false);
            if (PhotonNetwork.isMasterClient)
            {
                CheckStartGame();
            }
        }
    }
    protected bool IsAllReplay()
    {
        return GetReplayRequestCount() == mPvPGameConfig.maxPlayer;
    }
    /// <summary>
    /// Counts players whose custom property "j" equals 1; a missing key counts as 0.
    /// </summary>
    protected int GetReplayRequestCount()
    {
        PhotonPlayer[] playerList = PhotonNetwork.playerList;
        int count = 0;

        for (int i = 0; i < playerList.Length; i++)
        {
            Hashtable p = PhotonNetwork.playerList[i].CustomProperties;
            if ((int)TryGetValue(ref p, "j", 0) == 1)
            {
                count++;
            }
        }
        return (count);
    }

    /// <summary>
    /// The flag is set for both pause and resume; isPauseWhilePlayingGame is set only during a
    /// started, unfinished match where the player is alive or is the one who triggered the
    /// countdown.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        isReturnFromBackgroundThread = true;

        if (!isMatchEnded)
        {
            if (!isDeath || countdownTriggerIsMe)
            {
                if (isGameStarted)
                {
                    isPauseWhilePlayingGame = true;
                }
            }
        }
    }

    public virtual void OnOpponentWin(PhotonPlayer winPlayer, PvPPlayerData winPlayerData)
    {
        BPDebug.LogMessage("OnOpponentWin");
    }
    public virtual void OnOpponentDeath(PvPPlayerData deathPlayer)
    {
        BPDebug.LogMessage("OnOpponentDeath");
    }
    public virtual void OnOpponentDataChange(DataIn dataIn)
    {
        UpdateAllPlayerState(dataIn);
    }

    /// <summary>
    /// The game starts only when the "d" load flags of all players reach maxPlayer; then the load
    /// timer is stopped and StartGame is dispatched.
    /// </summary>
    public virtual void OnOpponentLoadGameCompleted()
    {
        UpdateAllPlayerState(DataIn.Game);

        if (IsAllLoadCompleted())
        {
            isGameStarted = true;
            isMatchEnded = false;

            CheckStopCorountine(ref mWaitLoadingTimeOut);
            DispatchGameFlowEvent(PvPGameFlowEvent.StartGame);
        }
    }

    public virtual void CheckWaitingOpponentLoadGameTimeOut()
    {

    }

    public virtual void OnStartCountDown(PvPPlayerData triggerPlayer)
    {
        mTriggerCountdownPlayer = triggerPlayer;
    }

    public virtual bool IsLoseOnCountDownTick()
    {
        return false;
    }

    public virtual void OnCountDownFinishHandle()
    {

    }

    /// <summary>
    /// Ticks once per second from maxValue down to 0 and shows each value; when the loop ends
    /// normally maxValue is -1 and OnCountDownFinishHandle runs.
    /// </summary>
    protected IEnumerator ICountDown(int maxValue)
    {
        while (maxValue >= 0)
        {
            if (gameCallback != null)
            {
                gameCallback.OnCountDownTickEvent(maxValue.ToString());

                // A loss on a tick sets maxValue to -100, which the decrement makes -101, so the
                // loop exits and the finish handler is skipped.
                if (IsLoseOnCountDownTick())
                {
                    maxValue = -100;
                    yield return null;
                }
            }
            maxValue--;
            countDownValue = maxValue;

            yield return new WaitForSeconds(1);
        }
        // The empty string clears the countdown display.
        if (gameCallback != null) gameCallback.OnCountDownTickEvent(string.Empty);
        Debug.Log("maxValue =" + maxValue);
        if (maxValue == -1)
        {
            OnCountDownFinishHandle();
        }
    }

    /// <summary>
    /// Clearing the trigger player makes IsNoTriggerPlayerCounting true again.
    /// </summary>
    public virtual void OnStopCountDown()
    {
        mTriggerCountdownPlayer = null;
        CheckStopCorountine(ref mICountDown);
        if (gameCallback != null)
        {
            gameCallback.OnCountDownTickEvent(string.Empty);
        }
    }

    public virtual void OnSyncEndgameWithWinPlayerData(PvPPlayerData[] winPlayers, PvPPlayerData[] losePlayers)
    {

    }

    protected void OnWaitingReplayTimeOut()
    {
        DispatchGameFlowEvent(PvPGameFlowEvent.WaitOptReplayTimeOut);
    }
    #endregion

    #region Check state
    /// <summary>
    /// Reads the byte under "c" as the sync code; a missing key yields code 0.
    /// </summary>
    protected PvPSyncDataCode ParseEventCode(ExitGames.Client.Photon.Hashtable props)
    {
        byte eventcode = 0;

        if (props.ContainsKey("c"))
        {
            eventcode = (byte)props["c"];
        }
        return (PvPSyncDataCode)eventcode;
    }

    protected bool IsAllLoadCompleted()
    {
        if (GetLoadCompletedCount() == mPvPGameConfig.maxPlayer) return true;
        return false;
    }
    /// <summary>
    /// Counts players whose custom property "d" equals 1; a missing key counts as 0.
    /// </summary>
    protected int GetLoadCompletedCount()
    {
        int count = 0;

        for (int i = 0; i < PhotonNetwork.playerList.Length; i++)
        {
            Hashtable p = PhotonNetwork.playerList[i].CustomProperties;
            if ((int)TryGetValue(ref p, "d", 0) == 1)
            {
                count++;
            }
        }
        return (count);
    }

    /// <summary>
    /// Game-scene updates run the leader checks before the state is forwarded; room updates are
    /// only forwarded.
    /// </summary>
    public virtual void UpdateAllPlayerState(DataIn dataIn)
    {
        if (dataIn == DataIn.Game)
        {
            CheckLoseLeaderEvent();
            DispatchLeaderPosisionChangeEvent();
        }
        DispatchPlayerStateChangeEvent(dataIn);
    }

    public virtual void CheckLoseLeaderEvent()
    {

    }

    public virtual void DispatchLeaderPosisionChangeEvent()
    {

    }
    /// <summary>
    /// Room data goes only to the room callback, and game data goes only to the game callback
    /// together with the disconnected list.
    /// </summary>
    protected void DispatchPlayerStateChangeEvent(DataIn dataIn, bool localOnly = false)
    {
        if (dataIn == DataIn.Room && roomCallback != null)
        {
            roomCallback.OnSomePlayerDataChangeEvent(mCachedPlayerDatas, dataIn);
        }

        if (dataIn == DataIn.Game && gameCallback != null)
        {
            gameCallback.OnSomePlayerDataChangeEvent(mCachedPlayerDatas, dataIn, mDisconnectedPlayerDatas);
        }
    }

    /// <summary>
    /// Writes room property "k" as 1 or 0; IsGameStarted reads the same key.
    /// </summary>
    protected void MarkRoomPlayingState(bool started)
    {
        Room currentRoom = PhotonNetwork.room;

        if (currentRoom != null)
        {
            ExitGames.Client.Photon.Hashtable props = currentRoom.CustomProperties;
            TrySetValue(ref props, "k", started ? 1 : 0);
            currentRoom.SetCustomProperties(props);
        }
    }

    protected bool IsGameStarted()
    {
        Room currentRoom = PhotonNetwork.room;

        if (currentRoom != null)
        {
            ExitGames.Client.Photon.Hashtable props = currentRoom.CustomProperties;

            if (props != null && (int)TryGetValue(ref props, "k", 0) == 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the default when the key is absent or maps to null; callers cast the result to int,
    /// so the stored values must be boxed ints.
    /// </summary>
    protected object TryGetValue(ref ExitGames.Client.Photon.Hashtable hashtable, string key, object defaulValue)
    {
        object value = null;
        hashtable.TryGetValue(key, out value);

        if (value != null)
            return value;

        return defaulValue;
    }

    /// <summary>
    /// Stops the coroutine and nulls the caller's field through ref, so repeated calls are harmless
    /// no-ops.
    /// </summary>
    protected void CheckStopCorountine(ref Coroutine coroutine)
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);

            if (coroutine == mWaitLoadingTimeOut)
            {
                BPDebug.LogMessage("Stop waiting ok!");
            }
            if (coroutine == mICountDown)
            {
                BPDebug.LogMessage("Stop count down ok!");
            }
            coroutine = null;
        }
    }
    #endregion

    #region Network communication
    /// <summary>
    /// Raises a reliable Photon event with default options, using the sync code as the event byte.
    /// </summary>
    protected void SendEventCallData(PvPSyncDataCode eventCode, object data)
    {
        PhotonNetwork.networkingPeer.OpRaiseEvent((byte)eventCode, data, true, RaiseEventOptions.Default);
    }
    #endregion

    #region Dispatch game flow event

    public void DispatchGameFlowEvent(PvPGameFlowEvent gameFlowEvent)
    {
        // StartGame marks the room as playing, fetches the key, records the start time and starts
        // or restarts the end-match clock.
        if (gameFlowEvent == PvPGameFlowEvent.StartGame)
        {
            MarkRoomPlayingState(true);
            privateKey = PvPSington<PvPPhotonEventHandler>.Instance.GetPrivateKey(mPvPGameConfig.maxPlayer);
            startPlayTime = Time.realtimeSinceStartup;

            if (countdownEndMatchClock == null)
            {
                countdownEndMatchClock = CountDownClock.CreateClockInstance();
            }
            else
            {
                countdownEndMatchClock.StopCount();
            }

            // The deadline is PvPConstant.END_MATCH_TIME_TIMEOUT minutes after AsynDateTime's
            // current time.
            DateTime duration = AsynDateTime.Instance.now + new TimeSpan(0, PvPConstant.END_MATCH_TIME_TIMEOUT, 0);
            countdownEndMatchClock.StartCountDown(duration, onTimeTickCallback, onTimeOutCallback);
        }
        // A win or a loss records the end time for TotalMatchTime and stops the clock, so the
        // timeout callback no longer fires.
        if (gameFlowEvent == PvPGameFlowEvent.WinGame || gameFlowEvent == PvPGameFlowEvent.LoseGame)
        {
            endPlayTime = Time.realtimeSinceStartup;

            if (countdownEndMatchClock != null)
            {
                countdownEndMatchClock.StopCount();
            }
        }
        if (roomCallback != null) roomCallback.OnGameFlowEvent(gameFlowEvent);
        if (gameCallback != null) gameCallback.OnGameFlowEvent(gameFlowEvent);
    }

    /// <summary>
    /// Reads fields 1 and 2 of a colon-separated time as minutes and seconds: for "00:00:25" it
    /// sends 25 as both the ending tick and the regular tick, while "00:01:10" sends only the
    /// regular tick with 70.
    /// </summary>
    public void onTimeTickCallback(string data)
    {
        if (gameCallback != null)
        {
            string[] temp = data.Split(':');
            int minute = int.Parse(temp[1]);
            int seconds = int.Parse(temp[2]);
            int timeToSeconds = minute * 60 + seconds;

            if (temp[1].Equals("00") && seconds <= 30)
            {
                gameCallback.OnCountDownEndingMatchTickEvent(timeToSeconds.ToString());
            }
            gameCallback.OnCountDownEndMatchTickEvent(timeToSeconds.ToString());
        }
    }
    public void onTimeOutCallback()
    {
        OnMatchEndTimeOutHandle();
    }

    public virtual void OnMatchEndTimeOutHandle()
    {
    }


    #endregion

    #region Utils
    protected IEnumerator IDelayCallback(float delay, Action callback)
    {
        yield return new WaitForSeconds(delay);
        if (callback != null) callback();
    }
    /// <summary>
    /// Resets match state and allocates arrays sized to maxPlayer; isMatchEnded is not cleared here
    /// but in OnOpponentLoadGameCompleted once all players have loaded.
    /// </summary>
    public virtual void InitData(PvPGameConfig config)
    {
        eventLoadDoneSend = false;
        privateKey = 0;
        syncEndgameWithWinPlayerData = false;
        receivedStopEvent = false;
        isTeamAssigned = false;
        isPauseWhilePlayingGame = false;
        isReturnFromBackgroundThread = false;
        forceChangeMasterClient = false;
        countdownTriggerIsMe = false;
        mPvPGameConfig = config;
        isDeath = false;
        isWaitingLoadingGamePlay = false;
        isWaitingDelayRoomPreview = false;
        isGameStarted = false;
        isReplayWaiting = false;
        mTriggerCountdownPlayer = null;
        kickOutPlayerList = new System.Collections.ArrayList();
        mCachedPlayerDatas = new PvPPlayerData[config.maxPlayer];
        opponentIds = new string[config.maxPlayer];
        mDisconnectedPlayerDatas = new System.Collections.ArrayList();

        DispatchGetInitPlayerDataEvent();
    }

    /// <summary>
    /// Slot 0 receives the callback's local data stamped with the Photon user id, and its hashtable
    /// form becomes the local player's synced data.
    /// </summary>
    protected void DispatchGetInitPlayerDataEvent()
    {
        TSingleton<PvPPlayerEventHandler>.Instance.InitData();

        if (roomCallback != null)
        {
            PvPPlayerData data = roomCallback.InitLocalPlayerData();
            data.userId = PhotonNetwork.player.UserId;
            mCachedPlayerDatas[0] = data;

            ExitGames.Client.Photon.Hashtable playerProperties = PvPPlayerData.CreateData(data);
            TSingleton<PvPPlayerEventHandler>.Instance.SetData(playerProperties);
        }
    }

    /// <summary>
    /// With resetOnly a ResetState is sent, otherwise a RoomDataChange; neither sends a payload.
    /// </summary>
    public void PublishLocalPlayerData(bool resetOnly)
    {
        if (resetOnly)
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.ResetState, null);
        else
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.RoomDataChange, null);
    }

    /// <summary>
    /// Clears the forced-master flag, kicks every queued player and then empties the queue.
    /// </summary>
    public void KickAllPlayer()
    {
        forceChangeMasterClient = false;
        BPDebug.LogMessage("KickAllPlayer");
        if (kickOutPlayerList.Count > 0)
        {
            for (int i = 0; i < kickOutPlayerList.Count; i++)
            {
                PvPSington<PvPPhotonEventHandler>.Instance.KickPlayer((PhotonPlayer)kickOutPlayerList[i]);
                BPDebug.LogMessage("Kick player");
            }
            kickOutPlayerList.Clear();
        }
    }

    #region properties
    /// <summary>
    /// Requires InitData to have run, since the array is null before then.
    /// </summary>
    public PvPPlayerData LocalPlayer
    {
        get { return mCachedPlayerDatas[0]; }
    }
    protected Hashtable LocalPlayerHashtable
    {
        get { return PvPPlayerData.CreateData(LocalPlayer); }
    }
    protected bool ThisIsLocalPlayer(PvPPlayerData player)
    {
        return player.userId.Equals(LocalPlayer.userId);
    }
    /// <summary>
    /// Overwrites an existing key or adds it, so the call works whether or not the property exists.
    /// </summary>
    protected void TrySetValue(ref ExitGames.Client.Photon.Hashtable hashtable, string key, object value)
    {
        if (hashtable.ContainsKey(key))
        {
            hashtable[key] = value;
        }
        else
        {
            hashtable.Add(key, value);
        }
    }
    #endregion
    /// <summary>
    /// Builds a string of nLength characters drawn from 26 lowercase letters and 10 digits.
    /// </summary>
    protected string GetRandomPasswordString(int nLength)
    {
        string result = "";

        string str = "abcdefghijklmnopqrstuvwxyz0123456789";

        System.Random rd = new System.Random();

        for (int i = 0; i < nLength; i++)
        {
            result += str[rd.Next(0, str.Length)];
        }

        return result;
    }

    #region property
    public bool ForceChangeMasterClient
    {
        get { return forceChangeMasterClient; }
    }
    protected bool IsNoTriggerPlayerCounting()
    {
        return mTriggerCountdownPlayer == null;
    }

    protected bool LocalPlayerIsCountingTrigger()
    {
        return mTriggerCountdownPlayer != null && countdownTriggerIsMe;
    }

    /// <summary>
    /// Elapsed seconds since StartGame, rounded to two places: a start at 12.5 and a current time
    /// of 75.237 give 62.74.
    /// </summary>
    public float MatchTime
    {
        get
        {
            if (startPlayTime == 0) return 0f;
            return (float)System.Math.Round((Time.realtimeSinceStartup - startPlayTime), 2);
        }
    }

    /// <summary>
    /// The cast truncates, so 62.9 seconds becomes 62.
    /// </summary>
    public int TotalMatchTime
    {
        get { return (int)(endPlayTime - startPlayTime); }
    }
    #endregion

    /// <summary>
    /// The cheater is always queued; if it holds the master role, this client takes that role and
    /// sets forceChangeMasterClient; if this client is already master, the queue is kicked at once;
    /// otherwise it only waits in the queue.
    /// </summary>
    protected void ForceKickCheatPlayer(PhotonPlayer player)
    {
        Debug.LogError("Force kick cheat player");

        kickOutPlayerList.Add(player);
        if (player.IsMasterClient)
        {
            forceChangeMasterClient = true;
            PhotonNetwork.SetMasterClient(PhotonNetwork.player);
        }
        else if (PhotonNetwork.isMasterClient)
        {
            KickAllPlayer();
        }
    }
    #endregion
}
