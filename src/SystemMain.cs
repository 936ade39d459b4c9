/*
 * Persistent root object that registers itself as the singleton, survives scene loads and
 * instantiates each configured system prefab once as its child.
 */
using UnityEngine;
using System.Collections.Generic;

public class SystemMain : Singleton<SystemMain>
{
    [SerializeField] private List<Component> m_systems;

    private void Awake()
    {
        SetSingleton();
        DontDestroyOnLoad(this);
        OnGameStart();
        OnLevelLoad(Application.loadedLevel);
	}

    private void Start()
    {

    }

    private void OnLevelWasLoaded(int level)
    {
        // Only the registered instance handles level loads; any other SystemMain returns without
        // acting.
        if (SystemMain.Instance != null && SystemMain.Instance != this)
        {
            return;
        }

        OnLevelLoad(Application.loadedLevel);
    }

    private void Update()
    {

    }

    private void OnGameStart()
    {
        //Create systems
        foreach (Component componentPref in m_systems)
        {
            Transform system = Instantiate(componentPref.gameObject).transform;
            system.name = componentPref.name;
            // Parenting to this persistent object keeps the created systems alive across scene
            // loads.
            system.parent = transform;
        }
    }

    private void OnLevelLoad(int levelId)
    {
    }

}
