/// <summary>
/// An extension that turns HTML entities such as &amp;amp; back into characters.
/// </summary>
public static class StringX
{
    public static string DecodeHtmlChars(this string text)
    {
        return System.Net.WebUtility.HtmlDecode(text);
    }
}
