/*
 * Runs the updater end to end against a local HTTP server. Each test gets fresh temporary server
 * and program folders, starts a server on a free loopback port in a background thread, runs
 * Program.Main or Client.Run against it, and then checks the program folder. UpdateServer serves
 * serverDir, while StartFixedServer answers fixed texts per raw url to feed lists and files that
 * UpdateServer would never produce. The tests expect that only missing or differing files are
 * rewritten; that outside paths, hash mismatches and non-json lists fail; that credentials in the
 * url pass basic authorization; and that --wait holds off until a program in the folder exits.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ALBELOR.Updater.Stubs;
using Xunit;

// Client keeps its HttpClient in a static property, so no two tests may run it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALBELOR.Updater.Tests;

public class ClientTests
{
    /// <summary>
    /// A fixed timestamp far in the past, so a rewritten file shows up as a newer write time.
    /// </summary>
    private static readonly DateTime OldTime = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xunit builds one instance per test, so each test gets its own empty folders.
    /// </summary>
    private readonly string serverDir = Directory.CreateTempSubdirectory("server").FullName;
    private readonly string programDir = Directory.CreateTempSubdirectory("program").FullName;

    /// <summary>
    /// a loopback port that nothing listens on
    /// </summary>
    private static int FreePort()
    {
        // Binding port 0 lets the system pick an unused port, and stopping the listener frees it
        // for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// start the stand-in update server on serverDir and return its url once it listens
    /// </summary>
    private string StartUpdateServer(params string[] credentials)
    {
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}/update/";
        // Credentials are appended only when given, so with none the server asks for no
        // authorization. The server loops forever, so the thread is a background one that cannot
        // keep the test process alive.
        new Thread(() => UpdateServer.Main([serverDir, url, .. credentials])) { IsBackground = true }.Start();
        // Tries a TCP connect every 50 ms; once i reaches 100, the filter no longer catches the
        // SocketException, so the test fails after about five seconds.
        for (var i = 0; ; i++)
        {
            try
            {
                using var connection = new TcpClient("127.0.0.1", port);
                return url;
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// answer each request url with fixed text, as the stand-in server never would, and return the url
    /// </summary>
    private static string StartFixedServer(Dictionary<string, string> answers)
    {
        var listener = new HttpListener();
        // The prefix ends in '/', so request RawUrl values look like "/?ListFiles" or
        // "/mismatch.txt", matching the answer keys.
        listener.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answers[context.Request.RawUrl!]));
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener.Prefixes.Single();
    }

    private static void WriteFile(string dir, string path, string text)
    {
        var filePath = Path.Combine(dir, path);
        // Creates parent folders first, such as "sub dir" for "sub dir/equal.txt".
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, text);
    }

    [Fact]
    public void RunDownloadsMissingAndDifferentFilesOnly()
    {
        // The space in the folder name checks that paths survive the trip through the url and
        // back.
        string[] files = ["sub dir/equal.txt", "sub dir/differs.txt", "sub dir/missing.txt"];
        foreach (var file in files) WriteFile(serverDir, file, "server " + file);
        WriteFile(programDir, files[0], "server " + files[0]);
        WriteFile(programDir, files[1], "local");
        // An old write time on the equal file shows afterwards that the run left it untouched.
        File.SetLastWriteTimeUtc(Path.Combine(programDir, files[0]), OldTime);
        var url = StartUpdateServer();

        Assert.Equal(0, Program.Main([url, programDir]));
        foreach (var file in files) Assert.Equal("server " + file, File.ReadAllText(Path.Combine(programDir, file)));
        Assert.Equal(OldTime, File.GetLastWriteTimeUtc(Path.Combine(programDir, files[0])));

        // The second run finds every file matching, so no write time may change.
        foreach (var file in files) File.SetLastWriteTimeUtc(Path.Combine(programDir, file), OldTime);
        Assert.Equal(0, Program.Main([url, programDir]));
        foreach (var file in files) Assert.Equal(OldTime, File.GetLastWriteTimeUtc(Path.Combine(programDir, file)));
    }

    [Fact]
    public void RunRefusesOutsidePathsBadDownloadsAndBadLists()
    {
        // a path leading outside the program folder: nothing is written
        var url = StartFixedServer(new() { ["/?ListFiles"] = """[{"Path":"../x.txt","MD5Hash":"0","Length":1}]""" });
        var ex = Assert.Throws<Exception>(() => Client.Run(url, programDir, null, null, false));
        Assert.Contains("outside", ex.Message);
        Assert.False(File.Exists(Path.Combine(programDir, "../x.txt")));
        // Nothing at all may be created, not even folders.
        Assert.Empty(Directory.GetFileSystemEntries(programDir));

        // a download that does not match the listed hash: the local file stays as it was
        WriteFile(programDir, "mismatch.txt", "local");
        url = StartFixedServer(new()
        {
            ["/?ListFiles"] = """[{"Path":"mismatch.txt","MD5Hash":"00000000000000000000000000000000","Length":6}]""",
            ["/mismatch.txt"] = "broken",
        });
        ex = Assert.Throws<Exception>(() => Client.Run(url, programDir, null, null, false));
        Assert.Contains("md5 hash error", ex.Message);
        // The local file keeps its text, so a download must be verified before it replaces
        // anything.
        Assert.Equal("local", File.ReadAllText(Path.Combine(programDir, "mismatch.txt")));

        // a list that is not json: the error names the list's url
        url = StartFixedServer(new() { ["/?ListFiles"] = "<html>" });
        ex = Assert.Throws<Exception>(() => Client.Run(url, programDir, null, null, false));
        // The list url is the base url with "?ListFiles" appended.
        Assert.Contains(url + "?ListFiles", ex.Message);
    }

    [Fact]
    public void RunSignsInWithPasswordHoldingColon()
    {
        WriteFile(serverDir, "a.txt", "server");
        // Basic authorization splits at the first colon, so the user is "u" and the password
        // "p:q".
        var url = StartUpdateServer("u", "p:q");

        // The server's 401 answer surfaces as an HttpRequestException carrying that status, and
        // nothing is written.
        var ex = Assert.Throws<HttpRequestException>(() => Client.Run(url, programDir, null, null, false));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Empty(Directory.GetFileSystemEntries(programDir));

        // The credentials travel as user info in the url, where everything after the first colon
        // is the password.
        Client.Run(url.Replace("http://", "http://u:p:q@"), programDir, null, null, false);
        Assert.Equal("server", File.ReadAllText(Path.Combine(programDir, "a.txt")));
    }

    [Fact]
    public void RunWithWaitUpdatesAfterProgramInFolderExits()
    {
        WriteFile(serverDir, "a.txt", "server");
        WriteFile(programDir, "a.txt", "local");
        var sleep = Path.Combine(programDir, "sleep");
        // A copy of the Unix sleep binary runs from inside the program folder.
        File.Copy("/bin/sleep", sleep);
        var started = DateTime.UtcNow;
        using var process = Process.Start(sleep, "3");

        Assert.Equal(0, Program.Main([StartUpdateServer(), programDir, "--wait"]));
        Assert.True(process.HasExited);
        Assert.Equal("server", File.ReadAllText(Path.Combine(programDir, "a.txt")));
        // A write time later than start plus 2.5 seconds shows that the file was written after the
        // 3-second sleep ended, with margin for start-up delay.
        Assert.True(File.GetLastWriteTimeUtc(Path.Combine(programDir, "a.txt")) > started.AddSeconds(2.5));
    }
}
