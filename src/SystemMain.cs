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
            Transform temp = Instantiate(componentPref.gameObject).transform;
            temp.name = componentPref.name;
            temp.parent = transform;
        }
    }

    private void OnLevelLoad(int levelId)
    {
    }

}
