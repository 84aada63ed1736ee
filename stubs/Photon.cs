// Stand-in for the Photon PUN classic client and the Photon server (not rebuilt): one in-process
// server, only the members the project calls, and PhotonServer, the host's side that plays the
// other devices (remote players) in the same rooms. Everything a client is told arrives on the
// next engine frame, as after a server round trip.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ExitGames.Client.Photon
{
    /// <summary>Reading a missing key gives null instead of throwing.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(IDictionary<object, object> source) : base(source) { }

        public new object this[object key]
        {
            get { object value; TryGetValue(key, out value); return value; }
            set { base[key] = value; }
        }
    }
}

namespace Photon
{
    public class PunBehaviour : UnityEngine.MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }
        public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) { }
        public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnDisconnectedFromPhoton() { }
        public virtual void OnMasterClientSwitched(PhotonPlayer newMasterClient) { }
        public virtual void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps) { }
    }
}

public delegate void EventCallback(byte eventCode, object content, int senderId);

public class PhotonPlayer
{
    public int ID = -1;
    public string UserId;
    public Hashtable CustomProperties { get; private set; } = new Hashtable();
    internal Room room;
    internal readonly List<object[]> received = new List<object[]>();

    public bool IsMasterClient { get { return room != null && room.masterId == ID; } }

    /// <summary>Merges the given values (null removes a key) and tells every client in the room.
    /// The local player's own copy changes at once; a remote player's reaches this client on the
    /// next frame.</summary>
    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        Hashtable delta = new Hashtable(propertiesToSet);
        if (this == PhotonNetwork.player) Merge(CustomProperties, delta);
        Room current = room;
        EngineLoop.NextFrame(() =>
        {
            if (this != PhotonNetwork.player) Merge(CustomProperties, delta);
            if (current != null) PhotonServer.TellIn(current, b => b.OnPhotonPlayerPropertiesChanged(new object[] { this, delta }));
        });
        return true;
    }

    internal static void Merge(Hashtable properties, Hashtable delta)
    {
        foreach (KeyValuePair<object, object> entry in new Hashtable(delta))
        {
            if (entry.Value == null) properties.Remove(entry.Key);
            else properties[entry.Key] = entry.Value;
        }
    }
}

public class Room
{
    public string Name { get; internal set; }
    public int MaxPlayers { get; internal set; }
    /// <summary>
    /// Plain setters in this stub. In PUN, setting these on the current room sends the change to
    /// the server.
    /// </summary>
    public bool IsOpen { get; set; }
    public bool IsVisible { get; set; }
    public Hashtable CustomProperties { get; private set; } = new Hashtable();
    public int PlayerCount { get { return players.Count; } }
    internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
    internal int masterId;
    internal int nextId = 1;

    /// <summary>
    /// Only merges the values into this object, with no callback. PUN sends them to the server,
    /// which updates every client and calls OnPhotonCustomRoomPropertiesChanged.
    /// </summary>
    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        PhotonPlayer.Merge(CustomProperties, propertiesToSet);
        return true;
    }
}

public class RoomOptions
{
    public byte MaxPlayers;
    public bool IsVisible = true;
    public bool IsOpen = true;
    public Hashtable CustomRoomProperties;
}

public class TypedLobby
{
    public static readonly TypedLobby Default = new TypedLobby();
}

public class RaiseEventOptions
{
    public static readonly RaiseEventOptions Default = new RaiseEventOptions();
}

public class NetworkingPeer
{
    /// <summary>
    /// sendReliable and the options are ignored, so the event always reaches the room's other
    /// players. In PUN, the options choose the receivers and unreliable events may be lost.
    /// </summary>
    public bool OpRaiseEvent(byte eventCode, object customEventContent, bool sendReliable, RaiseEventOptions raiseEventOptions)
    {
        if (PhotonNetwork.room == null) return false;
        PhotonServer.RaiseEvent(PhotonNetwork.player, eventCode, customEventContent);
        return true;
    }
}

/// <summary>The local client. Each request reaches the server on the next frame.</summary>
public static class PhotonNetwork
{
    public static PhotonPlayer player = new PhotonPlayer { UserId = Guid.NewGuid().ToString() };
    public static bool connected { get; internal set; }
    public static readonly NetworkingPeer networkingPeer = new NetworkingPeer();
    public static EventCallback OnEventCall;

