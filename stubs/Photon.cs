// Stand-in for Photon PUN 2 (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun). Several peers
// share one process: each peer is a Player with its own LoadBalancingClient, in one Room object; the
// host's part makes a peer current (PhotonNetwork.NetworkingClient) before it runs that peer's frame.
// RaiseEvent queues an event for each target's client; Service() hands it to EventReceived.
// Single player is a client in no room.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class Room
    {
        private readonly Dictionary<int, LoadBalancingClient> clients = new Dictionary<int, LoadBalancingClient>();

        public Player MasterClient { get; private set; }

        /// <summary>The host's part: the client's player enters; the first one in is the master.</summary>
        public void Join(LoadBalancingClient client)
        {
            clients[client.LocalPlayer.ActorNumber] = client;
            client.CurrentRoom = this;
            if (MasterClient == null) MasterClient = client.LocalPlayer;
        }

        public Player GetPlayer(int id) { return clients.TryGetValue(id, out var client) ? client.LocalPlayer : null; }

        internal IEnumerable<LoadBalancingClient> Clients => clients.Values;
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        private readonly Queue<EventData> inbox = new Queue<EventData>();

        public LoadBalancingClient(int actorNumber) { LocalPlayer = new Player(actorNumber); }

        public Player LocalPlayer { get; }
        public Room CurrentRoom { get; internal set; }

        public event Action<EventData> EventReceived;

        internal void Enqueue(EventData data) { inbox.Enqueue(data); }

        /// <summary>Delivers the events queued for this peer.</summary>
        public void Service()
        {
            while (inbox.Count > 0) EventReceived?.Invoke(inbox.Dequeue());
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; set; } = new LoadBalancingClient(1);
        public static double Time { get; set; }

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.MasterClient;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        /// <summary>Queues the event, with the sender's actor number, for each target actor's client (all others when none are named).</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            foreach (var client in CurrentRoom.Clients.Where(c => raiseEventOptions.TargetActors?.Contains(c.LocalPlayer.ActorNumber)
                         ?? c != NetworkingClient).ToArray())
                client.Enqueue(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID { get; set; }
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }

        public Player Sender { get; }
    }
}
