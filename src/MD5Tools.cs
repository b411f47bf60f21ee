using System.Security.Cryptography;

namespace ALBELOR.Updater;

public static class MD5Tools
{
    /// <summary>
    /// md5 hash of a file as lowercase hex, null if the file does not exist
    /// </summary>
    public static string? GetMD5Hash(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }

    /// <summary>
    /// md5 hash of data as lowercase hex
    /// </summary>
    public static string GetMD5Hash(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));
}