    public static Room room { get { return player.room; } }
    public static bool isMasterClient { get { return player.IsMasterClient; } }
    public static PhotonPlayer[] playerList { get { return room == null ? new[] { player } : room.players.ToArray(); } }
    public static PhotonPlayer[] otherPlayers { get { return playerList.Where(p => p != player).ToArray(); } }

    /// <summary>
    /// The game version is ignored, and only connected turns true on the next frame. PUN connects
    /// to the configured server and reports that through callbacks such as OnConnectedToMaster,
    /// which this stub never raises.
    /// </summary>
    public static bool ConnectUsingSettings(string gameVersion)
    {
        EngineLoop.NextFrame(() => connected = true);
        return true;
    }

    public static void Disconnect()
    {
        EngineLoop.NextFrame(() =>
        {
            if (room != null) PhotonServer.Leave(player, false);
            connected = false;
            PhotonServer.Tell(b => b.OnDisconnectedFromPhoton());
        });
    }

    public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, byte expectedMaxPlayers)
    {
        return Request(() =>
        {
            if (!PhotonServer.TryJoinRandomRoom(player, expectedCustomRoomProperties, expectedMaxPlayers))
                PhotonServer.Tell(b => b.OnPhotonRandomJoinFailed(new object[] { (short)32760, "No match found" }));
        });
    }

    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        return Request(() =>
        {
            Room created = new Room
            {
                Name = roomName ?? Guid.NewGuid().ToString(),
                MaxPlayers = roomOptions.MaxPlayers,
                IsOpen = roomOptions.IsOpen,
                IsVisible = roomOptions.IsVisible,
            };
            // A taken name only logs an error here. PUN calls OnPhotonCreateRoomFailed on the
            // client's behaviours instead.
            if (PhotonServer.Find(created.Name) != null)
            {
                Debug.LogError("CreateRoom failed: a room named " + created.Name + " exists");
                return;
            }
            if (roomOptions.CustomRoomProperties != null) created.SetCustomProperties(roomOptions.CustomRoomProperties);
            PhotonServer.rooms.Add(created);
            PhotonServer.Join(player, created);
        });
    }

    public static bool JoinRoom(string roomName)
    {
        return Request(() =>
        {
            if (!PhotonServer.TryJoinRoom(player, roomName))
                PhotonServer.Tell(b => b.OnPhotonJoinRoomFailed(new object[] { (short)32758, "Game does not exist" }));
        });
    }

    public static bool LeaveRoom()
    {
        if (room == null) return false;
        EngineLoop.NextFrame(() => { if (room != null) PhotonServer.Leave(player, true); });
        return true;
    }

    /// <summary>Asks the server to switch the room's master; the room is told on the next frame.</summary>
    public static bool SetMasterClient(PhotonPlayer masterClientPlayer)
    {
        Room current = room;
        if (current == null) return false;
        EngineLoop.NextFrame(() =>
        {
            if (!current.players.Contains(masterClientPlayer)) return;
            current.masterId = masterClientPlayer.ID;
            PhotonServer.Tell(b => b.OnMasterClientSwitched(masterClientPlayer));
        });
        return true;
    }

    /// <summary>Only the master client may close another player's connection.</summary>
    public static bool CloseConnection(PhotonPlayer kickPlayer)
    {
        if (!isMasterClient) return false;
        Room current = room;
        EngineLoop.NextFrame(() =>
        {
            if (kickPlayer.room != current) return;
            if (kickPlayer == player) Disconnect();
            else PhotonServer.Leave(kickPlayer, false);
        });
        return true;
    }

    static bool Request(Action work)
    {
        if (!connected)
        {
            Debug.LogError("Not connected to the Photon server");
            return false;
        }
        EngineLoop.NextFrame(work);
        return true;
    }
}

/// <summary>
/// The server's rooms and the host's handle on the other devices: remote players join, set their
/// properties (PhotonPlayer.SetCustomProperties), raise events and leave. Each request is carried
/// out on the next frame, and the local client hears of it then.
/// </summary>
public static class PhotonServer
{
    internal static readonly List<Room> rooms = new List<Room>();

    /// <summary>Empties the server and gives the local client a new, disconnected player.</summary>
    public static void Reset()
    {
        rooms.Clear();
        PhotonNetwork.player = new PhotonPlayer { UserId = Guid.NewGuid().ToString() };
        PhotonNetwork.connected = false;
        PhotonNetwork.OnEventCall = null;
    }

