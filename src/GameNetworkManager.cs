using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/*
 * This class handles the network connection through Steamworks. Also handles Player connection and disconnection from
 * the game
 */
public class GameNetworkManager : MonoBehaviour
{
    [SerializeField] private TMP_Text membersList;
    [SerializeField] private GameObject memberItem;
    [SerializeField] private Transform memberItemSpawnLocation;
    [SerializeField] private CharacterInfoDictionary Characters;
    [SerializeField] private List<PlayerNetworkData> playerData = new List<PlayerNetworkData>();
    private int maxMembers = 4;
    [SerializeField] private CanvasGroup buttonCanvas = null;


    public static GameNetworkManager Singleton { get; private set; }
    public Lobby? CurrentLobby { get; private set; }

    /// <summary>
    /// Netcode gives the host client id 0, so a disconnect with this id means the host is gone.
    /// </summary>
    private static ulong UNET_HOST_CLIENT_ID = 0;


    /// <summary>
    /// Starts the Netcode host first and only then awaits the Steam lobby, so the lobby callbacks
    /// run while the host is already up.
    /// </summary>
    public async void StartHost()
    {
        if (!SteamClient.IsValid)
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError("[Steam] Failed to start Host, Invalid Client!", this);
            return;
        }

        NetworkManager.Singleton.StartHost();
        CurrentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);
        // OnLobbyCreated logs the failure; the host does not run without a lobby.
        if (CurrentLobby == null)
        {
            NetworkManager.Singleton.Shutdown();
            return;
        }

        buttonCanvas.alpha = 0;

        // Publishes the host's Netcode client id as lobby member data so other members can map
        // Steam ids to client ids.
        CurrentLobby.Value.SetMemberData("clientId", NetworkManager.Singleton.LocalClientId.ToString());
    }

    /*
     * 
     *  Spawns a player object as a player object instead of a regular
     *  network object so it can only be accessed by the client who owns
     *  the prefab
     * 
     */
    [ServerRpc]
    void SpawnPlayerRpc(ulong clientId)
    {
        // The prefab is chosen by client id, so client id 3 needs at least four entries in
        // playerObjects or the index throws.
        GameObject playerObj = Instantiate(Characters.playerObjects[clientId], Vector3.zero, Quaternion.identity);
        playerObj.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
    }

    /*
     *  This function handles the creation of a lobby on steam
     *  will throw an error if the creation of the lobby fails
     *  if the lobby is successfully created set the lobby to
     *  friends only and set it to joinable so players can
     *  join through steam
     * 
     */
    private void OnLobbyCreated(Result _result, Lobby _lobby)
    {
        if (_result != Result.OK)
        {
          if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
               Debug.LogError($"[Steam] Lobby could not be created! {_result}", this);
            return;
        }

        _lobby.SetFriendsOnly();
        _lobby.SetJoinable(true);
        // Points the lobby's game server at the owner's Steam id, which is what joining clients
        // connect to through the transport.
        _lobby.SetGameServer(_lobby.Owner.Id);

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Lobby Created by " + _lobby.Owner.Name, this);
    }

    /*
     * 
     *  Callback for when client enters lobby. If client is not the current
     *  host start the client
     * 
     */
    private void OnLobbyEntered(Lobby _lobby)
    {
        // The host also gets this callback for its own lobby and must not start a second client.
        if (NetworkManager.Singleton.IsHost) return;
        StartClient(_lobby.Owner.Id);
    }

    private void OnLobbyMemberJoined(Lobby _lobby, Friend _friend)
    {
    }

    /*
     *  Callback for when a lobby member leaves
     *  
     *  sets the player card that the system may be available to 
     *  try and reconnect to a current game
     */
    private void OnLobbyMemberLeave(Lobby _lobby, Friend _friend)
    {
        // The lookup already matches on Steam id, so only the null check matters here.
        PlayerNetworkData leavingPlayer = playerData.Find(leavingPlayer => leavingPlayer.steamId == _friend.Id);
        if (leavingPlayer != null && leavingPlayer.steamId == _friend.Id)
        {
            leavingPlayer.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.AwaitReconnect);
            RawImage avatar = leavingPlayer.playerCard.GetComponentInChildren<RawImage>();
            Color c = avatar.color;
            // Half alpha marks the card as waiting for reconnect rather than removing it.
            c.a = .5f;
            avatar.color = c;
        }
    }

    /*
     *  This function is called when a game is successfully created and
     *  logs that the game was joined
     *  
     */
    private void OnLobbyGameCreated(Lobby _lobby, uint _ip, ushort _port, SteamId _steamId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Game Joined", this);
    }

    /*
     *  This function is called when a client receives an invite
     * 
     *  Logs who the invite came from
     */
    private void OnLobbyInvite(Friend _friend, Lobby _lobby)
    {
        Debug.Log("You got an invite from " + _friend.Name, this);
    }

    /*
     * 
     *  This function is called when a client accepts an invite from either
     *  the steam overlay or from a mobile device. Successfully joins the lobby
     *  and starts a client
     *  
     */
    private async void OnGameLobbyJoinRequested(Lobby _lobby, SteamId _friendSteamId)
    {
        // Joining the lobby fires OnLobbyEntered, which starts the client, so CurrentLobby is set
        // only after a successful join.
        RoomEnter joinedLobby = await _lobby.Join();
        if (joinedLobby != RoomEnter.Success)
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError($"[Steam] Could not join lobby! \n Code: {joinedLobby}", this);
            return;
        }

        CurrentLobby = _lobby;
    }

    /*
     * 
     *  Event is called after PlayerDataChanged is called.
     *  
     *  When a lobby members' metadata, has changed this function sees if
     *  the user has been tagged as dirty, and if so it will reset their
     *  UNET Client Id to the new value.
     * 
     *   
     *  If that member data is new for the lobby, stes the PlayerNetworkData
     *  to Connected and updates the alpha of their Image component on
     *  the player card to reset to visible to show the client is
     *  connected
     */
    private void OnLobbyMemberDataChanged(Lobby _lobby, Friend _friend)
    {
        // When a lobby has been updated we need to update the meta data
        // so that it can show the newest info from the lobby

        // see if the player data contains a player with the passed in
        // steamid

        Debug.Log("Member Data Changed");
        // A member already in the list is a returning or updating player; an unknown one is a
        // first-time joiner.
        PlayerNetworkData friendData = playerData.Find(friendData => friendData.steamId == _friend.Id);

        // Check if the player card matching the steam id of the friend is not null
        // if not we still have that data in the dictionary and we should check some things
        if (friendData != null)
        {
            Debug.Log("Data is in dictionary");
            // if the member data has been flagged as dirty check to see if the friend's
            // unet client id has changed
            if (friendData.isClientIdDirty == true)
            {
                Debug.Log("Member Data Dirty");
                // Find the player data that should be tied to the current friend
                // in the dictionary and update that data
                foreach (PlayerNetworkData md in playerData)
                {
                    if (md.steamId == _friend.Id)
                    {
                        md.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Connected);
                        RawImage avatar = md.playerCard.GetComponentInChildren<RawImage>();
                        Color c = avatar.color;
                        c.a = 1;
                        avatar.color = c;

                        // Throws if the member has not published a numeric clientId yet.
                        md.SetClientId(ulong.Parse(CurrentLobby.Value.GetMemberData(_friend, "clientId")));
                        break;
                    }
                }
            }
        }



        else
        {
            // Else if the friend is not in the dictionary already,
            // we want to add them, which happens when they join for
            // the first time
            Debug.Log("Data is not in dictionary");
            AddPlayerData(_friend, CurrentLobby.Value.GetMemberData(_friend, "clientId"));
            // Also adds any other current members missing from the list, such as those already in
            // the lobby before this client joined.
            foreach (Friend friend in _lobby.Members)
            {
                PlayerNetworkData md = playerData.Find(md => md.steamId == friend.Id);
                if (md != null)
                    continue;

                AddPlayerData(friend, CurrentLobby.Value.GetMemberData(friend, "clientId"));
            }
        }
    }

    public PlayerNetworkData AddPlayerData(Friend _friend, string clientId)
    {
        PlayerNetworkData playerNetworkData = new PlayerNetworkData();
        playerNetworkData.steamName = _friend.Name;
        playerNetworkData.steamId = _friend.Id;
        playerNetworkData.RetrieveAvatar();

        // The player number is the member's position in the lobby member list; for a third member
        // it is 2.
        int playerNumber = 0;
        foreach (Friend f in CurrentLobby.Value.Members)
        {
            if (f.Id == _friend.Id) break;
            playerNumber++;
        }

        playerNetworkData.player = playerNumber;

        // A card whose player equals MaxMembers was emptied by EmptyPlayerData and is reused
        // before a new one is made.
        PlayerNetworkData cardToFill = playerData.Find(d => d.player == CurrentLobby.Value.MaxMembers);

        // If we found a card from our data return it
        if (cardToFill != null)
        {
            Debug.Log("Found Old Data Slot");
            SetPlayerData(cardToFill, playerNetworkData, _friend);
            return cardToFill;
        }

        // New card UI: the text and avatar are looked up as the first matching child components of
        // the spawned card.
        playerNetworkData.playerCard = Instantiate(memberItem, memberItemSpawnLocation);
        playerNetworkData.playerCardText = playerNetworkData.playerCard.transform.GetComponentInChildren<TMP_Text>();
        playerNetworkData.playerCardAvatar = playerNetworkData.playerCard.transform.GetComponentInChildren<RawImage>();

        playerNetworkData.playerCardText.text = playerNetworkData.steamName;
        playerNetworkData.playerCardAvatar.texture = playerNetworkData.steamAvatar;
        playerNetworkData.SetClientId(ulong.Parse(clientId));

        playerData.Add(playerNetworkData);

        return playerNetworkData;
    }

    public void SetPlayerData(PlayerNetworkData oldData, PlayerNetworkData newData, Friend _friend)
    {
        // Copies the new member into the reused slot and restores full avatar alpha to undo the
        // reconnect fade.
        oldData.steamId = newData.steamId;
        oldData.steamName = newData.steamName;
        oldData.RetrieveAvatar();

        oldData.playerCardText.text = newData.steamName;
        oldData.playerCardAvatar.texture = newData.steamAvatar;

        Color c = oldData.playerCardAvatar.color;
        c.a = 1;
        oldData.playerCardAvatar.color = c;

        oldData.player = newData.player;
        oldData.SetClientId(ulong.Parse(CurrentLobby.Value.GetMemberData(_friend, "clientId")));
        oldData.ConnectionStatus = PlayerNetworkData.PlayerConnectionStatus.Connected;
    }

    public void RemovePlayerData(PlayerNetworkData data)
    {
        playerData.Remove(data);
    }

    public void EmptyPlayerData(PlayerNetworkData data)
    {
        data.SetClientId(0);
        // Using maxMembers as the player number marks this slot as free for AddPlayerData to
        // reuse.
        data.player = maxMembers;
        data.steamId = 0;
        data.steamName = null;
        data.steamAvatar = null;
        data.timeoutTimer = 0;

        // The avatar texture is cleared by assigning the avatar that was nulled just above.
        data.playerCardText.text = "[INVITE]";
        data.playerCardAvatar.texture = data.steamAvatar;
    }

    /// <summary>
    /// Counts down from maxTimoutSeconds once per frame, storing the remaining time; stops early if
    /// the player reconnects, otherwise marks them Disconnected.
    /// </summary>
    public IEnumerator ConnectionTimeout(PlayerNetworkData data)
    {
        for (float timeoutCounter = data.maxTimoutSeconds; timeoutCounter >= 0; timeoutCounter -= Time.deltaTime)
        {
            data.timeoutTimer = timeoutCounter;

            if (data.ConnectionStatus == PlayerNetworkData.PlayerConnectionStatus.Connected)
                yield break;

            yield return null;
        }
        data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Disconnected);
    }

    /*
     * 
     *  Called when a client connects. Hides the local canvas for the client menus,
     *  sets the current clients UNET client id in the lobby metadata
     *  
     */
    private void OnClientConnected(ulong clientId)
    {
        buttonCanvas.alpha = 0;

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Connected", this);

        // Republishing the client id triggers OnLobbyMemberDataChanged on every member, which
        // refreshes their mapping.
        CurrentLobby.Value.SetMemberData("clientId", clientId.ToString());

        // The client's own player; the host's is spawned in OnServerStarted.
        SpawnPlayerRpc(clientId);
    }

    /*
     * 
     *  Handles client getting disconnected from the lobby
     *  
     */
    private void OnClientDisconnected(ulong clientId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Disconnected", this);

        buttonCanvas.alpha = 1;


        // Unsubscribes so a later StartClient does not register the handlers twice.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;

        if (clientId == UNET_HOST_CLIENT_ID)
        {
            Debug.LogWarning("[UNET] Host has disconnected!");
            Disconnect();
        }
    }
    public void StartClient(SteamId _steamId)
    {
        buttonCanvas.alpha = 0;
        // Handlers are subscribed before StartClient so the first connect event is not missed.
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        // The transport connects to this Steam id, which is the lobby owner.
        transport.targetSteamId = _steamId;
        if (NetworkManager.Singleton.StartClient())
            return;

        if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
            Debug.LogError("[UNET] Failed to start Client", this);
        buttonCanvas.alpha = 1;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    public void Disconnect()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("Disconnect Called", this);
        // Leaves the Steam lobby, destroys the player cards and clears local player data before
        // shutting down Netcode.
        CurrentLobby?.Leave();
        foreach (PlayerNetworkData data in playerData) Destroy(data.playerCard);
        playerData.Clear();
        buttonCanvas.alpha = 1;

        // NetworkManager may already be destroyed during application quit.
        if (!NetworkManager.Singleton) return;
        NetworkManager.Singleton.Shutdown(true);
    }


    private FacepunchTransport transport = null;


    # region Unity Functions

    private void Awake()
    {
        // The first instance persists across scenes; duplicates destroy themselves and skip
        // DontDestroyOnLoad.
        if (!Singleton) Singleton = this;
        else
        {
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {

        // A direct cast throws if the transport is a different type, so the null check below
        // catches only a missing transport.
        transport = (FacepunchTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;

        if (transport == null) Debug.LogError("Could not locate FacepunchTransport!", this);

        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated += OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberDataChanged += OnLobbyMemberDataChanged;

        NetworkManager.Singleton.OnServerStarted += OnServerStarted;
    }

    private void OnDestroy()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated -= OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberDataChanged -= OnLobbyMemberDataChanged;

        // Netcode events are unsubscribed only while NetworkManager still exists; Steam events
        // always are.
        if (!NetworkManager.Singleton) return;
        NetworkManager.Singleton.OnServerStarted -= OnServerStarted;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    private void OnApplicationQuit()
    {
        Disconnect();
    }
    #endregion

    #region Network Connection Testing


    private void OnServerStarted()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[UNET] Server Started", this);

        SpawnPlayerRpc(NetworkManager.Singleton.LocalClientId);
    }



    #endregion

}
