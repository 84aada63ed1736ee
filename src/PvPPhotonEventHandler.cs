/*
 * The room side of a match over Photon: connects, finds or creates random rooms, creates and joins
 * rooms by code, leaves, closes a full room to others and kicks players. The Photon callbacks and
 * the LevelData event are handed on to the controller registered with PvPPlayerEventHandler.
 */
using System;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class PvPPhotonEventHandler : Photon.PunBehaviour
{
    private const string GameVersion = "1.0";
    private PvPGameConfig randomRoomConfig;
    private Action leaveRoomCallback;

    void Awake()
    {
        PhotonNetwork.OnEventCall += OnEventCall;
    }

    private IPvPEventInterface EventInterface
    {
        get { return TSingleton<PvPPlayerEventHandler>.Instance.eventInterface; }
    }

    public bool IsLeftRoom
    {
        get { return PhotonNetwork.room == null; }
    }

    public void Connect()
    {
        PhotonNetwork.ConnectUsingSettings(GameVersion);
    }

    /// <summary>
    /// Random rooms match on size and on the room filter stored as the room property "r".
    /// </summary>
    public void JoinRandomRoom(PvPGameConfig config)
    {
        randomRoomConfig = config;
        PhotonNetwork.JoinRandomRoom(RoomFilter(config), (byte)config.maxPlayer);
    }

    public void CreateRoomWithCode(PvPGameConfig config)
    {
        RoomOptions options = new RoomOptions();
        options.MaxPlayers = (byte)config.maxPlayer;
        options.IsVisible = false;
        PhotonNetwork.CreateRoom(config.password, options, TypedLobby.Default);
    }

    public void JoinRoomWithCode(PvPGameConfig config)
    {
        PhotonNetwork.JoinRoom(config.password);
    }

    /// <summary>
    /// The callback runs once, after the controller has handled leaving the room.
    /// </summary>
    public void LeaveRoom(Action leaveSuccessCallback)
    {
        leaveRoomCallback = leaveSuccessCallback;
        PhotonNetwork.LeaveRoom();
    }

    /// <summary>
    /// Closes and hides the full room, keeps the match key in the room property "p" and clears
    /// the playing flag "k" for the match being set up.
    /// </summary>
    public void UnpublishRoom(int privateKey, int maxPlayer)
    {
        Room room = PhotonNetwork.room;
        room.IsOpen = false;
        room.IsVisible = false;
        Hashtable props = new Hashtable();
        props["p"] = privateKey;
        props["k"] = 0;
        room.SetCustomProperties(props);
    }

    public int GetPrivateKey(int maxPlayer)
    {
        Room room = PhotonNetwork.room;
        if (room == null || room.CustomProperties["p"] == null) return 0;
        return (int)room.CustomProperties["p"];
    }

    public void KickPlayer(PhotonPlayer player)
    {
        PhotonNetwork.CloseConnection(player);
    }

    public void OnEventCall(byte eventCode, object content, int senderId)
    {
        if (eventCode == (byte)PvPSyncDataCode.LevelData)
        {
            EventInterface.OnParseJsonLevelData(content);
        }
    }

    private Hashtable RoomFilter(PvPGameConfig config)
    {
        Hashtable filter = new Hashtable();
        filter["r"] = config.roomFilterIndex;
        return filter;
    }

    #region Photon callbacks
    public override void OnPhotonRandomJoinFailed(object[] codeAndMsg)
    {
        RoomOptions options = new RoomOptions();
        options.MaxPlayers = (byte)randomRoomConfig.maxPlayer;
        options.CustomRoomProperties = RoomFilter(randomRoomConfig);
        PhotonNetwork.CreateRoom(null, options, TypedLobby.Default);
    }

    public override void OnJoinedRoom()
    {
        EventInterface.OnOpponentDataChange(DataIn.Room);
        EventInterface.CheckStartGame();
    }

    public override void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        EventInterface.OnOpponentDataChange(DataIn.Room);
        EventInterface.CheckStartGame();
    }

    public override void OnPhotonJoinRoomFailed(object[] codeAndMsg)
    {
        EventInterface.JoinRoomFaild();
    }

    public override void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
    {
        EventInterface.OnOpponentDisconnected(otherPlayer);
    }

    public override void OnLeftRoom()
    {
        EventInterface.OnLeftRoom();
        Action callback = leaveRoomCallback;
        leaveRoomCallback = null;
        if (callback != null) callback();
    }

    public override void OnDisconnectedFromPhoton()
    {
        EventInterface.OnDisconnectFromPhoton();
    }

    /// <summary>
    /// A client that took the master role to remove a cheater kicks the queued players now.
    /// </summary>
    public override void OnMasterClientSwitched(PhotonPlayer newMasterClient)
    {
        if (newMasterClient == PhotonNetwork.player && EventInterface.ForceChangeMasterClient)
        {
            EventInterface.KickAllPlayer();
        }
    }

    public override void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps)
    {
        TSingleton<PvPPlayerEventHandler>.Instance.OnPropertiesChanged((PhotonPlayer)playerAndUpdatedProps[0], (Hashtable)playerAndUpdatedProps[1]);
    }
    #endregion
}
