/*
 * Keeps one static instance for each T. Awake records the first instance, and any later one
 * destroys its own GameObject. Get and Instance return the same field, null before any Awake.
 */
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T s_instance;

    public static T Get
    {
        get { return s_instance; }
    }

    public static T Instance
    {
        get { return s_instance; }
    }

    protected void SetSingleton()
    {
        if (s_instance != null && s_instance != this)
        {
            Destroy(gameObject);
            return;
        }
        s_instance = this as T;
    }

    private void Awake()
    {
        SetSingleton();
    }
}
