using System;

public static class CustomExpandedMethods
{
    public static int TimeToUnix(this DateTime time)
    {
        TimeSpan t = time - new DateTime(1970, 1, 1);

        // The cast drops fractional seconds.
        return (int)t.TotalSeconds;
    }

    public static DateTime UnixToTime(this int unix)
    {
        return new DateTime(1970, 1, 1) + new TimeSpan(0, 0, unix);
    }

    /// <summary>
    /// UTF-8 bytes of the text, cut to at most maxSize bytes before a whole character.
    /// </summary>
    public static byte[] GetUTF8Bytes(this string text, int maxSize)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        int size = Math.Min(bytes.Length, maxSize);
        // Step back while the byte at the cut is a UTF-8 continuation byte (10xxxxxx), so no
        // multi-byte character is split.
        while (size < bytes.Length && (bytes[size] & 0xC0) == 0x80)
            size--;
        Array.Resize(ref bytes, size);
        return bytes;
    }
}
