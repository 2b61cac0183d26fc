// Stand-in for the Dropbox .NET SDK, which no registry here serves: only what src/Program.cs calls,
// done over Dropbox's HTTP API at DROPBOX_CONTENT_URL, else https://content.dropboxapi.com.
using System.Net.Http.Headers;
using System.Text.Json;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClient(string accessToken) : IDisposable
    {
        private readonly HttpClient http = new();

        public DropboxClient Files => this;

        // Throws with the answer's error_summary, such as "expired_access_token/..", as its message.
        public async Task<DownloadResponse> DownloadAsync(string path)
        {
            var baseUrl = Environment.GetEnvironmentVariable("DROPBOX_CONTENT_URL") ?? "https://content.dropboxapi.com";
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/2/files/download");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", JsonSerializer.Serialize(new { path }));
            var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                throw new Exception(error.RootElement.GetProperty("error_summary").GetString());
            }
            return new DownloadResponse(response);
        }

        public void Dispose() => http.Dispose();
    }
}

namespace Dropbox.Api.Files
{
    public class DownloadResponse(HttpResponseMessage response) : IDisposable
    {
        public Task<string> GetContentAsStringAsync() => response.Content.ReadAsStringAsync();

        public void Dispose() => response.Dispose();
    }
}
