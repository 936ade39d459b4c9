/*
 * Keeps this component's object alive across scene loads, starting once Start runs.
 */
using UnityEngine;

public class Constants : Singleton<Constants>
{
	private void Start()
	{
		DontDestroyOnLoad(this);
	}
}
