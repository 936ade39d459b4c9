/*
 * A collectable tagged with one of three sizes, set per prefab through m_pickupType.
 */
using UnityEngine;

public class Pickup : MonoBehaviour
{
    public enum PickupType
    {
        Small,
        Medium,
        Big,
    }

    [SerializeField] private PickupType m_pickupType;

    public PickupType GetPickupType()
    {
        return m_pickupType;
    }
}
