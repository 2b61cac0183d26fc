/*
 * Downloads a test file from Dropbox using the access token given as the first argument, and
 * writes its text, or the error message, to a fixed output file. If the download fails with an
 * error whose text before the first slash is "expired_access_token", and the program runs on one
 * named machine, it reads a stored refresh token from a JSON file and exchanges it for a new
 * access token. It then refreshes again every three hours while the process waits forever. The new
 * token is kept in static fields and written to the output file, which each step overwrites.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Text.Json;
using System.Threading.Tasks;

class Program
{
    private static string? accessToken;
    private static string? refreshToken;
    private static string downloadErrorMessage = "";
        private static string clientId = "YOUR_DROPBOX_APP_KEY";
    private static string clientSecret = "YOUR_DROPBOX_APP_SECRET";
    private static string redirectUri = "http://localhost:5000/";
    private static string tokenFile = @"D:\AIProjects\AccessTkn\dropbox_tokens.json";
    /// <summary>
    /// Holds the access token from the last successful refresh and stays empty if no refresh has
    /// succeeded.
    /// </summary>
    private static string ValidAccessToken = "";

    static async Task Main(string[] args)
    {
        // Without an argument there is no token to try, so only a notice is written.
        if (args.Length == 0)
        {
            File.WriteAllText(@"D:\output.txt", "No input received.");
        }
        else
        {
            using (var dbx = new DropboxClient(args[0]))
            {
                try
                {
                    using (var response = await dbx.Files.DownloadAsync("/testconnection.txt"))
                    {
                        File.WriteAllText(@"D:\output.txt", await response.GetContentAsStringAsync());
                    }
                }
                catch(Exception e)
                {
                    File.WriteAllText(@"D:\output.txt", $"Error: {e.Message}");
                    downloadErrorMessage = e.Message;
                    // Only the part of the message before the first '/' is compared, so
                    // "expired_access_token/..." matches. Any other error, or any other machine,
                    // falls to the else branch.
                    if (downloadErrorMessage.Split('/')[0] == "expired_access_token" && System.Environment.MachineName.Equals("ADMIN-WORKSTATION"))
                    {
                        await InitializeDropboxTokensAsync();

                        // The timer first fires three hours after it is created, then every three
                        // hours after that. The infinite delay below keeps Main, and so the timer,
                        // alive; the using statement disposes the timer only if that wait ends.
                        using var timer = new System.Threading.Timer(async _ =>
                        {
                            await RefreshAccessTokenAsync(); // Silent background service
                        }, null, TimeSpan.FromHours(3), TimeSpan.FromHours(3));
                        await Task.Delay(System.Threading.Timeout.Infinite);

                    }
                    else
                    {
                        // Do not refresh from any other machine
                        Console.WriteLine("Kindly contact Administrator");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the token file is missing. Otherwise it reads the file's refresh_token
    /// property, which must be present or GetProperty throws, and then runs one refresh.
    /// </summary>
    static async Task InitializeDropboxTokensAsync()
    {
        File.WriteAllText(@"D:\output.txt", "tokenFileNotExists");

        File.WriteAllText(@"D:\output.txt", tokenFile);
        // Use Refresh Token to get Access Token
        if (File.Exists(tokenFile))
        {
            File.WriteAllText(@"D:\output.txt", "tokenFileExists");

            var doc = JsonDocument.Parse(File.ReadAllText(tokenFile));
            var root = doc.RootElement;
            refreshToken = root.GetProperty("refresh_token").GetString()!;

            await RefreshAccessTokenAsync();
        }
    }

    /// <summary>
    /// Posts a refresh_token grant with the app credentials to the token endpoint, whose base
    /// address comes from DROPBOX_API_URL when that variable is set. On success, the access_token
    /// from the JSON reply replaces the stored token. Any failure, including a missing property, is
    /// caught and reported, and the earlier token is kept.
    /// </summary>
    static async Task RefreshAccessTokenAsync()
    {
        try
        {
            using var client = new WebClient();
            var url = (Environment.GetEnvironmentVariable("DROPBOX_API_URL") ?? "https://api.dropboxapi.com") + "/oauth2/token";
            var values = new NameValueCollection
            {
                {"grant_type", "refresh_token"},
                {"refresh_token", refreshToken},
                {"client_id", clientId},
                {"client_secret", clientSecret}
            };

            // UploadValues blocks until the reply arrives, so the task this method returns is
            // already complete.
            var responseBytes = client.UploadValues(url, "POST", values);
            var json = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(responseBytes)).RootElement;
            accessToken = json.GetProperty("access_token").GetString();
            File.WriteAllText(@"D:\output.txt", accessToken!);
            ValidAccessToken = accessToken!;
       }
        catch (Exception ex)
        {
            File.WriteAllText(@"D:\output.txt", $"Error: {ex.Message}");
            Console.WriteLine("⚠️ Token refresh failed: " + ex.Message);
        }
        await Task.CompletedTask;
    }
    /// <summary>
    /// Sets or adds an appSettings entry in the executable's config file, saves only the modified
    /// sections, and reloads the section so later reads see the new value.
    /// </summary>
    private static void UpdateAppSetting(string key, string value)
    {
        var configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);

        if (configFile.AppSettings.Settings[key] != null)
        {
            // If the setting already exists, just update its value
            configFile.AppSettings.Settings[key].Value = value;
        }
        else
        {
            // If the setting does not exist, create a new one with the given key and value
            configFile.AppSettings.Settings.Add(key, value);
        }

        // Save the changes and refresh the settings section so that the application can use the updated value
        configFile.Save(System.Configuration.ConfigurationSaveMode.Modified);
        System.Configuration.ConfigurationManager.RefreshSection("appSettings");
    }

}
