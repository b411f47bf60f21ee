/*
 * Reads the updater's command line, drops every --wait flag wherever it stands, and hands the url,
 * folder, optional user and password and the wait choice to Client.Run; any exception becomes a
 * message on standard error and exit code 1.
 */
using System.Diagnostics;

namespace ALBELOR.Updater;

public static class Program
{
    /// <summary>
    /// command line start: Updater &lt;updateUrl&gt; &lt;programDir&gt; [user [password]] [--wait]
    /// </summary>
    public static int Main(string[] args)
    {
        var waitForProcess = args.Contains("--wait");
        var values = args.Where(arg => arg != "--wait").ToArray();
        if (values.Length < 2)
        {
            Console.Error.WriteLine("usage: Updater <updateUrl> <programDir> [user [password]] [--wait]");
            return 1;
        }

        Trace.Listeners.Add(new ConsoleTraceListener());
        try
        {
            // A missing user or password arrives as null.
            Client.Run(values[0], values[1], values.ElementAtOrDefault(2), values.ElementAtOrDefault(3), waitForProcess);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
