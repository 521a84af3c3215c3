// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode) and its Facepunch transport
// (Netcode.Transports.Facepunch): one process and no wire, so this process's client connects to a
// host that Steam's part plays. Only the members that the scripts, the example and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel { Developer, Normal, Error, Nothing }
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class ServerRpcAttribute : Attribute { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract bool StartClient();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public LogLevel LogLevel = LogLevel.Normal;
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }

        // Plain delegates, so that the other side, such as a host going away, can be raised.
        public Action OnServerStarted;
        public Action<ulong> OnClientConnectedCallback;
        public Action<ulong> OnClientDisconnectCallback;

        internal readonly List<NetworkObject> spawned = new List<NetworkObject>();
        private ulong clientsStarted;

        private void Awake() => Singleton = this;

        /// <summary>
        /// The host is client 0: the server starts, then the host's client connects.
        /// </summary>
        public bool StartHost()
        {
            IsHost = true;
            LocalClientId = 0;
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        /// <summary>
        /// The host is client 0, so this client takes the next id; it is connected on the next frame.
        /// </summary>
        public bool StartClient()
        {
            if (!NetworkConfig.NetworkTransport.StartClient()) return false;
            LocalClientId = ++clientsStarted;
            StartCoroutine(Connect());
            return true;
        }

        private IEnumerator Connect()
        {
            yield return null;
            OnClientConnectedCallback?.Invoke(LocalClientId);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsHost = false;
            foreach (NetworkObject networkObject in spawned) Destroy(networkObject.gameObject);
            spawned.Clear();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }

        public void SpawnAsPlayerObject(ulong clientId)
        {
            OwnerClientId = clientId;
            NetworkManager.Singleton.spawned.Add(this);
            foreach (NetworkBehaviour behaviour in gameObject.components.OfType<NetworkBehaviour>().ToList())
                behaviour.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId => GetComponent<NetworkObject>().OwnerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn() { }
    }

    public class NetworkVariable<T>
    {
        private T value;
        public Action<T, T> OnValueChanged;

        public NetworkVariable(T value, NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm) => this.value = value;

        /// <summary>
        /// Setting a different value calls OnValueChanged(previous, new).
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}

namespace Netcode.Transports.Facepunch
{
    using Unity.Netcode;

    public class FacepunchTransport : NetworkTransport
    {
        public uint steamAppId = 480;
        public ulong targetSteamId;

        private void Awake() => SteamClient.Init(steamAppId);

        /// <summary>
        /// Connecting needs a running Steam client and the Steam id of the host to connect to.
        /// </summary>
        public override bool StartClient() => SteamClient.IsValid && targetSteamId != 0;
    }
}
