/*
 * Turns a six-digit hex string into a Color: for example, "ff8000" gives r 1, g 0.502, b 0.
 */
using UnityEngine;

public static class ColorX
{
    public static Color HexToRGB(string hex)
    {
        int rgb = System.Convert.ToInt32(hex, 16);
        return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
    }
}
