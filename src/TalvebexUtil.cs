/*
 * Picks nearest and random points for box colliders, and a random enum value.
 */
using UnityEngine;

public static class TalvebexUtil
{
    public static Vector3 GetClosestPositionToBoxCollider(BoxCollider box, Vector3 position)
    {
        Bounds bounds = box.bounds;
        // Each axis is clamped into the world bounds, so a point already inside comes back
        // unchanged.
        return new Vector3(Mathf.Clamp(position.x, bounds.min.x, bounds.max.x), Mathf.Clamp(position.y, bounds.min.y, bounds.max.y), Mathf.Clamp(position.z, bounds.min.z, bounds.max.z));
    }

    public static Vector3 GetRandomPositionWithinBoxCollider(BoxCollider box)
    {
        Bounds bounds = box.bounds;
        // For a box of zero depth, z always equals the box's centre z.
        return new Vector3(Random.Range(bounds.min.x, bounds.max.x), Random.Range(bounds.min.y, bounds.max.y), Random.Range(bounds.min.z, bounds.max.z));
    }

    public static T GetRandomEnumValue<T>()
    {
        System.Array values = System.Enum.GetValues(typeof(T));
        // The int Range excludes Length, so every index is valid and can be picked.
        return (T)values.GetValue(Random.Range(0, values.Length));
    }
}
