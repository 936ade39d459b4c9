/*
 * Spawns pickups over time. On each Update, once the current random delay has passed and fewer
 * than m_maxPickups pickups remain, it copies a random prefab to a random point in the playable
 * area and draws the next delay from m_pickupFrequency.
 */
using UnityEngine;
using System.Collections.Generic;

public class Environment : MonoBehaviour
{
    [SerializeField] private BoxCollider m_spawnArea;
    [SerializeField] private BoxCollider m_playableArea;
    [SerializeField] private List<Pickup> m_pickupPrefabs;
    [SerializeField] private MinMaxRange m_pickupFrequency = new MinMaxRange(2.0f, 5.0f);
    [SerializeField] private int m_maxPickups = 8;
    private List<Pickup> m_spawnedPickups = new List<Pickup>();

    public BoxCollider GetSpawnArea()
    {
        return m_spawnArea;
    }

    public BoxCollider GetPlayableArea()
    {
        return m_playableArea;
    }

    public List<Pickup> GetSpawnedPickups()
    {
        // Drop pickups that were collected (destroyed).
        m_spawnedPickups.RemoveAll(x => x == null);
        return m_spawnedPickups;
    }

    private void Update()
    {
        // GetSpawnedPickups is used rather than the field, so destroyed pickups stop counting
        // toward the limit.
        if (SystemTime.TimePassed(m_pickupFrequency) && GetSpawnedPickups().Count < m_maxPickups)
        {
            // The int Range excludes its max, so every index from 0 to Count - 1 can be picked.
            Pickup prefab = m_pickupPrefabs[Random.Range(0, m_pickupPrefabs.Count)];
            Vector3 position = TalvebexUtil.GetRandomPositionWithinBoxCollider(m_playableArea);
            m_spawnedPickups.Add(Instantiate(prefab, position, Quaternion.identity));

            m_pickupFrequency.Randomise();
        }
    }
}
