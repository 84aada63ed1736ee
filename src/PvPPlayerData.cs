/*
 * One player's match record, synced as the player property "g". CreateData turns it into a
 * hashtable of Photon-serialisable values and Parse reads it back. isLocalPlayer is not sent: each
 * client sets it on its own slot 0. Records sort by id, so every client orders players alike.
 */
using System;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class PvPPlayerData : IComparable
{
    public string id;
    public string userId;
    public int wave;
    public int waveTime;
    public int teamId;
    public int localPosIndex;
    public float matchTime;
    public bool isDefeat;
    public bool isLocalPlayer;
    public bool isReplayRegisted;
    public WinReason winReason;

    public static Hashtable CreateData(PvPPlayerData data)
    {
        Hashtable ht = new Hashtable();
        ht["id"] = data.id;
        ht["userId"] = data.userId;
        ht["wave"] = data.wave;
        ht["waveTime"] = data.waveTime;
        ht["teamId"] = data.teamId;
        ht["localPosIndex"] = data.localPosIndex;
        ht["matchTime"] = data.matchTime;
        ht["isDefeat"] = data.isDefeat;
        ht["isReplayRegisted"] = data.isReplayRegisted;
        ht["winReason"] = (int)data.winReason;
        return ht;
    }

    public static PvPPlayerData Parse(Hashtable ht)
    {
        PvPPlayerData data = new PvPPlayerData();
        data.id = (string)ht["id"];
        data.userId = (string)ht["userId"];
        data.wave = (int)ht["wave"];
        data.waveTime = (int)ht["waveTime"];
        data.teamId = (int)ht["teamId"];
        data.localPosIndex = (int)ht["localPosIndex"];
        data.matchTime = (float)ht["matchTime"];
        data.isDefeat = (bool)ht["isDefeat"];
        data.isReplayRegisted = (bool)ht["isReplayRegisted"];
        data.winReason = (WinReason)(int)ht["winReason"];
        return data;
    }

    public int CompareTo(object obj)
    {
        return string.CompareOrdinal(id, ((PvPPlayerData)obj).id);
    }
}
