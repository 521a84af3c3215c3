/*
 * Asset listing player prefabs; GameNetworkManager indexes them by Netcode client id.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Character/Info Dictionary")]
public class CharacterInfoDictionary : ScriptableObject
{
    public GameObject[] playerObjects;
}
