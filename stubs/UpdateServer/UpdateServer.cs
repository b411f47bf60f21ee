// Stand-in for the update server, which is not part of this code: it serves a folder's file list
// and files to the updater over the framework's HttpListener.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ALBELOR.Updater.Stubs;

public static class UpdateServer
{
    /// <summary>
    /// command line start: UpdateServer &lt;folder&gt; &lt;prefix&gt; [user password], serves until stopped
    /// </summary>
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: UpdateServer <folder> <prefix> [user password]");
            return;
        }

        var folder = Path.GetFullPath(args[0]);
        var basePath = new Uri(args[1]).AbsolutePath;
        // with user and password every request must carry their basic authorization header
        var authorization = args.Length > 3
            ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[2]}:{args[3]}"))
            : null;
        var listener = new HttpListener();
        listener.Prefixes.Add(args[1]);
        listener.Start();
        Console.WriteLine($"serving {folder} at {args[1]}");
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var response = context.Response;
            try
            {
                byte[]? body = null;
                if (authorization != null && request.Headers["Authorization"] != authorization)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic");
                }
                else if (request.Url!.Query == "?ListFiles")
                {
                    // the folder is read at each request, paths use '/' whatever the system
                    var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file => new
                    {
                        Path = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'),
                        MD5Hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file))),
                        new FileInfo(file).Length,
                    });
                    body = JsonSerializer.SerializeToUtf8Bytes(files);
                }
                else
                {
                    // the path is percent-decoded as a url path, where '+' stays '+'
                    var filePath = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath[basePath.Length..]));
                    if (File.Exists(filePath)) body = File.ReadAllBytes(filePath);
                    else response.StatusCode = 404;
                }

                if (body != null) response.OutputStream.Write(body);
                Console.WriteLine($"{response.StatusCode} {request.RawUrl}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{request.RawUrl}: {ex.Message}");
            }

            response.Close();
        }
    }
}
