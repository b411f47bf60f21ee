using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace ALBELOR.Updater;

public class Client
{
    private static HttpClient HttpClient { get; set; } = null!;

    public static void Run(string updateUrl, string programDir, string? user, string? pwd, bool waitForProcess)
    {
        var startTime = DateTime.UtcNow;
        
        // normalize update url without credentials and with trailing slash
        var url = new Uri(updateUrl);
        updateUrl = $"{url.Scheme}://{url.Host}:{url.Port}{url.PathAndQuery}";
        if (!updateUrl.EndsWith("/")) updateUrl += "/";

        // get user/pwd if given as credentials in url
        if (user == null)
        {
            var userInfo = url.UserInfo;
            if (!string.IsNullOrEmpty(userInfo))
            {
                // Only the first colon separates user from password, so a password may contain ':';
                // "u:p:q" gives user "u", password "p:q".
                var userAndPwd = userInfo.Split(':', 2);
                user = userAndPwd[0];
                pwd = userAndPwd.Length > 1 ? userAndPwd[1] : null;
            }
        }
            
        // create http client to download files
        HttpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip,
            Credentials = user != null ? new NetworkCredential(user, pwd) : null,
            ServerCertificateCustomValidationCallback = CertCallBack
        });
        HttpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
        HttpClient.Timeout = TimeSpan.FromMinutes(5);

        // get update files list
        var fileListUrl = updateUrl + "?ListFiles";
        // The list is fetched before waiting for processes, so a server failure ends the run
        // without blocking on running programs.
        var updateFiles = DownloadFromUrl<FileDescriptor[]>(fileListUrl) ?? throw new Exception("cannot get files for " + fileListUrl);

        // get update files list then wait for program to exit
        if (waitForProcess) WaitForProcessesInFolder(programDir);

        // generate update files list for missing/different files
        IEnumerable<DownloadItem> GetUpdateFiles()
        {
            foreach (var serverFile in updateFiles)
            {
                // get server file path
                var serverPath = serverFile.Path;
                // encode windows seperated path then rebuild with forwardslash https://github.com/dotnet/runtime/issues/21627
                // percent-encoded as a url path, so a space goes as %20 and not as '+'
                var encodedServerPath = string.Join('/', serverPath.Split('\\', '/').Select(Uri.EscapeDataString));

                // get local file and check for update
                var localPath = Path.Combine(programDir, serverPath);
                // Server paths are combined with the local folder, so a path with ".." or an
                // absolute path could land elsewhere; any such file aborts the whole run before
                // anything is written.
                if (!IsInsideFolder(programDir, localPath))
                    throw new Exception($"file path {serverPath} is outside of {programDir}");
                // A missing local file is expected to yield a hash unequal to the server hash, so
                // it is downloaded like a changed one.
                if (MD5Tools.GetMD5Hash(localPath) != serverFile.MD5Hash)
                    yield return new DownloadItem(localPath, serverFile.MD5Hash, updateUrl + encodedServerPath,
                        serverFile.Length);
            }
        }
        // Materialized so the count and byte total are known before downloading, and so every path
        // is checked before the first write.
        var update = GetUpdateFiles().ToArray();
        
        // calc total bytes and print status
        var bytes = update.Sum(f => f.Length);
        var elapsed = DateTime.UtcNow - startTime;
        if (update.Length == 0)
            Trace.WriteLine($"no files to download, all available locally after {elapsed.TotalSeconds:N1} s");
        else
            Trace.WriteLine($"files to download: {update.Length} bytes: {bytes:N0} after {elapsed.TotalSeconds:N1} s");

        // download missing or different files
        foreach (var downloadFile in update) DownloadFile(downloadFile);

        // final status
        elapsed = DateTime.UtcNow - startTime;
        Trace.WriteLine($"finished in {elapsed.TotalSeconds:N1} s with {bytes:N0} bytes downloaded");
    }

    /// <summary>
    /// download and parse json from url 
    /// </summary>
    private static T? DownloadFromUrl<T>(string downloadUrl)
    {
        // The body is decoded as UTF-8 regardless of the response charset.
        var responseText = Encoding.UTF8.GetString(DownloadFileFromUrl(downloadUrl));
        try
        {
            return JsonConvert.DeserializeObject<T>(responseText);
        }
        catch (Exception ex)
        {
            // Only the first 80 characters of the response are quoted, to keep the message short.
            throw new Exception($"{ex.Message} parsing response from {downloadUrl}: {responseText.Substring(0, Math.Min(responseText.Length, 80))}");
        }
    }

    /// <summary>
    /// internal: download file from url and return it as byte array
    /// </summary>
    private static byte[] DownloadFileFromUrl(string downloadUrl, string? info = null)
    {
        Trace.Write("download " + downloadUrl + " " + info);
        var startTime = DateTime.UtcNow;
        var data = HttpClient.GetByteArrayAsync(downloadUrl).GetAwaiter().GetResult();
        var elapsed = DateTime.UtcNow - startTime;
        Trace.WriteLine($" {data.Length:N0} bytes in {elapsed.TotalSeconds:N1}s");
        return data;
    }

    /// <summary>
    /// internal: download file from url and save it to filepath on disk
    /// </summary>
    private static void DownloadFile(DownloadItem file)
    {
        // download file data bits into memory and check md5
        var data = DownloadFileFromUrl(file.Url, $"[{file.Length:N0}] ...");
        var md5 = MD5Tools.GetMD5Hash(data);
        // The hash is verified in memory before the target is touched, so a bad download leaves
        // the local file unchanged.
        if (file.MD5Hash != md5)
        {
            // md5 check error -> store broken file in temp dir to investigate
            var brokenFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(file.FilePath));
            // The copy goes to the temp folder under its bare file name, overwriting an earlier
            // copy with the same name.
            File.WriteAllBytes(brokenFilePath, data);
            Trace.WriteLine(brokenFilePath);
            throw new Exception($"md5 hash error on downloaded file {file.Url} {md5} != {file.MD5Hash}");
        }

        EnsureDirectoryForFilePath(file.FilePath);
        Trace.WriteLine($"write {file.FilePath} bytes:{data.Length:N0}");
        File.WriteAllBytes(file.FilePath, data);
    }

    /// <summary>
    /// get all processes running from specific folder, case insensitive
    /// </summary>
    private static IEnumerable<Process> GetProcessRunningInFolder(string folder)
    {
        // normalize given folder name to end with backslash
        var baseDir = Path.GetFullPath(folder);
        // The trailing separator keeps "C:\App" from matching processes under "C:\AppOld".
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir += Path.DirectorySeparatorChar;

        // find all running processes from this directory
        var processes = Process.GetProcesses();
        foreach (var process in processes)
        {
            string? modulePath = null;
            try
            {
                // MainModule throws for processes without access rights or that exited meanwhile;
                // those are treated as not in the folder.
                modulePath = process.MainModule?.FileName;
            }
            catch
            {
                // ignore exception on module read - no permission e.g svchost.exe
            }

            if (modulePath != null && modulePath.StartsWith(baseDir, StringComparison.InvariantCultureIgnoreCase))
                yield return process;
            else
                process.Dispose();
        }
    }

    private static void WaitForProcessesInFolder(string programDir)
    {
        // Polls every 3 s with no timeout, returning only once no process runs from the folder.
        while (true)
        {
            using var process = GetProcessRunningInFolder(programDir).FirstOrDefault();
            if (process == null) return;
            // Reported by id and name, which are already known, so a process that exits meanwhile
            // does not end the update.
            Trace.WriteLine($"running process {process.Id} {process.ProcessName}");
            Thread.Sleep(3000);
        }
    }

    private static bool CertCallBack(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // Accepts a server certificate only when the platform reports no chain, name or
        // availability errors.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// internal: check that a file path resolves to a location below the given folder
    /// </summary>
    private static bool IsInsideFolder(string folder, string filePath)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir += Path.DirectorySeparatorChar;
        // Comparing full paths resolves "..", so "sub/../../x" is rejected; comparison ignores
        // case.
        return Path.GetFullPath(filePath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// internal: create directory for file path
    /// </summary>
    private static void EnsureDirectoryForFilePath(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath) ?? throw new Exception("cannot get dir for " + filePath);
        if (Directory.Exists(dir)) return;
        Trace.WriteLine("create directory " + dir);
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Length is the server-reported size, used only for status output; the actual check is the MD5
    /// hash.
    /// </summary>
    private record DownloadItem(string FilePath, string MD5Hash, string Url, long Length);
}
