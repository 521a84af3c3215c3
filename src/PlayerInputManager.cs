/*
 * Keeps one shared instance and holds a player reference; its enable and disable handlers only
 * return early when no player is assigned, and Move does nothing.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInputManager : MonoBehaviour
{
    [SerializeField] private PlayerNetwork _player;
    private PlayerInputDriver _controls;
    public static PlayerInputManager instance;

    private void Awake()
    {
        // A later copy destroys its own GameObject, so instance stays the first manager.
        if (instance)
            Destroy(gameObject);
        else
            instance = this;
    }

    private void OnEnable()
    {
        if (!_player)
        {
            return;
        }
    }

    private void OnDisable()
    {
        if (!_player)
        {
            return;
        }
    }

    private void Move(Vector2 direction)
    {
    }
}
