/*
 * Runs a four-player, two-team match on top of PVPBaseController. It rebuilds the roster from each
 * Photon player's "g" custom property, assigns the teams and moves the local player's teammate
 * into slot 1. Players who disconnect move to a separate list, so their waves still count toward
 * their team. Team wave totals and a leader index (0 for the local team, 1 for the opponents)
 * drive every decision. Deaths, disconnects, countdown ticks and timeouts each re-check whether
 * the local team has won or must lose. A win is broadcast as an EndGamePlayersData sync, and a
 * loss waits two seconds so that an incoming win result can cancel it.
 */
using UnityEngine;
using GameBase;
using System.Collections;
using System.Collections.Generic;
using System;

public class PVPTeamGameFlowHandler : PVPBaseController {

	/// <summary>
	/// Once a started match has ended, the roster stays frozen, so the final results are not
	/// overwritten by later property updates.
	/// </summary>
	public override void UpdateAllPlayerState(DataIn dataIn){
		if (isGameStarted && isMatchEnded) {
			return;
		}
		// Slot 0 is the local player and slots 1 onward follow PhotonNetwork.otherPlayers in
		// order; slots past the online count, or players without a "g" property, stay null.
		PvPPlayerData[] cachePlayers = new PvPPlayerData[mPvPGameConfig.maxPlayer];
		int onlinePlayerCount = PhotonNetwork.otherPlayers.Length + 1;
		for (int i=0;i < cachePlayers.Length; i++) {
			if (i < onlinePlayerCount) {
				ExitGames.Client.Photon.Hashtable playerData = null;
				if (i == 0) {          
					playerData = (ExitGames.Client.Photon.Hashtable)PhotonNetwork.player.CustomProperties["g"];
				} else {
					playerData = (ExitGames.Client.Photon.Hashtable)PhotonNetwork.otherPlayers [i-1].CustomProperties["g"];
				}
				if (playerData != null) {
					cachePlayers [i] = PvPPlayerData.Parse (playerData);
					if (i == 0) {
						cachePlayers [i].isLocalPlayer = true;
					}
					// Copies localPosIndex from the previous snapshot by id, so a rebuilt array
					// keeps each player's display position.
					for (int m = 0; m < mCachedPlayerDatas.Length; m++) {
						if (mCachedPlayerDatas [m] != null && mCachedPlayerDatas [m].id.Equals (cachePlayers[i].id)) {
							cachePlayers [i].localPosIndex = mCachedPlayerDatas [m].localPosIndex;
							break;
						}
					}
				} else {
					cachePlayers [i] = null;
				}
			} else {
				cachePlayers [i] = null;
			}
		}
		mCachedPlayerDatas = cachePlayers;
		// Teams are assigned before the base update, so base code sees the regrouped array with
		// teamId set.
		AssignTeamId (dataIn);
		base.UpdateAllPlayerState (dataIn);
	}

