/*
 * Holds an action's folder, overwrite and user-name settings and makes the Dropbox sign-in and
 * account calls used to fill them. Login opens a browser sign-in with a PKCE challenge and catches
 * the redirect on a loopback HttpListener. It swaps the code for an access token and writes that
 * token to one file under the user's application data folder. GetUserName and ListFolders read
 * that file through LoadToken and pass it to Post, which targets Dropbox or the DROPBOX_SERVER
 * address. So Login must run first, and ResetToken deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Mivolix.Action;
using Newtonsoft.Json.Linq;

namespace Mivolix.DropboxAction2
{
    /// <summary>
    /// The Dropbox upload action: its settings, and the Dropbox sign-in and calls that its settings UI makes.
    /// </summary>
    public class DropboxActionImpl : IAction
    {
        private static readonly HttpClient http = new HttpClient();

        // The token is kept per user, not per action.
        private static string TokenPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mivolix", "DropboxAction2", "token");

        public string TargetFolder { get; set; }

        public bool OverwriteFile { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Gives null when no token is stored; Post then sends no Authorization header, the server
        /// refuses the call and Post throws.
        /// </summary>
        public string LoadToken() => File.Exists(TokenPath) ? File.ReadAllText(TokenPath) : null;

        public void ResetToken() => File.Delete(TokenPath);

        /// <summary>
        /// Signs in through the user's browser (OAuth 2 code flow with PKCE) and stores the access token.
        /// </summary>
        public async Task Login()
        {
            var random = new byte[32];
            RandomNumberGenerator.Create().GetBytes(random);
            // 32 random bytes give 44 Base64 characters ending in one '=', so the verifier is 43
            // characters long, the shortest length PKCE permits.
            var verifier = Base64Url(random);
            var challenge = Base64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // Must be set: a null key makes Uri.EscapeDataString throw before the browser opens.
            var clientId = Environment.GetEnvironmentVariable("DROPBOX_APP_KEY");

            // Binding port 0 lets the system pick a free loopback port, which is read and then
            // released so the HttpListener can take it for the redirect address.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var redirectUri = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                Process.Start(new ProcessStartInfo(Server("https://www.dropbox.com") + "/oauth2/authorize?client_id=" +
                    Uri.EscapeDataString(clientId) + "&response_type=code&code_challenge=" + challenge +
                    "&code_challenge_method=S256&redirect_uri=" + Uri.EscapeDataString(redirectUri)) { UseShellExecute = true });

                // Only the first request is handled, and it is the browser's redirect, whose query
                // carries the code.
                var context = await listener.GetContextAsync();
                var page = Encoding.UTF8.GetBytes("Sign-in finished; this window may be closed.");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();

                // The server hashes code_verifier and compares the result with the challenge sent
                // to the authorize page; passing a null token keeps this call free of an
                // Authorization header.
                var answer = await Post("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = context.Request.QueryString["code"],
                    ["client_id"] = clientId,
                    ["code_verifier"] = verifier,
                    ["redirect_uri"] = redirectUri,
                }), null);
                // WriteAllText does not create folders, so the first sign-in needs this; a later
                // sign-in overwrites the token.
                Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
                File.WriteAllText(TokenPath, (string)answer["access_token"]);
            }
        }

        public async Task<string> GetUserName()
        {
            var answer = await Post("/2/users/get_current_account", null, LoadToken());
            return (string)answer["name"]["display_name"];
        }

        /// <summary>
        /// Lists the folders at the root of the app folder.
        /// </summary>
        public async Task<IEnumerable<string>> ListFolders()
        {
            var answer = await Post("/2/files/list_folder",
                new StringContent("{\"path\": \"\"}", Encoding.UTF8, "application/json"), LoadToken());
            // The empty path names the app folder's root, and file entries are dropped; for
            // example, Docs, Photos and notes.txt give /Docs and /Photos.
            return answer["entries"].Where(e => (string)e[".tag"] == "folder").Select(e => (string)e["path_display"]).ToList();
        }

        // DROPBOX_SERVER, when set, serves both the authorize page and the API.
        private static string Server(string dropbox) => Environment.GetEnvironmentVariable("DROPBOX_SERVER") ?? dropbox;

        /// <summary>
        /// The bytes FB FF encode as "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Throws on a failed answer.
        private static async Task<JObject> Post(string path, HttpContent content, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Server("https://api.dropboxapi.com") + path) { Content = content };
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await http.SendAsync(request);
            // A non-2xx status, such as a call refused for lacking a token, becomes an
            // HttpRequestException.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
