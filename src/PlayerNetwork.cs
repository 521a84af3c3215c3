/*
 * Player object that moves itself from input and shares a number. OnMove stores the input vector,
 * Update applies it on the owner only, and randomNumber logs each change on every peer.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerNetwork: NetworkBehaviour
{
    private NetworkVariable<int> randomNumber = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    [SerializeField] private float moveSpeed = 3f;
    private Vector3 _moveDir = Vector3.zero;
    public override void OnNetworkSpawn()
    {
        randomNumber.OnValueChanged += (int previousValue, int newValue) =>
        {
            Debug.Log(OwnerClientId.ToString() + "; randomNumber:" + randomNumber.Value.ToString());
        };

        // Only the owning client keeps PlayerInput, so other copies never read local input.
        if (!IsOwner)
            Destroy(gameObject.GetComponent<PlayerInput>());
    }

    private void Update()
    {
        if (!IsOwner) return;
        
        if (Input.GetKeyDown(KeyCode.T))
        {
            randomNumber.Value = Random.Range(0, 100);
        }

        // The Vector2 input fills x and y with z at 0; input (1,0) at speed 3 over 0.02 s moves
        // 0.06 units.
        this.transform.position += _moveDir * moveSpeed * Time.deltaTime;
    }

    public void OnMove(InputAction.CallbackContext callback)
    {
        _moveDir = callback.ReadValue<Vector2>();
    }
}
