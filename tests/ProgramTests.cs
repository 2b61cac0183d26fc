/*
 * Runs the program as a child process against the stub server and checks the text it writes to the
 * output file. The constructor builds an account with a valid token, an expired token and refresh
 * token "refresh", starts the server, and waits for it to be ready before any test runs. The
 * refresh tests instead load the program in-process and call its private initializer by
 * reflection. They point it at the server through DROPBOX_API_URL, and a later Run then uses the
 * token that the initializer wrote.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// Both programs run in a temporary working directory, where "D:\output.txt" is a file.
public class ProgramTests : IDisposable
{
    private readonly string work = Directory.CreateTempSubdirectory().FullName;
    private readonly string server;
    private readonly Process serverProcess;

    public ProgramTests()
    {
        Directory.CreateDirectory(Path.Combine(work, "files"));
        File.WriteAllText(Path.Combine(work, "files", "testconnection.txt"), "connected");
        File.WriteAllText(Path.Combine(work, "account.json"), """
            {"app_key": "YOUR_DROPBOX_APP_KEY", "app_secret": "YOUR_DROPBOX_APP_SECRET", "refresh_token": "refresh",
             "access_tokens": {"valid": "2100-01-01T00:00:00Z", "expired": "2000-01-01T00:00:00Z"}}
            """);
        // Port 0 makes the OS pick a free loopback port, which is released at once so the server
        // can bind it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        server = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        serverProcess = Start("DropboxServer.dll", server + "/", work);
        // This blocks until the server prints "Listening", so no request is sent before the
        // listener has started.
        serverProcess.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        serverProcess.Kill();
        Directory.Delete(work, true);
    }

    private string Output => File.ReadAllText(Path.Combine(work, @"D:\output.txt"));

    private Process Start(params string[] args)
    {
        // The first argument names a DLL beside the test assembly, run through dotnet, and the
        // remaining arguments are passed on to it.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, args[0]), .. args[1..]]) { WorkingDirectory = work, RedirectStandardOutput = true };
        // This sends the client's downloads to the stub server instead of content.dropboxapi.com.
        start.Environment["DROPBOX_CONTENT_URL"] = server;
        return Process.Start(start)!;
    }

    private string Run(params string[] args)
    {
        using var process = Start(["Program.dll", .. args]);
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        var console = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return console;
    }

    // Job 4 begins behind the machine-name check, in the refresh itself.
    private async Task Refresh(string refreshToken)
    {
        File.WriteAllText(Path.Combine(work, @"D:\AIProjects\AccessTkn\dropbox_tokens.json"), $$"""{"refresh_token": "{{refreshToken}}"}""");
        // The initializer runs inside the test process, so the working directory and environment
        // variable are changed for that whole process.
        Directory.SetCurrentDirectory(work);
        Environment.SetEnvironmentVariable("DROPBOX_API_URL", server);
        var initialize = Assembly.Load("Program").GetType("Program")!.GetMethod("InitializeDropboxTokensAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)initialize.Invoke(null, null)!;
    }

    [Fact]
    public void NoArgumentWritesNoInput()
    {
        Run();
        Assert.Equal("No input received.", Output);
    }

    [Fact]
    public void ValidTokenWritesTheFilesText()
    {
        Run("valid");
        Assert.Equal("connected", Output);
    }

    [Fact]
    public void ExpiredTokenOnThisMachineWritesErrorAndAsksForAdministrator()
    {
        // The console reports the expired token, while the output file gets the server's
        // error_summary.
        Assert.Equal("Kindly contact Administrator", Run("expired").Trim());
        Assert.Equal("Error: expired_access_token/..", Output);
    }

    [Fact]
    public async Task RefreshWritesANewTokenThatDownloads()
    {
        await Refresh("refresh");
        // After the refresh, the output file holds the newly issued access token, which is passed
        // as the program's argument.
        Run(Output);
        Assert.Equal("connected", Output);
    }

    [Fact]
    public async Task RefusedRefreshWritesError()
    {
        await Refresh("wrong");
        Assert.Equal("Error: The remote server returned an error: (400) Bad Request.", Output);
    }
}
