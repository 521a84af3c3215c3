// The start: plays Unity's part (the scene, frames, input, quitting) and Steam's (users, lobbies,
// invites) through the stand-ins in stubs/, and runs all that the lobby scripts do.
using System;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

// Ada is signed in for the whole run; every other member acts through Scene.As, which signs Ada
// back in afterwards.
Friend ada = new Friend(100, "Ada"), bob = new Friend(200, "Bob"), carol = new Friend(300, "Carol"), dan = new Friend(400, "Dan");

Scene scene = new Scene();
Lobby carolsLobby = Scene.HostedBy(carol, 4);
Scene.SignIn(ada);
Application.RunFrame();

// Instantiate wakes the copy's components at once, so !copy is already true if the copy destroyed
// itself in Awake or OnEnable.
GameObject copy = UnityEngine.Object.Instantiate(scene.Inputs.gameObject, null);
Console.WriteLine($"== A second PlayerInputManager destroys itself: {!copy}, the first stays: {PlayerInputManager.instance == scene.Inputs}");

Stats stats = new Stats();
stats.stats[Stat.Health] = 100;
Console.WriteLine($"== Stats: Health {stats.GetStat(Stat.Health)}, MoveSpeed {stats.GetStat(Stat.MoveSpeed)}");

scene.Lobby.StartHost();
Print("1. Ada hosts a lobby for 4");

Lobby lobby = scene.Lobby.CurrentLobby.Value;
Scene.Join(lobby, bob, "1");
Print("2. Bob joins with clientId 1");
Scene.Leave(lobby, bob);
Application.RunFrame(1);
Print("   Bob leaves");
Scene.Join(lobby, bob, "2");
Print("   Bob is back within the timeout with clientId 2");

Scene.Leave(lobby, bob);
// Thirty-one frames of one second each make 31 seconds, one more than the 30 seconds of
// maxTimoutSeconds.
for (int second = 0; second <= 30; second++) Application.RunFrame(1);
Print("3. Bob leaves again and the timeout runs out");
Scene.Join(lobby, dan, "3");
Print("   Dan joins with clientId 3");

// A 0.1-second frame in which T is pressed; Input.GetKeyDown reports T only for this frame.
Application.RunFrame(0.1f, KeyCode.T);
Move("4. Ada presses T and moves right");

scene.Lobby.Disconnect();
Print("5. Ada disconnects");
SteamMatchmaking.OnLobbyInvite(carol, carolsLobby);
SteamFriends.OnGameLobbyJoinRequested(carolsLobby, carol.Id);
Application.RunFrame();
Print("   Ada accepts Carol's invite");
Move("   and moves her own player");

// Netcode's delegates are plain here, so the host going away is raised by hand for client 0, the
// host's id.
scene.Network.OnClientDisconnectCallback(0);
Print("6. Carol's host goes away");
Application.Quit();
Console.WriteLine("== Quit");

void Move(string step)
{
    // Only active objects are searched, so the inactive prefabs are skipped and the first spawned
    // player with a PlayerInput is found.
    PlayerInput input = UnityEngine.Object.FindObjectOfType<PlayerInput>();
    input.GetComponent<PlayerNetwork>().OnMove(new InputAction.CallbackContext(new Vector2(1, 0)));
    // Three frames of 0.5 seconds move the player for 1.5 seconds in all.
    for (int frame = 0; frame < 3; frame++) Application.RunFrame(0.5f);
    Console.WriteLine($"== {step}: {input.gameObject.name} is at {input.transform.position}");
}

void Print(string step)
{
    Console.WriteLine($"== {step}; buttons alpha {scene.Buttons.alpha}");
    foreach (PlayerNetworkData member in scene.Members)
        Console.WriteLine($"   {member.steamName}: client {member.ClientId}, {member.ConnectionStatus}, card \"{member.playerCardText.text}\", alpha {member.playerCardAvatar.color.a}");
}
