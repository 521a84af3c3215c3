// Stand-in for Facepunch.Steamworks (Steamworks, Steamworks.Data): no Steam, so the lobbies live in
// this process, and the signed-in user is whoever Steam's part (the example, the tests) signs in;
// another member acts by signing in as that member. Async calls return finished tasks. Only the
// members that the scripts, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
    }

    public struct Friend
    {
        public SteamId Id;
        public string Name;

        public Friend(SteamId id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public enum Result { OK, Fail }
    public enum RoomEnter { Success, Full }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; set; }
        public static string Name { get; set; }
        internal static Friend User => new Friend(SteamId, Name);

        public static void Init(uint appid) => IsValid = true;
        public static void Shutdown() => IsValid = false;
    }

    // The callbacks are plain delegates: Steam raises them, here the one who plays Steam's part.
    public static class SteamMatchmaking
    {
        public static Action<Result, Lobby> OnLobbyCreated;
        public static Action<Lobby> OnLobbyEntered;
        public static Action<Lobby, uint, ushort, SteamId> OnLobbyGameCreated;
        public static Action<Friend, Lobby> OnLobbyInvite;
        public static Action<Lobby, Friend> OnLobbyMemberJoined;
        public static Action<Lobby, Friend> OnLobbyMemberLeave;
        public static Action<Lobby, Friend> OnLobbyMemberDataChanged;
        private static ulong lobbiesCreated;
        // What Steam answers the next creation; anything but OK gives no lobby.
        public static Result CreateResult = Result.OK;

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            Lobby lobby = new Lobby(++lobbiesCreated, maxMembers);
            OnLobbyCreated?.Invoke(CreateResult, lobby);
            if (CreateResult != Result.OK) return Task.FromResult<Lobby?>(null);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }

    public static class SteamFriends
    {
        public static Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        // Every member has the same blank avatar here.
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) =>
            Task.FromResult<Image?>(new Image { Width = 184, Height = 184, Data = new byte[184 * 184 * 4] });
    }
}

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width, Height;
        public byte[] Data;
    }

    /// <summary>
    /// A lobby owned by the user who made it; copies of the struct share its members and data.
    /// </summary>
    public struct Lobby
    {
        private readonly List<Friend> members;
        private readonly Dictionary<ulong, Dictionary<string, string>> memberData;

        public SteamId Id { get; }
        public Friend Owner { get; }
        public int MaxMembers { get; }
        public IEnumerable<Friend> Members => members;

        internal Lobby(SteamId id, int maxMembers)
        {
            Id = id;
            MaxMembers = maxMembers;
            Owner = SteamClient.User;
            members = new List<Friend> { Owner };
            memberData = new Dictionary<ulong, Dictionary<string, string>>();
        }

        // Who may see or join a lobby means nothing in one process.
        public bool SetFriendsOnly() => true;
        public bool SetJoinable(bool joinable) => true;

        public void SetGameServer(SteamId steamServer) => SteamMatchmaking.OnLobbyGameCreated?.Invoke(this, 0, 0, steamServer);

        public void SetMemberData(string key, string value)
        {
            if (!memberData.TryGetValue(SteamClient.SteamId, out Dictionary<string, string> data))
                memberData[SteamClient.SteamId] = data = new Dictionary<string, string>();
            data[key] = value;
            SteamMatchmaking.OnLobbyMemberDataChanged?.Invoke(this, SteamClient.User);
        }

        public string GetMemberData(Friend member, string key) =>
            memberData.TryGetValue(member.Id, out Dictionary<string, string> data) && data.TryGetValue(key, out string value) ? value : "";

        public Task<RoomEnter> Join()
        {
            if (members.Count >= MaxMembers) return Task.FromResult(RoomEnter.Full);
            members.Add(SteamClient.User);
            SteamMatchmaking.OnLobbyMemberJoined?.Invoke(this, SteamClient.User);
            SteamMatchmaking.OnLobbyEntered?.Invoke(this);
            return Task.FromResult(RoomEnter.Success);
        }

        /// <summary>
        /// Steam tells the other members, not the leaver: the one who plays Steam raises
        /// OnLobbyMemberLeave.
        /// </summary>
        public void Leave()
        {
            members.RemoveAll(member => member.Id == SteamClient.SteamId);
            memberData.Remove(SteamClient.SteamId);
        }
    }
}
