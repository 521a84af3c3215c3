using System;
using System.Collections.Generic;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The scene as Unity would load it, with the serialized fields that the editor sets, and Steam's
/// part: signing users in and telling the lobby of what they do. Shared by the example and the tests.
/// </summary>
public class Scene
{
    public readonly NetworkManager Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
    public readonly GameNetworkManager Lobby = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
    public readonly CanvasGroup Buttons = new GameObject("Buttons").AddComponent<CanvasGroup>();
    public readonly PlayerInputManager Inputs = new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
    public readonly CharacterInfoDictionary Characters = new CharacterInfoDictionary { playerObjects = new GameObject[4] };

    public Scene()
    {
        // A fixed seed keeps the rolls of every run the same.
        UnityEngine.Random.InitState(1);
        Network.LogLevel = LogLevel.Developer;
        Network.NetworkConfig.NetworkTransport = Network.gameObject.AddComponent<FacepunchTransport>();

        // Prefabs are assets, not scene objects, so they stay inactive.
        GameObject card = new GameObject("MemberCard");
        card.SetActive(false);
        new GameObject("Name", card.transform).AddComponent<TMP_Text>();
        new GameObject("Avatar", card.transform).AddComponent<RawImage>();
        for (int i = 0; i < Characters.playerObjects.Length; i++)
        {
            GameObject player = Characters.playerObjects[i] = new GameObject("Player " + i);
            player.SetActive(false);
            player.AddComponent<NetworkObject>();
            player.AddComponent<PlayerInput>();
            player.AddComponent<PlayerNetwork>();
        }

        Set("memberItem", card);
        Set("memberItemSpawnLocation", new GameObject("Members").transform);
        Set("Characters", Characters);
        Set("buttonCanvas", Buttons);
    }

    private void Set(string field, object value) => Field(field).SetValue(Lobby, value);

    private static FieldInfo Field(string name) => typeof(GameNetworkManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// The lobby members, as the inspector shows GameNetworkManager's serialized playerData.
    /// </summary>
    public List<PlayerNetworkData> Members => (List<PlayerNetworkData>)Field("playerData").GetValue(Lobby);

    public static void SignIn(Friend user)
    {
        SteamClient.SteamId = user.Id;
        SteamClient.Name = user.Name;
    }

    /// <summary>
    /// Lets another member act, then signs the user back in.
    /// </summary>
    public static void As(Friend member, Action act)
    {
        Friend user = new Friend(SteamClient.SteamId, SteamClient.Name);
        SignIn(member);
        act();
        SignIn(user);
    }

    public static void Join(Lobby lobby, Friend member, string clientId) => As(member, () =>
    {
        lobby.Join();
        lobby.SetMemberData("clientId", clientId);
    });

    public static void Leave(Lobby lobby, Friend member)
    {
        As(member, lobby.Leave);
        SteamMatchmaking.OnLobbyMemberLeave?.Invoke(lobby, member);
    }

    /// <summary>
    /// A lobby that another user hosts as client 0, made before the program listens to Steam (before
    /// the first frame), as Steam would not tell this program of it.
    /// </summary>
    public static Lobby HostedBy(Friend owner, int maxMembers)
    {
        Lobby lobby = default;
        As(owner, () =>
        {
            lobby = SteamMatchmaking.CreateLobbyAsync(maxMembers).Result.Value;
            lobby.SetMemberData("clientId", "0");
        });
        return lobby;
    }
}