	/// <summary>
	/// Only acts when all four slots are filled; with fewer players the earlier teamId values are
	/// left untouched.
	/// </summary>
	private void AssignTeamId(DataIn dataIn){
		int highestTimePlayer = 0;
		int lowestTimePlayer = 0;
		int onlineCount = 0;
		List<PvPPlayerData> tempList = new List<PvPPlayerData> ();
		for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas[i] != null) {
				onlineCount++;
			}
			tempList.Add (mCachedPlayerDatas [i]);
		}
		if (onlineCount == 4) {
			// Ordering comes from PvPPlayerData's own comparison; the first and last entries after
			// sorting make up team 2 and the middle two make up team 1.
			tempList.Sort ();
			for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
				PvPPlayerData highestTimePlayerData = tempList [0];
				PvPPlayerData lowestTimePlayerData = tempList [3];
				if (mCachedPlayerDatas [i].id == highestTimePlayerData.id) {
					highestTimePlayer = i;
				}
				if (mCachedPlayerDatas [i].id == lowestTimePlayerData.id) {
					lowestTimePlayer = i;
				}
			}
			for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
				mCachedPlayerDatas [i].teamId = 1;
				if (i == highestTimePlayer || i == lowestTimePlayer) {
					mCachedPlayerDatas [i].teamId = 2;
				}
			}
			// Swaps the local player's teammate into slot 1. If slot 0 is one of the team-2 pair,
			// the other member of that pair is the teammate. Otherwise the indices 1+2+3 sum to 6,
			// so 6 minus the two team-2 indices gives the remaining team-1 index: for example team
			// 2 at 1 and 3 gives 6-4=2, and slots 1 and 2 are swapped.
			PvPPlayerData tempData = mCachedPlayerDatas [1];
			if (highestTimePlayer == 0) {
				mCachedPlayerDatas [1] = mCachedPlayerDatas [lowestTimePlayer];
				mCachedPlayerDatas [lowestTimePlayer] = tempData;
			} else if (lowestTimePlayer == 0) {
				mCachedPlayerDatas [1] = mCachedPlayerDatas [highestTimePlayer];
				mCachedPlayerDatas [highestTimePlayer] = tempData;
			} else {
				int index = 6 - (highestTimePlayer + lowestTimePlayer);
				mCachedPlayerDatas [1] = mCachedPlayerDatas [index];
				mCachedPlayerDatas [index] = tempData;
			}
			// During play, each player's localPosIndex is reset to its new slot, and the shared
			// PvPGameManager player data takes the local team id.
			if (isGameStarted && !isMatchEnded) {
				//re-indexing local pos
				for (int i = 0; i < mCachedPlayerDatas.Length; i++) {
					mCachedPlayerDatas [i].localPosIndex = i;
				}
				PvPGameManager.playerData.teamId = mCachedPlayerDatas [0].teamId;
			}
		}
	}

	/// <summary>
	/// Builds one aggregate per team from the full roster, disconnected players included. matchTime
	/// keeps the value of the last player seen on each team. If the opponents' totals are losing
	/// against the local team, the local side ends the match as winner. If the local totals are
	/// losing, a forced loss is scheduled in two seconds, which an incoming win sync can cancel.
	/// </summary>
	public override void CheckLoseLeaderEvent(){
		if (isGameStarted && !isMatchEnded && gameCallback != null) {
			PvPPlayerData myTeam = new PvPPlayerData ();
			PvPPlayerData optTeam = new PvPPlayerData ();
			PvPPlayerData[] all = GetAllPlayer ();
			for (int i = 0; i < all.Length; i++) {
				if (all [i] != null) {
					if (all [i].teamId == mCachedPlayerDatas [0].teamId) {
						myTeam.wave += all [i].wave;
						myTeam.waveTime += all [i].waveTime;
						myTeam.matchTime = all [i].matchTime;
					} else {
						optTeam.wave += all [i].wave;
						optTeam.waveTime += all [i].waveTime;
						optTeam.matchTime = all [i].matchTime;
					}
				}
			}
			if (gameCallback.IsLoseSoFarCompareWithLeader (optTeam, myTeam)) {
				isMatchEnded = true;
				SendSyncEndGameWinResult ();
			}
			if (gameCallback.IsLoseSoFarCompareWithLeader (myTeam, optTeam)) {
				Invoke ("WaitForForceLoseMatch", 2);
			}
		}
	}
	/// <summary>
	/// Notifies the callback only when the leader index changes, so repeated calls with the same
	/// standing fire nothing.
	/// </summary>
	public override void DispatchLeaderPosisionChangeEvent (){
		if(isGameStarted){
			int newLeaderIndex = GetLeaderTeamIndex();
			if (mLastLeaderPositionIndex != newLeaderIndex) {
				mLastLeaderPositionIndex = newLeaderIndex;
				if (gameCallback != null) {
					gameCallback.OnChangeLeaderEvent (mLastLeaderPositionIndex);
				}
			}
		}
	}
	/// <summary>
	/// Adds up the waves of connected players and of disconnected players whose teamId matches slot
	/// 0, so the team keeps a player's score after that player leaves.
	/// </summary>
	public int GetMyTeamAWave(){
		int myWave = 0;
		for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId == mCachedPlayerDatas [0].teamId) {
				myWave += mCachedPlayerDatas [i].wave;
			}
		}
		for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
			PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
			if (temp.teamId == mCachedPlayerDatas [0].teamId) {
				myWave += temp.wave;
			}
		}
		return myWave;
	}

	public int GetMyTeamAWaveTime(){
		int myWaveTime = 0;
		for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId == mCachedPlayerDatas [0].teamId) {
				myWaveTime += mCachedPlayerDatas [i].waveTime;
			}
		}
		for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
			PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
			if (temp.teamId == mCachedPlayerDatas [0].teamId) {
				myWaveTime += temp.waveTime;
			}
		}
		return myWaveTime;
	}

	/// <summary>
	/// Counts every player whose teamId differs from slot 0's as an opponent, whether connected or
	/// disconnected.
	/// </summary>
	public int GetTeamOptWave(){
		int optWave = 0;
		for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId != mCachedPlayerDatas [0].teamId) {
				optWave += mCachedPlayerDatas [i].wave;
			}
		}
		for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
			PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
			if (temp.teamId != mCachedPlayerDatas [0].teamId) {
				optWave += temp.wave;
			}
		}
		return optWave;
	}

	public int GetTeamOptWaveTime(){
		int optWaveTime = 0;
		for (int i = 0;i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId != mCachedPlayerDatas [0].teamId) {
				optWaveTime += mCachedPlayerDatas [i].waveTime;
			}
		}
		for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
			PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
			if (temp.teamId != mCachedPlayerDatas [0].teamId) {
				optWaveTime += temp.waveTime;
			}
		}
		return optWaveTime;
	}

	/// <summary>
	/// The team with more waves leads. On a tie, for example 12 against 12, the single
	/// highest-ranked player decides: 0 if that player shares the local team, else 1.
	/// </summary>
	private int GetLeaderTeamIndex(){
		int leaderIndex = 0;
		int myTeam = GetMyTeamAWave();
		int optTeam = GetTeamOptWave ();
		if(myTeam > optTeam){
			leaderIndex = 0;
		}else if(myTeam == optTeam){
			leaderIndex = 1;
			PvPPlayerData[] allPlayers = GetAllPlayer();
			int highestPlayerIndex = GetHighestPlayerIndex(allPlayers);
			if (IsHighestPlayerInMyTeam (allPlayers, highestPlayerIndex)) {
				leaderIndex = 0;
			}
		}else{
			leaderIndex = 1;
		}
		return leaderIndex;
	}

	/// <summary>
	/// Compares against allPlayers[0]; a null entry at the chosen index counts as not in the local
	/// team.
	/// </summary>
	private bool IsHighestPlayerInMyTeam(PvPPlayerData[] allPlayers,int leaderIndex){
		return allPlayers [leaderIndex] != null && allPlayers [0].teamId == allPlayers [leaderIndex].teamId;
	}

	/// <summary>
	/// With no disconnects, this returns the cached array itself rather than a copy. Otherwise it
	/// builds a four-slot array indexed by localPosIndex: disconnected records go in first and
	/// connected players overwrite them, so a slot that appears in both shows the live player.
	/// </summary>
	public PvPPlayerData[] GetAllPlayer(){
		PvPPlayerData[] all = new PvPPlayerData[4];
		if (mDisconnectedPlayerDatas.Count == 0) {
			all = mCachedPlayerDatas;
		} else {
			for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
				PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
				all [temp.localPosIndex] = temp;
			}
			for (int i = 0; i < mCachedPlayerDatas.Length; i++) {
				PvPPlayerData temp = mCachedPlayerDatas [i];
				if (temp != null) {
					all [temp.localPosIndex] = temp;
				}
			}
		}
		return all;
	}
	//return index of highest player
	private int GetHighestPlayerIndex(PvPPlayerData[] allPlayers){
		int index = 0;
		PvPPlayerData highestPlayer = null;
		for (int i = 0;i < allPlayers.Length; i++) {
			if (highestPlayer == null) {
				highestPlayer = allPlayers [i];
				index = i;
			} else {
				if (allPlayers [i] != null && gameCallback != null && !gameCallback.IsFirstHigherSecondResult (highestPlayer, allPlayers [i])) {
					highestPlayer = allPlayers [i];
					index = i;
				}
			}
		}
		return index;
	}

	/// <summary>
	/// An empty slot 1 also counts as a disconnected teammate, since AssignTeamId reserves slot 1
	/// for the teammate.
	/// </summary>
	private bool IsMyTeamMateDisconnected(){
		if (mDisconnectedPlayerDatas.Count > 0) {
			for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
				PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
				if (mCachedPlayerDatas [0].teamId == temp.teamId) {
					return true;
				}
			}
		}
		if (mCachedPlayerDatas [1] == null) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Reports only the first teammate found after slot 0; with no teammate present, this is false.
	/// </summary>
	private bool IsMyTeamMateDefeated(){
		for (int i = 1; i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId == mCachedPlayerDatas [0].teamId) {
				return mCachedPlayerDatas [i].isDefeat;
			}
		}
		return false;
	}

	/// <summary>
	/// The countdown check runs before this player's own defeat is set and broadcast.
	/// </summary>
	public override void Death(){
		CheckTriggerCountDown ();
		isDeath = true;
		SendDefeatState ();
		TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData (PvPSyncDataCode.Death, LocalPlayerHashtable);
	}

	/// <summary>
	/// When the teammate is already out and the local team leads, the local player becomes the
	/// countdown trigger and tells the other players to start the countdown.
	/// </summary>
	private void CheckTriggerCountDown(){
		if (!isMatchEnded) {
			if (IsMyTeamMateDisconnected () || IsMyTeamMateDefeated ()) {
				if (GetLeaderTeamIndex () == 0) {
					countdownTriggerIsMe = true;
					TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData (PvPSyncDataCode.StartCountDown, LocalPlayerHashtable);
				}
			}
		}
	}

	/// <summary>
	/// Needs exactly two disconnected opponents, which is the whole opposing team in a
	/// two-against-two match.
	/// </summary>
	private bool isOptTeamAllDisconnected(){
		int count = 0;
		for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
			PvPPlayerData temp = (PvPPlayerData)mDisconnectedPlayerDatas [i];
			if (mCachedPlayerDatas [0].teamId != temp.teamId) {
				count++;
			}
		}
		return count == 2;
	}
	/// <summary>
	/// Returns true only when both opponents are still connected and both are defeated; a
	/// disconnected opponent drops the count below two.
	/// </summary>
	private bool isOptTeamAllDefeated(){
		bool allDefeated = true;
		int teamPlayerCount = 0;
		for (int i = 0; i < mCachedPlayerDatas.Length; i++) {
			if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].teamId != mCachedPlayerDatas [0].teamId) {
				allDefeated = allDefeated && mCachedPlayerDatas [i].isDefeat;
				teamPlayerCount++;
			}
		}
		if (teamPlayerCount == 2 && allDefeated) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Finds the first disconnected opponent, then returns whether the opponent still connected, on
	/// that same team, is defeated. If no disconnected player is an opponent, tempPlayer is reset
	/// to null and the result is false.
	/// </summary>
	private bool isOptTeamDefeatedAndDisconnected(){
		if (mDisconnectedPlayerDatas.Count >= 1) {
			PvPPlayerData tempPlayer = null;
			for (int i = 0; i < mDisconnectedPlayerDatas.Count; i++) {
				tempPlayer = (PvPPlayerData)mDisconnectedPlayerDatas [i];
				if (mCachedPlayerDatas [0].teamId != tempPlayer.teamId) {
					break;
				}
				tempPlayer = null;
			}
			if (tempPlayer != null) {
				for (int i = 0; i < mCachedPlayerDatas.Length; i++) {
					if (mCachedPlayerDatas [i] != null && tempPlayer.teamId == mCachedPlayerDatas [i].teamId) {
						return mCachedPlayerDatas [i].isDefeat;
					}
				}
			}
		}
		return false;
	}
	/// <summary>
	/// The waiting message and the win check run before the roster refresh.
	/// </summary>
	public override void OnOpponentDeath(PvPPlayerData deathPlayer){
		CheckShowWaitingMsg ();
		CheckWinState ();
		UpdateAllPlayerState (DataIn.Game);
	}

	/// <summary>
	/// Only applies after the local player has died. With the teammate out and the opponents
	/// leading, no message is shown. Otherwise the callback receives true while the teammate is
	/// still playing.
	/// </summary>
	private void CheckShowWaitingMsg(){
		if (!isMatchEnded && isDeath) {
			bool trailingWithoutTeammate = false;
			if (IsMyTeamMateDisconnected () || IsMyTeamMateDefeated ()) {
				if (GetLeaderTeamIndex () == 1) {
					trailingWithoutTeammate = true;
				}
			}
			if (!trailingWithoutTeammate && gameCallback != null) {				
				gameCallback.ShowMsgWaitOptPlaying (!IsMyTeamMateDefeated () && !IsMyTeamMateDisconnected ());
			}
		}
	}

	/// <summary>
	/// Both opponents disconnecting wins outright, regardless of the score. One disconnected and
	/// the other defeated, or both defeated, wins only if the local team leads.
	/// </summary>
	private void CheckWinState(){
		if (isOptTeamAllDisconnected ()) {
			WinGame ();
		} else if (isOptTeamDefeatedAndDisconnected () && GetLeaderTeamIndex () == 0) {
			WinGame ();
		} else if (isOptTeamAllDefeated () && GetLeaderTeamIndex () == 0) {
			WinGame ();
		}
	}
	private void WinGame(){
		isMatchEnded = true;
		SendSyncEndGameWinResult ();
	}
	/// <summary>
	/// Before the match starts, a leaver only triggers a roster refresh.
	/// </summary>
	public override void OnOpponentDisconnectedHandle(PhotonPlayer otherPlayer){
		if (isGameStarted) {
			PvPPlayerData disconnectedPlayer = PvPPlayerData.Parse ((ExitGames.Client.Photon.Hashtable)otherPlayer.CustomProperties ["g"]);
			if (!isMatchEnded) {
				for (int z = 0; z < mCachedPlayerDatas.Length; z++) {
					if (mCachedPlayerDatas [z] != null && mCachedPlayerDatas [z].id.Equals (disconnectedPlayer.id)) {
						// Copies the slot and team from the cached entry into the disconnected
						// record, then empties the slot, so the player's waves still count for
						// that team.
						disconnectedPlayer.localPosIndex = mCachedPlayerDatas [z].localPosIndex;
						disconnectedPlayer.teamId = mCachedPlayerDatas [z].teamId;
						mCachedPlayerDatas [z] = null;
						break;
					}
				}
				mDisconnectedPlayerDatas.Add (disconnectedPlayer);
			}
			// A dead local player may now be the only member left able to hold a lead, so the
			// countdown trigger is re-checked if no countdown is running.
			if (!isMatchEnded && isDeath && IsNoTriggerPlayerCounting ()) {
				CheckTriggerCountDown ();
			}
			CheckShowWaitingMsg ();
			CheckWinState ();
		} else {
			UpdateAllPlayerState (DataIn.Room);
		}
	}

	public override void OnOpponentWin(PhotonPlayer winPlayer, PvPPlayerData winPlayerData){
	}
	public override void SendWinEventHandle(PvPSyncDataCode dataCode)
	{
		base.SendWinEventHandle (dataCode);
	}

	/// <summary>
	/// Stops any running countdown before starting a new 45-second one, so only one countdown
	/// coroutine exists at a time.
	/// </summary>
	public override void OnStartCountDown(PvPPlayerData triggerPlayer)
	{
		base.OnStartCountDown (triggerPlayer);
		if (!isMatchEnded) {
			CheckStopCorountine(ref mICountDown);
			mICountDown = StartCoroutine(ICountDown(45));	
		}		
	}

	/// <summary>
	/// The leading side claims the win and the trailing side schedules its own loss. The countdown
	/// text is cleared in either case, even if the match had already ended.
	/// </summary>
	public override void OnMatchEndTimeOutHandle()
	{
		if (!isMatchEnded) {
			if (GetLeaderTeamIndex () == 0) {
				isMatchEnded = true;
				SendSyncEndGameWinResult ();
			} else {
				Invoke ("WaitForForceLoseMatch", 2);
			}
		}
		if (gameCallback != null) {
			gameCallback.OnCountDownTickEvent (string.Empty);
		}
	}

	/// <summary>
	/// Called by name through Invoke two seconds after a loss is decided. If a win sync has ended
	/// the match in the meantime, the guard makes this do nothing.
	/// </summary>
	public void WaitForForceLoseMatch(){
		if (!isMatchEnded) {
			isMatchEnded = true;
			isDeath = true;
			SendDefeatState ();
			DispatchGameFlowEvent (PvPGameFlowEvent.LoseGame);
			TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData (PvPSyncDataCode.Death, LocalPlayerHashtable);
		}
	}

	/// <summary>
	/// The game starts only when every one of maxPlayer players has finished loading; otherwise the
	/// bet event and the loading timeout event fire instead.
	/// </summary>
	public override void CheckWaitingOpponentLoadGameTimeOut(){
		int size = GetLoadCompletedCount();
		if (size == mPvPGameConfig.maxPlayer) {
			isGameStarted = true;
			isMatchEnded = false;
			MarkRoomPlayingState (true);
			DispatchGameFlowEvent (PvPGameFlowEvent.StartGame);
		} else {
			DispatchBetEvent (true);
			DispatchGameFlowEvent (PvPGameFlowEvent.WaitOptLoadingTimeOut);
		}
	}
	//return is game finish
	public override bool IsLoseOnCountDownTick(){
		// Always returns false; a loss on a tick is applied and broadcast inside the check instead
		// of being reported through the return value.
		CheckLoseStateOnCountDownTick ();
		return false;
	}
	/// <summary>
	/// Uses the same outcome rule as the match timeout: the leader wins at once, and the trailing
	/// team loses after two seconds.
	/// </summary>
	public override void OnCountDownFinishHandle(){
		if (!isMatchEnded) {
			int leader = GetLeaderTeamIndex ();
			if (leader == 0) {
				isMatchEnded = true;
				SendSyncEndGameWinResult ();
			} else {
				Invoke ("WaitForForceLoseMatch",2);
			}
		}
	}

	/// <summary>
	/// The sender's own team is written as the winners. Keys are numbered from 1 in roster order:
	/// slots holding team 1, team 1, team 2, team 2 for a team-1 sender give win1, win2, lose1,
	/// lose2.
	/// </summary>
	public void SendSyncEndGameWinResult()
	{
		Debug.Log("SendSyncEndGameWinResult");
		PvPPlayerData[] players = GetAllPlayer();
		ExitGames.Client.Photon.Hashtable data = new ExitGames.Client.Photon.Hashtable ();
		int indexWin = 1;
		int indexLose = 1;
		for (int j = 0; j < players.Length; j++) {
			if (mCachedPlayerDatas [0].teamId == players [j].teamId) {
				data.Add ("win" + indexWin, PvPPlayerData.CreateData (players [j]));
				indexWin++;
			} else {
				data.Add ("lose" + indexLose, PvPPlayerData.CreateData (players [j]));
				indexLose++;
			}
		}
		TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData (PvPSyncDataCode.EndGamePlayersData, data);
	}

	public override void OnSyncEndgameWithWinPlayerData(PvPPlayerData[] winPlayers, PvPPlayerData[] losePlayers){
		// Handled once per match; later syncs are ignored. Cancelling the pending forced loss
		// first keeps a delayed local defeat from overriding the received result.
		if(!syncEndgameWithWinPlayerData){
			CancelInvoke ("WaitForForceLoseMatch");
			syncEndgameWithWinPlayerData = true;
			Debug.Log("OnSyncEndgameWithWinPlayerData " + winPlayers.Length + " lose " + losePlayers.Length);
			// Overwrites the wave and waveTime of connected players with the received values. The
			// local player's id in the winner or loser list sets the outcome, and stops the
			// countdown if one is running.
			for (int i = 0; i < mCachedPlayerDatas.Length; i++) {
				for (int j = 0; j < winPlayers.Length; j++) {
					if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].id.Equals (winPlayers [j].id)) {
						mCachedPlayerDatas [i].wave = winPlayers [j].wave;
						mCachedPlayerDatas [i].waveTime = winPlayers [j].waveTime;
					}
					if (i == 0 && mCachedPlayerDatas[0].id.Equals (winPlayers [j].id)) {
						isMatchEnded = true;
						DispatchGameFlowEvent (PvPGameFlowEvent.WinGame);
						if (!IsNoTriggerPlayerCounting ()) {
							OnStopCountDown ();
						}
					}
				}
				for (int j = 0; j < losePlayers.Length; j++) {
					if (mCachedPlayerDatas [i] != null && mCachedPlayerDatas [i].id.Equals (losePlayers [j].id)) {
						mCachedPlayerDatas [i].wave = losePlayers [j].wave;
						mCachedPlayerDatas [i].waveTime = losePlayers [j].waveTime;
					}
					if (i == 0 && mCachedPlayerDatas[0].id.Equals (losePlayers [j].id)) {
						isMatchEnded = true;
						DispatchGameFlowEvent (PvPGameFlowEvent.LoseGame);
						if (!IsNoTriggerPlayerCounting ()) {
							OnStopCountDown ();
						}
					}
				}
			}
			// The callback receives the updated roster together with the disconnected list.
			if (gameCallback != null) {
				gameCallback.OnSomePlayerDataChangeEvent (mCachedPlayerDatas, DataIn.Game, mDisconnectedPlayerDatas);
			}
		}
	}

	/// <summary>
	/// On each tick, if the countdown was started by the local team and the opponents have since
	/// taken the lead, the local side concedes: the match ends, defeat is broadcast and the
	/// countdown stops.
	/// </summary>
	private void CheckLoseStateOnCountDownTick(){
		if(!isMatchEnded){			
			int triggerTeam = mTriggerCountdownPlayer.teamId;
			int leaderIndex = GetLeaderTeamIndex ();
			if (triggerTeam == mCachedPlayerDatas [0].teamId && leaderIndex == 1) {
				isMatchEnded = true;
				SendDefeatState ();
				TSingleton<PvPPlayerEventHandler>.Instance.SendSyncData (PvPSyncDataCode.Death, LocalPlayerHashtable);
				OnStopCountDown();
			}
		}
	}
}