    public static PhotonPlayer AddRemotePlayer(string userId)
    {
        return new PhotonPlayer { UserId = userId };
    }

    public static Room Find(string roomName)
    {
        return rooms.FirstOrDefault(r => r.Name == roomName);
    }

    public static void JoinRoom(PhotonPlayer player, string roomName)
    {
        EngineLoop.NextFrame(() => TryJoinRoom(player, roomName));
    }

    public static void JoinRandomRoom(PhotonPlayer player, Hashtable expectedCustomRoomProperties, byte expectedMaxPlayers)
    {
        EngineLoop.NextFrame(() => TryJoinRandomRoom(player, expectedCustomRoomProperties, expectedMaxPlayers));
    }

    public static void LeaveRoom(PhotonPlayer player)
    {
        EngineLoop.NextFrame(() => { if (player.room != null) Leave(player, true); });
    }

    /// <summary>Sends an event from the player to every other player in its room.</summary>
    public static void RaiseEvent(PhotonPlayer sender, byte eventCode, object content)
    {
        Room current = sender.room;
        EngineLoop.NextFrame(() =>
        {
            if (current == null) return;
            foreach (PhotonPlayer target in current.players.ToArray())
            {
                if (target == sender) continue;
                if (target != PhotonNetwork.player) target.received.Add(new object[] { eventCode, content, sender.ID });
                else if (PhotonNetwork.OnEventCall != null) PhotonNetwork.OnEventCall(eventCode, content, sender.ID);
            }
        });
    }

    /// <summary>The events a remote player has received: { byte code, content, sender id } each.</summary>
    public static IList<object[]> ReceivedEvents(PhotonPlayer player)
    {
        return player.received;
    }

    internal static bool TryJoinRoom(PhotonPlayer player, string roomName)
    {
        Room found = Find(roomName);
        if (found == null || !found.IsOpen || found.PlayerCount >= found.MaxPlayers) return false;
        Join(player, found);
        return true;
    }

    /// <summary>Joins the first open, visible room with room for one more whose max players and
    /// properties match.</summary>
    internal static bool TryJoinRandomRoom(PhotonPlayer player, Hashtable expectedCustomRoomProperties, byte expectedMaxPlayers)
    {
        foreach (Room candidate in rooms)
        {
            if (!candidate.IsOpen || !candidate.IsVisible || candidate.PlayerCount >= candidate.MaxPlayers) continue;
            if (expectedMaxPlayers != 0 && candidate.MaxPlayers != expectedMaxPlayers) continue;
            if (expectedCustomRoomProperties != null && expectedCustomRoomProperties.Any(e => !Equals(candidate.CustomProperties[e.Key], e.Value))) continue;
            Join(player, candidate);
            return true;
        }
        return false;
    }

    internal static void Join(PhotonPlayer player, Room target)
    {
        player.ID = target.nextId++;
        player.room = target;
        target.players.Add(player);
        if (target.players.Count == 1) target.masterId = player.ID;
        if (player == PhotonNetwork.player) Tell(b => b.OnJoinedRoom());
        else TellIn(target, b => b.OnPhotonPlayerConnected(player));
    }

    internal static void Leave(PhotonPlayer player, bool tellLeaver)
    {
        Room current = player.room;
        current.players.Remove(player);
        player.room = null;
        PhotonPlayer newMaster = null;
        if (current.players.Count == 0) rooms.Remove(current);
        else if (current.masterId == player.ID)
        {
            newMaster = current.players[0];
            current.masterId = newMaster.ID;
        }
        if (player == PhotonNetwork.player)
        {
            if (tellLeaver) Tell(b => b.OnLeftRoom());
            return;
        }
        TellIn(current, b => b.OnPhotonPlayerDisconnected(player));
        if (newMaster != null) TellIn(current, b => b.OnMasterClientSwitched(newMaster));
    }

    /// <summary>Delivers a callback to the local client's Photon behaviours.</summary>
    internal static void Tell(Action<Photon.PunBehaviour> callback)
    {
        foreach (Photon.PunBehaviour behaviour in EngineLoop.Live<Photon.PunBehaviour>()) callback(behaviour);
    }

    /// <summary>Delivers only if the local client is in that room.</summary>
    internal static void TellIn(Room current, Action<Photon.PunBehaviour> callback)
    {
        if (PhotonNetwork.room == current) Tell(callback);
    }
}
