/*
 * A serialized min and max with a random deadline. Randomise sets the end time to now plus a
 * random value in the range, so at t=10 with a range of 2 to 5 it ends between 12 and 15.
 */
using UnityEngine;

[System.Serializable]
public class MinMaxRange
{
    [SerializeField] private float m_min;
    [SerializeField] private float m_max;
    private float m_endTime;

    public MinMaxRange(float min, float max)
    {
        m_min = min;
        m_max = max;
    }

    public float GetRandom()
    {
        return Random.Range(m_min, m_max);
    }

    public void Randomise()
    {
        m_endTime = Time.time + GetRandom();
    }

    public float GetEndTime()
    {
        return m_endTime;
    }
}
