/*
 * Tells whether Unity's game clock has reached the end time of a range.
 */
using UnityEngine;

public static class SystemTime
{
    public static bool TimePassed(MinMaxRange range)
    {
        return Time.time >= range.GetEndTime();
    }
}
