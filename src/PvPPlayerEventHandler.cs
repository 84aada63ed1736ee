/*
 * Syncs the match through the local player's custom properties: "c" holds the sync code of the
 * latest change, "d" the game-scene load flag, "j" the rematch flag, "f" the death flag, "g" the
 * player record and "e" the end-of-match results. Every update that carries "c" is dispatched to
 * the controller on every client in the room, the sender's own included.
 */
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class PvPPlayerEventHandler : TSingleton<PvPPlayerEventHandler>
{
    public IPvPEventInterface eventInterface;

    /// <summary>
    /// Clears the load, rematch and death flags before a room is entered or a rematch is set up.
    /// </summary>
    public void InitData()
    {
        Hashtable props = new Hashtable();
        props["d"] = 0;
        props["j"] = 0;
        props["f"] = 0;
        PhotonNetwork.player.SetCustomProperties(props);
    }

    public void SetData(Hashtable playerData)
    {
        Hashtable props = new Hashtable();
        props["g"] = playerData;
        PhotonNetwork.player.SetCustomProperties(props);
    }

    public void SendSyncData(PvPSyncDataCode code, object data)
    {
        Hashtable props = new Hashtable();
        props["c"] = (byte)code;
        switch (code)
        {
            case PvPSyncDataCode.LoadGamePlayCompleted:
                props["d"] = data;
                break;
            case PvPSyncDataCode.RequestReplay:
                props["j"] = data;
                break;
            case PvPSyncDataCode.Death:
                props["f"] = 1;
                props["g"] = data;
                break;
            case PvPSyncDataCode.EndGamePlayersData:
                props["e"] = data;
                break;
            default:
                if (data is Hashtable) props["g"] = data;
                break;
        }
        PhotonNetwork.player.SetCustomProperties(props);
    }

    /// <summary>
    /// Called with the changed properties of one player; updates without a sync code are only
    /// stored.
    /// </summary>
    public void OnPropertiesChanged(PhotonPlayer player, Hashtable changed)
    {
        if (changed["c"] == null) return;

        Hashtable playerData = changed["g"] as Hashtable;
        switch ((PvPSyncDataCode)(byte)changed["c"])
        {
            case PvPSyncDataCode.LoadGamePlayCompleted:
                eventInterface.OnOpponentLoadGameCompleted();
                break;
            case PvPSyncDataCode.RoomDataChange:
            case PvPSyncDataCode.ResetState:
                eventInterface.OnOpponentDataChange(DataIn.Room);
                break;
            case PvPSyncDataCode.GameDataChange:
            case PvPSyncDataCode.DumpGameDataChange:
                eventInterface.OnOpponentDataChange(DataIn.Game);
                break;
            case PvPSyncDataCode.Death:
                eventInterface.OnOpponentDeath(PvPPlayerData.Parse(playerData));
                break;
            case PvPSyncDataCode.WinOnReachTargetFirst:
            case PvPSyncDataCode.WinOnCountDownTimeOut:
                eventInterface.OnOpponentWin(player, PvPPlayerData.Parse(playerData));
                break;
            case PvPSyncDataCode.StartCountDown:
                eventInterface.OnStartCountDown(PvPPlayerData.Parse(playerData));
                break;
            case PvPSyncDataCode.StopCountDown:
                eventInterface.OnStopCountDown();
                break;
            case PvPSyncDataCode.RequestReplay:
                eventInterface.OnReplayRequestEvent();
                break;
            case PvPSyncDataCode.EndGamePlayersData:
                Hashtable results = (Hashtable)changed["e"];
                eventInterface.OnSyncEndgameWithWinPlayerData(ParseNumbered(results, "win"), ParseNumbered(results, "lose"));
                break;
        }
    }

    /// <summary>
    /// Reads prefix1, prefix2, ... until the first missing number.
    /// </summary>
    private PvPPlayerData[] ParseNumbered(Hashtable results, string prefix)
    {
        System.Collections.Generic.List<PvPPlayerData> players = new System.Collections.Generic.List<PvPPlayerData>();
        for (int i = 1; results[prefix + i] != null; i++)
        {
            players.Add(PvPPlayerData.Parse((Hashtable)results[prefix + i]));
        }
        return players.ToArray();
    }
}
