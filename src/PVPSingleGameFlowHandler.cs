/*
 * Runs one client's view of an online versus match, from waiting for every player to load, through
 * deaths and a shared countdown, to a win or loss. Each player's game data is read from Photon
 * custom properties into mCachedPlayerDatas, where slot 0 is always the local player. Leadership
 * and death checks compare those slots through gameCallback and read the death flag straight from
 * the room's player list. The flags isGameStarted, isMatchEnded, isDeath and countdownTriggerIsMe
 * gate every handler, so a result is dispatched once and later events are ignored.
 */
using System.Collections;
using System;
using UnityEngine;

public class PVPSingleGameFlowHandler : PVPBaseController
{
    public PVPSingleGameFlowHandler() : base() { }

    /// <summary>
    /// Before the game starts this only refreshes the cached slots. After the start, the leaver's
    /// last data is kept in mDisconnectedPlayerDatas, and the handler then checks whether the
    /// departure decides the match for the local player.
    /// </summary>
    public override void OnOpponentDisconnectedHandle(PhotonPlayer otherPlayer)
    {
        if (isGameStarted)
        {
            if (!isMatchEnded)
            {
                PvPPlayerData disconnectedPlayer = PvPPlayerData.Parse((ExitGames.Client.Photon.Hashtable) otherPlayer.CustomProperties["g"]);
                mDisconnectedPlayerDatas.Add(disconnectedPlayer);
                // If the leaver was the player running the countdown, no one is left to finish it,
                // so the local player checks for a win straight away.
                if (mTriggerCountdownPlayer != null && disconnectedPlayer.id.Equals(mTriggerCountdownPlayer.id))
                {
                    if (!isDeath)
                    {
                        CheckWinOnOptDisconnected();
                    }
                }
                else if (countdownTriggerIsMe && !isDeath && GetDeathCount() == PhotonNetwork.otherPlayers.Length)
                {
                    isMatchEnded = true;
                    BPDebug.LogMessage("OnOpponentDisconnected WinGame");
                    DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
                }
                else
                {
                    UpdateAllPlayerState(DataIn.Game);
                    if (!isDeath)
                    {
                        CheckWinOnOptDisconnected();
                    }
                }
            }
        }
        else
        {
            UpdateAllPlayerState(DataIn.Room);
        }
    }

