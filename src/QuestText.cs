/*
 * Writes text into the TextMesh on the same GameObject, which must have one.
 */
using UnityEngine;

public class QuestText : MonoBehaviour
{
    public void SetText(string text)
    {
        GetComponent<TextMesh>().text = text;
    }
}
