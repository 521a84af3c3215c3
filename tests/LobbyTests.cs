/*
 * Runs xUnit checks of the lobby scripts against a fresh Scene per test, driving Steam's and the
 * engine's part by hand through Scene's helpers and Application.RunFrame. Console output is
 * captured in a StringWriter so that logged messages can be asserted, and Ada is signed in before
 * each test body. Host and JoinCarol bring the scene to a hosted lobby or to a joined one, and
 * OwnPlayer finds the locally owned player. Dispose quits the application after each test,
 * destroying every object the test made.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static PlayerNetworkData.PlayerConnectionStatus;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test for each thing the scripts do, through the scene that the example builds; quitting
/// after each test destroys it.
/// </summary>
public class LobbyTests : IDisposable
{
    private static readonly Friend Ada = new Friend(100, "Ada"), Bob = new Friend(200, "Bob"), Carol = new Friend(300, "Carol");
    private readonly StringWriter log = new StringWriter();
    private readonly Scene scene = new Scene();

    public LobbyTests()
    {
        // The scene field is built before this body runs, so anything logged while building it
        // goes to the earlier output, not to log.
        Console.SetOut(log);
        Scene.SignIn(Ada);
    }

    public void Dispose() => Application.Quit();

    private Lobby Host()
    {
        // A first frame sends Start to the scene's behaviours before hosting.
        Application.RunFrame();
        scene.Lobby.StartHost();
        return scene.Lobby.CurrentLobby.Value;
    }

    private Lobby JoinCarol(int maxMembers)
    {
        Lobby lobby = Scene.HostedBy(Carol, maxMembers);
        Application.RunFrame();
        SteamFriends.OnGameLobbyJoinRequested(lobby, Carol.Id);
        Application.RunFrame();
        return lobby;
    }

    private static PlayerNetwork OwnPlayer(ulong clientId)
    {
        PlayerNetwork player = UnityEngine.Object.FindObjectOfType<PlayerNetwork>();
        Assert.Equal(clientId, player.OwnerClientId);
        Assert.True(player.IsOwner);
        return player;
    }

    [Fact]
    public void HostStartsLobbyWithOwnCardAndPlayer()
    {
        Lobby lobby = Host();

        Assert.True(scene.Network.IsHost);
        Assert.Equal(0, scene.Buttons.alpha);
        Assert.Equal(4, lobby.MaxMembers);
        Assert.Equal("0", lobby.GetMemberData(Ada, "clientId"));
        Assert.Equal("Ada", Assert.Single(scene.Members).playerCardText.text);
        OwnPlayer(0);
    }

    [Fact]
    public void HostWithoutSteamStartsNothing()
    {
        scene.Network.LogLevel = LogLevel.Error;
        SteamClient.Shutdown();
        Application.RunFrame();
        scene.Lobby.StartHost();

        Assert.Contains("Failed to start Host, Invalid Client!", log.ToString());
        Assert.False(scene.Network.IsHost);
        Assert.Null(scene.Lobby.CurrentLobby);
    }

    [Fact]
    public void CreatedLobbyPointsGameServerAtOwnerUnlessItFailed()
    {
        Host();
        Assert.Contains("[Steam] Game Joined", log.ToString());
        scene.Lobby.Disconnect();

        scene.Network.LogLevel = LogLevel.Error;
        SteamMatchmaking.CreateResult = Result.Fail;
        scene.Lobby.StartHost();
        // CreateResult is static, so it is set back to OK at once lest the failure carry into
        // later tests.
        SteamMatchmaking.CreateResult = Result.OK;
        Assert.Contains("Lobby could not be created! Fail", log.ToString());
        Assert.Null(scene.Lobby.CurrentLobby);
        Assert.Equal((false, 1f), (scene.Network.IsHost, scene.Buttons.alpha));
    }

    [Fact]
    public void MemberWhoPublishesClientIdGetsCard()
    {
        Lobby lobby = Host();
        Scene.Join(lobby, Bob, "1");

        PlayerNetworkData bob = scene.Members[1];
        Assert.Equal(("Bob", 1ul, 1), (bob.playerCardText.text, bob.ClientId, bob.player));
        Assert.NotNull(bob.playerCardAvatar.texture);
    }

    [Fact]
    public void LeaverReconnectsInTimeOrTheCardGoesToTheNextMember()
    {
        Lobby lobby = Host();
        Scene.Join(lobby, Bob, "1");
        PlayerNetworkData card = scene.Members[1];

        Scene.Leave(lobby, Bob);
        Assert.Equal((AwaitReconnect, 0.5f), (card.ConnectionStatus, card.playerCardAvatar.color.a));
        Scene.Join(lobby, Bob, "2");
        Application.RunFrame();
        // Bob is back, so one 31-second frame, past the 30-second maxTimoutSeconds, must leave him
        // connected with his new client id 2.
        Application.RunFrame(card.maxTimoutSeconds + 1);
        Assert.Equal((Connected, 1f, 2ul), (card.ConnectionStatus, card.playerCardAvatar.color.a, card.ClientId));

        Scene.Leave(lobby, Bob);
        // Without a rejoin the same 31-second frame ends the wait and frees the card.
        Application.RunFrame(card.maxTimoutSeconds + 1);
        Assert.Equal((Disconnected, "[INVITE]"), (card.ConnectionStatus, card.playerCardText.text));

        // Carol takes Bob's freed card, so the list stays at two entries and the same card object
        // shows her.
        Scene.Join(lobby, Carol, "3");
        Assert.Equal(2, scene.Members.Count);
        Assert.Equal(("Carol", 3ul, 1f), (card.playerCardText.text, card.ClientId, card.playerCardAvatar.color.a));
    }

    [Fact]
    public void AcceptedInviteJoinsAndConnectsAsClient()
    {
        JoinCarol(4);

        Assert.Equal(new[] { ("Ada", 1ul), ("Carol", 0ul) }, scene.Members.Select(m => (m.steamName, m.ClientId)));
        OwnPlayer(1);
    }

    [Fact]
    public void FullLobbyRefusesJoin()
    {
        scene.Network.LogLevel = LogLevel.Error;
        // With a limit of one, Carol already fills the lobby, so Join gives Full, as members.Count
        // 1 is not below MaxMembers 1.
        Lobby lobby = JoinCarol(1);

        Assert.Contains("Could not join lobby!", log.ToString());
        Assert.Single(lobby.Members);
        Assert.Null(scene.Lobby.CurrentLobby);
        Assert.Empty(scene.Members);
    }

    [Fact]
    public void InviteIsLogged()
    {
        Lobby lobby = Scene.HostedBy(Carol, 4);
        Application.RunFrame();
        SteamMatchmaking.OnLobbyInvite(Carol, lobby);

        Assert.Contains("You got an invite from Carol", log.ToString());
    }

    [Fact]
    public void LostConnectionShowsButtonsAndOnlyTheHostsDisconnects()
    {
        Lobby lobby = JoinCarol(4);

        scene.Network.OnClientDisconnectCallback(1);
        Assert.Equal(1, scene.Buttons.alpha);
        Assert.Null(scene.Network.OnClientConnectedCallback);
        Assert.Null(scene.Network.OnClientDisconnectCallback);
        Assert.Equal(2, lobby.Members.Count());

        scene.Lobby.StartClient(Carol.Id);
        // After StartClient, client 0's disconnect stands for Carol's host going away.
        scene.Network.OnClientDisconnectCallback(0);
        Assert.Single(lobby.Members);
        Assert.Empty(scene.Members);
        Assert.Null(UnityEngine.Object.FindObjectOfType<UnityEngine.UI.RawImage>());
    }

    [Fact]
    public void QuitLeavesLobbyClearsMembersAndShutsDown()
    {
        Lobby lobby = Host();
        Application.Quit();

        Assert.Empty(lobby.Members);
        Assert.Empty(scene.Members);
        Assert.Equal(1, scene.Buttons.alpha);
        Assert.False(scene.Network.IsHost);
    }

    [Fact]
    public void OwnerRollsAndMovesWhileOthersCopiesDoNot()
    {
        Host();
        PlayerNetwork own = OwnPlayer(0);
        // The Vector3 Instantiate copies the inactive prefab into an active object, so the copy
        // takes part in frames.
        PlayerNetwork other = UnityEngine.Object.Instantiate(scene.Characters.playerObjects[1], Vector3.zero, Quaternion.identity).GetComponent<PlayerNetwork>();
        other.GetComponent<NetworkObject>().SpawnAsPlayerObject(1);
        Assert.Null(other.GetComponent<PlayerInput>());

        own.OnMove(new InputAction.CallbackContext(new Vector2(1, 0)));
        other.OnMove(new InputAction.CallbackContext(new Vector2(1, 0)));
        // One 0.5-second frame with T pressed; only the owner's copy is expected to roll and to
        // move.
        Application.RunFrame(0.5f, KeyCode.T);

        Assert.Contains("0; randomNumber:", log.ToString());
        Assert.DoesNotContain("1; randomNumber:", log.ToString());
        Assert.Equal(new Vector3(1.5f, 0, 0), own.transform.position);
        Assert.Equal(Vector3.zero, other.transform.position);
    }

    [Fact]
    public void LaterPlayerInputManagerDestroysItself()
    {
        GameObject copy = UnityEngine.Object.Instantiate(scene.Inputs.gameObject, null);

        // The copy's components are woken inside Instantiate, and a destroyed object converts to
        // false.
        Assert.False(copy);
        Assert.Same(scene.Inputs, PlayerInputManager.instance);
    }

    [Fact]
    public void StatsGiveTheLoadedValueOrLogTheMissingOne()
    {
        Stats stats = new Stats();
        stats.stats[Stat.Health] = 10;
        // OnBeforeSerialize copies the entries into the lists and Clear empties the dictionary, so
        // after OnAfterDeserialize Health is 10 only if the lists carried it back.
        stats.stats.OnBeforeSerialize();
        stats.stats.Clear();
        stats.stats.OnAfterDeserialize();

        Assert.Equal(10, stats.GetStat(Stat.Health));
        Assert.Equal(0, stats.GetStat(Stat.MoveSpeed));
        Assert.Contains("No stat value found for MoveSpeed", log.ToString());
    }
}