    /// <summary>
    /// Handles the local player dying and splits on whether a countdown is already running. If none
    /// is running, a leader starts one and stays in, and a non-leader loses at once. If one is
    /// running, a non-leader loses and a leader either wins or restarts the countdown as trigger.
    /// </summary>
    public override void Death()
    {
        if (gameCallback != null && !isMatchEnded)
        {
            if (this.IsNoTriggerPlayerCounting())
            {
                if (IsHigherAllOthers())
                {
                    //thay đổi để nếu local player là người đủ điều kiện start countdown thì sẽ start luôn, k cần phải đợi
                    countdownTriggerIsMe = true;
                    SendDefeatState();
                    PvPPlayerEventHandler.Instance.SendSyncData(PvPSyncDataCode.StartCountDown, LocalPlayerHashtable);
                }
                else
                {
                    isMatchEnded = true;
                    isDeath = true;
                    SendDefeatState();
                    PvPPlayerEventHandler.Instance.SendSyncData(PvPSyncDataCode.Death, LocalPlayerHashtable);
                    DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
                }
            }
            else // runtime death
            {
                // A tie with the best opponent still counts as leading, because IsHigherAllOthers
                // only fails when another player is strictly higher.
                if (!IsHigherAllOthers()) // local player is not the leader => lose
                {
                    isMatchEnded = true;
                    isDeath = true;
                    OnStopCountDown();
                    SendDefeatState();
                    PvPPlayerEventHandler.Instance.SendSyncData(PvPSyncDataCode.Death, LocalPlayerHashtable);
                    DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
                }
                else
                {
                    //logic này đang hiểu là luôn có CD đếm ngược chạy khi có người chơi death
                    //2-3 player đang chơi vào death (người đầu tiên -> Cd start, người cuối cùng -> trigger player win, local player win do death)
                    BPDebug.LogMessage("countDownValue: = " + countDownValue);
                    BPDebug.LogMessage("PhotonNetwork.playerList.Length - GetDeathCount(): = " + (PhotonNetwork.playerList.Length - GetDeathCount()));
                    // With a two-player config, a leader's runtime death changes no state here.
                    if(mPvPGameConfig.maxPlayer > 2)
                    {
                        // Exactly two alive means the local leader and one rival. The win is taken
                        // only when the running countdown is at 1 or below.
                        if (PhotonNetwork.playerList.Length - GetDeathCount() == 2)
                        {
                            if (countDownValue <= 1)
                            {
                                isMatchEnded = true;
                                DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
                            }
                        }
                        else
                        {
                            countdownTriggerIsMe = true;
                            SendDefeatState();
                            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StartCountDown, LocalPlayerHashtable);
                            // After 2 seconds the defeat state is sent again. StartCountDown is
                            // repeated only if no local countdown coroutine has started, which
                            // covers a first broadcast that was not acted on.
                            StartCoroutine(IDelayCallback(2f, () => 
                            {
                                SendDefeatState();
                                if (mICountDown == null)
                                {
                                    TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StartCountDown, LocalPlayerHashtable);
                                }
                            }));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the slots so that slot 0 is the local player and slots 1 onward follow
    /// PhotonNetwork.otherPlayers in order. For example, with 4 slots and 2 opponents, slots 0 to 2
    /// are filled and slot 3 is set to null. A player whose "g" property is missing also gets a
    /// null slot.
    /// </summary>
    public override void UpdateAllPlayerState(DataIn dataIn)
    {
        int requiredLength = PhotonNetwork.otherPlayers.Length + 1;
        for (int i = 0; i < this.mCachedPlayerDatas.Length; i++)
        {
            if (i < requiredLength)
            {
                ExitGames.Client.Photon.Hashtable ht = null;
                if (i == 0)
                {
                    ht = (ExitGames.Client.Photon.Hashtable) PhotonNetwork.player.CustomProperties["g"];
                }
                else
                {
                    var otp = PhotonNetwork.otherPlayers[i - 1];
                    ht = (ExitGames.Client.Photon.Hashtable) otp.CustomProperties["g"];
                }
                if (ht != null)
                {
                    var pd = PvPPlayerData.Parse(ht);
                    if (i == 0)
                    {
                        pd.isLocalPlayer = true;
                    }
                    this.mCachedPlayerDatas[i] = pd;
                }
                else
                {
                    this.mCachedPlayerDatas[i] = null;
                }
            }
            else
            {
                this.mCachedPlayerDatas[i] = null;
            }
        }
        base.UpdateAllPlayerState(dataIn);
    }

    /// <summary>
    /// Ends the match as a loss when the local player is judged too far behind the best opponent.
    /// The countdown trigger is exempt, because its outcome is decided by the countdown itself.
    /// </summary>
    public override void CheckLoseLeaderEvent()
    {
        if (!this.isMatchEnded && !this.isDeath && !this.countdownTriggerIsMe)
        {
            if(gameCallback != null)
            {
                // The search for the best opponent starts from slot 1; null slots are skipped, and
                // the first filled one becomes the leader to compare the rest with.
                var localPlayerData = this.mCachedPlayerDatas[0];
                var leaderData = this.mCachedPlayerDatas[1];
                for (int i = 1; i < this.mCachedPlayerDatas.Length; i++)
                {
                    if (this.mCachedPlayerDatas[i] != null)
                    {
                        if (leaderData == null || gameCallback.IsFirstHigherSecondResult(this.mCachedPlayerDatas[i], leaderData))
                        {
                            leaderData = this.mCachedPlayerDatas[i];
                        }
                    }
                }
                if (leaderData != null && gameCallback.IsLoseSoFarCompareWithLeader(localPlayerData, leaderData))
                {
                    this.isMatchEnded = true;
                    this.isDeath = true;
                    //Khong con lanh dao tro choi nua
                    this.CheckStopCorountine(ref this.mICountDown);
                    this.SendDefeatState();
                    PvPPlayerEventHandler.Instance.SendSyncData(PvPSyncDataCode.Death, this.LocalPlayerHashtable);
                    this.DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
                }
            }
        }
    }

    /// <summary>
    /// Finds the highest slot and reports it only when its index changes from the last one
    /// reported. Because a slot replaces the current leader whenever the leader is not strictly
    /// higher, ties go to the later index. For example, equal results in slots 0 and 2 report index
    /// 2.
    /// </summary>
    public override void DispatchLeaderPosisionChangeEvent()
    {
        int index = 0;
        PvPPlayerData leaderData = null;
        for (int i = 0; i < this.mCachedPlayerDatas.Length; i++)
        {
            if (leaderData == null)
            {
                leaderData = this.mCachedPlayerDatas[i];
                index = i;
            }
            else
            {
                if (this.mCachedPlayerDatas[i] != null && gameCallback != null && !gameCallback.IsFirstHigherSecondResult(leaderData, this.mCachedPlayerDatas[i]))
                {
                    leaderData = this.mCachedPlayerDatas[i];
                    index = i;
                }
            }
        }
        if (this.mLastLeaderPositionIndex != index)
        {
            this.mLastLeaderPositionIndex = index;
            if(gameCallback != null)
            {
                gameCallback.OnChangeLeaderEvent(this.mLastLeaderPositionIndex);
            }
        }
    }

    /// <summary>
    /// Reacts to another player's death. The first block can end the match for a local survivor
    /// when it is the last one alive. The second block flags a suspicious loss when everyone is
    /// dead but the local player still leads. The cached slots are always refreshed at the end.
    /// </summary>
    public override void OnOpponentDeath(PvPPlayerData deathPlayer)
    {
        if (IsAllOtherDeath() && !isDeath && !isMatchEnded)
        {
            // The local player acts here only if no countdown is running or if it runs the
            // countdown itself. A countdown run by someone else is left to finish.
            if (this.IsNoTriggerPlayerCounting() || this.LocalPlayerIsCountingTrigger())
            {
                if (this.IsHigherAllOthers())
                {
                    isMatchEnded = true;
                    this.MarkRoomPlayingState(false);
                    //bắt chợt khi deathPlayer vừa gửi event chết và làm counting true, đồng thời local player là người tiếp theo có thể thắng game
                    //=> đòi gửi 2 event 1 lúc
                    if (countdownTriggerIsMe)
                    {
                        TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StopCountDown, null);
                    }
                    this.DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
                }
                else
                {
                    // The local player is still credited with the win, but the result is logged as
                    // invalid. The dumped data is changed through DumpEndgameResult(true) before
                    // it is fired.
                    if (deathPlayer.wave <= this.LocalPlayer.wave)
                    {
                        isMatchEnded = true;
                        this.MarkRoomPlayingState(false);
                        //bắt chợt khi deathPlayer vừa gửi event chết và làm counting true, đồng thời local player là người tiếp theo, nhưng người death có wave cao hơn => lose game
                        if (countdownTriggerIsMe)
                        {
                            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StopCountDown, null);
                        }
                        BPDebug.LogMessage("Ket qua THANG khong hop le");
                        this.DumpEndgameResult(true);
                        this.FireGameEvent(PvPSyncDataCode.DumpGameDataChange, this.mCachedPlayerDatas[0]);
                        this.DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
                    }
                }
            }
        }
        // Everyone, the local player included, is dead while the local player still leads, so the
        // result is logged as an invalid loss and the local waveTime is lowered.
        if (this.GetDeathCount() == PhotonNetwork.playerList.Length && ThisIsLocalPlayer(deathPlayer) && this.IsHigherAllOthers())
        {
            BPDebug.LogMessage("Ket qua THUA khong hop le");
            this.DumpEndgameResult(false);
        }
        this.UpdateAllPlayerState(DataIn.Game);
    }

    /// <summary>
    /// The opponent's win is accepted only if gameCallback validates it against the local slot, and
    /// then the local player loses. Otherwise the claimed winner is kicked as a cheat, but only if
    /// its PhotonPlayer is known.
    /// </summary>
    public override void OnOpponentWin(PhotonPlayer winPlayer, PvPPlayerData winPlayerData)
    {
        if (!this.isMatchEnded && !this.isReplayWaiting && gameCallback != null && winPlayerData != null)
        {
            var isCheat = true;
            // matchTime is stamped on the local data before the comparison, so the callback sees
            // the current match time.
            this.LocalPlayer.matchTime = this.MatchTime;
            if (gameCallback.IsValidOpponentWinResult(winPlayerData, this.mCachedPlayerDatas[0]))
            {
                isCheat = false;
                this.isMatchEnded = true;
                this.isDeath = true;
                this.MarkRoomPlayingState(false);
                this.SendDefeatState();
                this.DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
            }
            if (isCheat)
            {
                if (winPlayer != null)
                {
                    this.ForceKickCheatPlayer(winPlayer);
                }
            }
        }
    }

    public override void SendWinEventHandle(PvPSyncDataCode dataCode)
    {
        base.SendWinEventHandle(dataCode);
        this.DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
    }

    /// <summary>
    /// Any running local countdown is stopped before a new one starts, so two coroutines never tick
    /// at once. A dead local player starts none.
    /// </summary>
    public override void OnStartCountDown(PvPPlayerData triggerPlayer)
    {
        base.OnStartCountDown(triggerPlayer);
        //tách để xử lý riêng nhưng sẽ dispatch cùng 45s ở đây
        if (this.isDeath == false)
        {
            CheckStopCorountine(ref mICountDown);
            this.mICountDown = StartCoroutine(this.ICountDown(45));
        }
    }

    /// <summary>
    /// Moves the local waveTime just past the extremes of all non-null slots. The slots include the
    /// local player's own. With addMore, waveTimes of 10 and 14 give 15. Without it, a minimum of 3
    /// gives 2, and a minimum of 0 gives -1, which is clamped to 0.
    /// </summary>
    protected void DumpEndgameResult(bool addMore)
    {
        if (addMore)
        {
            int maxWaveTime = 0;
            for (int i = 0; i < this.mCachedPlayerDatas.Length; i++)
            {
                if (this.mCachedPlayerDatas[i] != null)
                {
                    if (this.mCachedPlayerDatas[i].waveTime > maxWaveTime)
                    {
                        maxWaveTime = this.mCachedPlayerDatas[i].waveTime;
                    }
                }
            }
            this.LocalPlayer.waveTime = maxWaveTime + 1;
        }
        else 
        {
            int minWaveTime = int.MaxValue;
            for (int i = 0; i < this.mCachedPlayerDatas.Length; i++)
            {
                if (this.mCachedPlayerDatas[i] != null)
                {
                    if (this.mCachedPlayerDatas[i].waveTime < minWaveTime)
                    {
                        minWaveTime = this.mCachedPlayerDatas[i].waveTime;
                    }
                }
            }
            this.LocalPlayer.waveTime = minWaveTime - 1;
            if (this.LocalPlayer.waveTime < 0)
            {
                this.LocalPlayer.waveTime = 0;
            }
        }
    }

    /// <summary>
    /// Any of three conditions gives the local player the win: it is alone in the room, every other
    /// player is dead, or someone else runs the countdown and every remaining opponent is dead. A
    /// StopCountDown is broadcast first so the other clients end their countdown.
    /// </summary>
    protected void CheckWinOnOptDisconnected()
    {
        if (PhotonNetwork.room.PlayerCount == 1 || IsAllOtherDeath() || (!countdownTriggerIsMe && !IsNoTriggerPlayerCounting() && GetDeathCount() == PhotonNetwork.otherPlayers.Length))
        {
            isMatchEnded = true;
            this.MarkRoomPlayingState(false);
            BPDebug.LogMessage("CheckWinOnOptDisconnected WinGame");
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StopCountDown, null);
            DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
        }
    }

    /// <summary>
    /// When the match clock runs out, the result rests only on current leadership, with ties
    /// counting as a win. Sending an empty string clears the countdown display.
    /// </summary>
    public override void OnMatchEndTimeOutHandle()
    {
        if (!isMatchEnded)
        {
            isMatchEnded = true;
            if(IsHigherAllOthers())
            {
                DispatchGameFlowEvent(PvPGameFlowEvent.WinGame);
            }
            else
            {
                DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
            }
           
            if (gameCallback != null)
            {
                gameCallback.OnCountDownTickEvent(string.Empty);
            }
        }
    }
    /// <summary>
    /// The game starts once at least two players have loaded, or all of them when maxPlayer is
    /// below two. If some players never loaded, their "d" count is 0 and they are queued for
    /// kicking.
    /// </summary>
    public override void CheckWaitingOpponentLoadGameTimeOut()
    {
        var loadCompletedCount = this.GetLoadCompletedCount();
        if(loadCompletedCount >= 2 || loadCompletedCount == this.mPvPGameConfig.maxPlayer)
        {
            this.isGameStarted = true;
            this.isMatchEnded = false;
            this.MarkRoomPlayingState(true);
            this.DispatchGameFlowEvent(PvPGameFlowEvent.StartGame);
            //Nếu chưa đủ người chơi load xong màn hình thì kick hết ra
            if (loadCompletedCount < this.mPvPGameConfig.maxPlayer)
            {
                string masterId = string.Empty;
                for (int i = 0; i < PhotonNetwork.playerList.Length; i++)
                {
                    var p = PhotonNetwork.playerList[i];
                    var cp = p.CustomProperties;
                    var loadCount = (int)this.TryGetValue(ref cp, "d", 0);
                    if (loadCount == 0)
                    {
                        this.kickOutPlayerList.Add(p);
                        //Neu master client khong load duoc thi gan quyen master client cho client::0
                        if(string.IsNullOrEmpty(masterId) && p.IsMasterClient)
                        {
                            masterId = PhotonNetwork.playerList[i].UserId;
                            this.forceChangeMasterClient = true;
                            PhotonNetwork.SetMasterClient(PhotonNetwork.player);
                            BPDebug.LogMessage("Master client not load done");
                        }
                    }
                }
                //neu client la master thi gui event kick hết
                if (PhotonNetwork.isMasterClient)
                {
                    KickAllPlayer();
                }
            }
        }
        else
        {
            // Too few players loaded, so the match does not start and the timeout event is
            // dispatched instead.
            this.DispatchBetEvent(true);
            this.DispatchGameFlowEvent(PvPGameFlowEvent.WaitOptLoadingTimeOut);            
        }        
    }

    /// <summary>
    /// Checked on each countdown tick. The trigger loses as soon as anyone overtakes it. It then
    /// stops the countdown for everyone, fires its own death and returns true so the caller can end
    /// the tick.
    /// </summary>
    public override bool IsLoseOnCountDownTick()
    {
        if (countdownTriggerIsMe && !IsHigherAllOthers())
        {
            TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StopCountDown, null);
            this.FireGameEvent(PvPSyncDataCode.Death, this.mCachedPlayerDatas[0]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only the player running the countdown resolves it. If it still leads, it records a countdown
    /// win and fires the timeout event. If it does not, it ends as a loss.
    /// </summary>
    public override void OnCountDownFinishHandle()
    {
        if(countdownTriggerIsMe)
        {
            if(IsHigherAllOthers())
            {
                this.LocalPlayer.winReason = WinReason.WinOnCountdown;
                this.LocalPlayer.matchTime = this.MatchTime;
                this.FireGameEvent(PvPSyncDataCode.WinOnCountDownTimeOut, this.mCachedPlayerDatas[0]);
            }
            else
            {
                this.isDeath = true;
                this.isMatchEnded = true;
                TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.StopCountDown, null);
                this.SendDefeatState();
                TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData(PvPSyncDataCode.Death, this.LocalPlayerHashtable);
                this.DispatchGameFlowEvent(PvPGameFlowEvent.LoseGame);
            }
        }
    }

    /// <summary>
    /// Returns true unless some other non-null slot is strictly higher than slot 0. It also returns
    /// true when gameCallback is null or when no opponents are cached.
    /// </summary>
    protected bool IsHigherAllOthers()
    {
        var localPlayerData = this.mCachedPlayerDatas[0];
        for (int i = 0; i < this.mCachedPlayerDatas.Length; i++)
        {
            if (gameCallback != null && i != 0 && this.mCachedPlayerDatas[i] != null)
            {
                if (gameCallback.IsFirstHigherSecondResult(this.mCachedPlayerDatas[i], localPlayerData))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The count must equal exactly the player count minus one, and the local player is included in
    /// it. For example, with 3 players and 2 dead this returns true whichever two died, so callers
    /// also check isDeath.
    /// </summary>
    protected bool IsAllOtherDeath()
    {
        var deathCount = GetDeathCount();
        if (deathCount == PhotonNetwork.playerList.Length - 1)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Counts the players in the room whose "f" property is 1. A missing property reads as 0, so
    /// players who have left the room, or whose flag was never set, are not counted.
    /// </summary>
    protected int GetDeathCount()
    {
        int death = 0;
        for (int i = 0; i < PhotonNetwork.playerList.Length; i++)
        {
            var p = PhotonNetwork.playerList[i];
            var cp = p.CustomProperties;
            var deathFlag = (int) TryGetValue(ref cp, "f", 0);
            if (deathFlag == 1)
            {
                death++;
            }
        }
        return death;
    }
}
