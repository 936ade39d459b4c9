/*
 * Holds the global wind settings and the game camera for static lookup. Each frame it also spawns
 * ambient ocean particle prefabs around the camera view, on per-particle random intervals.
 */
using UnityEngine;
using System.Collections.Generic;

public class SystemGame : Singleton<SystemGame>
{
    [System.Serializable] private class OceanParticle
    {
        public GameObject m_prefab;
        public MinMaxRange m_frequency = new MinMaxRange(1.0f, 2.0f);
    }

    [SerializeField] private Camera m_gameCamera;
    [SerializeField] private float m_windSpeed = 100.0f;
    [SerializeField] private float m_windAngle = -35.0f;
    [SerializeField] private List<OceanParticle> m_particles = new List<OceanParticle>();
    private Vector2 m_windVelocity = Vector2.zero;

    public static float GetWindSpeed()
    {
        return Singleton<SystemGame>.Get.m_windSpeed;
    }

    public static float GetWindAngle()
    {
        return Singleton<SystemGame>.Get.m_windAngle;
    }

    public static Vector2 GetWindVelocity()
    {
        return Singleton<SystemGame>.Get.m_windVelocity;
    }

    public static Camera GetGameCamera()
    {
        return Singleton<SystemGame>.Get.m_gameCamera;
    }

    private void Start()
    {
        m_windVelocity = Quaternion.Euler(0.0f, 0.0f, m_windAngle) * new Vector2(m_windSpeed, 0.0f);
    }

    private void Update()
    {      
        // Recomputed every frame so changes to speed or angle apply at once; rotating (speed, 0)
        // by the angle about z turns 100 at -35 degrees into about (81.9, -57.4).
        m_windVelocity = Quaternion.Euler(0.0f, 0.0f, m_windAngle) * new Vector2(m_windSpeed, 0.0f);

        foreach (OceanParticle particle in m_particles)
        {
            if(SystemTime.TimePassed(particle.m_frequency) && 
                particle.m_prefab != null)
            {
                // Viewport coordinates from -1 to 2 cover the view plus a view-sized margin on
                // every side, so particles also appear off-screen. The interval is re-rolled after
                // each spawn.
                GameObject go = Instantiate(particle.m_prefab, (Vector2)m_gameCamera.ViewportToWorldPoint(new Vector2(Random.Range(-1.0f, 2.0f), Random.Range(-1.0f, 2.0f))), Quaternion.identity);
                go.transform.parent = transform;

                particle.m_frequency.Randomise();
            }
        }
    }
}
