using System;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One lobby member as the lobby manager keeps them: Steam name, id and avatar, Netcode client id,
/// player card and reconnect state.
/// </summary>
[Serializable]
public class PlayerNetworkData
{
    public enum PlayerConnectionStatus { Connected, AwaitReconnect, Disconnected }

    public string steamName;
    public ulong steamId;
    public Texture2D steamAvatar;
    public GameObject playerCard;
    public TMP_Text playerCardText;
    public RawImage playerCardAvatar;
    public int player;
    public bool isClientIdDirty;
    public float maxTimoutSeconds = 30;
    public float timeoutTimer;

    public ulong ClientId { get; private set; }
    public PlayerConnectionStatus ConnectionStatus { get; set; }

    public void SetClientId(ulong clientId)
    {
        ClientId = clientId;
        isClientIdDirty = false;
    }

    /// <summary>
    /// AwaitReconnect marks the client id dirty, so that the member's next clientId replaces it, and
    /// starts the reconnect timeout; Disconnected empties the card for AddPlayerData to reuse.
    /// </summary>
    public void SetPlayerConnectionStatus(PlayerConnectionStatus status)
    {
        ConnectionStatus = status;
        if (status == PlayerConnectionStatus.AwaitReconnect)
        {
            isClientIdDirty = true;
            GameNetworkManager.Singleton.StartCoroutine(GameNetworkManager.Singleton.ConnectionTimeout(this));
        }
        else if (status == PlayerConnectionStatus.Disconnected)
        {
            GameNetworkManager.Singleton.EmptyPlayerData(this);
        }
    }

    /// <summary>
    /// Turns the member's large Steam avatar (RGBA pixels) into steamAvatar.
    /// </summary>
    public async void RetrieveAvatar()
    {
        Image? avatar = await SteamFriends.GetLargeAvatarAsync(steamId);
        if (!avatar.HasValue) return;

        steamAvatar = new Texture2D((int)avatar.Value.Width, (int)avatar.Value.Height, TextureFormat.RGBA32, false);
        steamAvatar.LoadRawTextureData(avatar.Value.Data);
        steamAvatar.Apply();
    }
}
