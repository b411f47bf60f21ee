namespace ALBELOR.Updater;

/// <summary>
/// one entry of the update server's file list
/// </summary>
public class FileDescriptor
{
    /// <summary>
    /// file path relative to the program folder
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// md5 hash of the file as lowercase hex
    /// </summary>
    public string MD5Hash { get; set; } = "";

    /// <summary>
    /// file length in bytes
    /// </summary>
    public long Length { get; set; }
}
