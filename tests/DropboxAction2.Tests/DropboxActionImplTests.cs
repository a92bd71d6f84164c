using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Mivolix.DropboxAction2;
using Xunit;

namespace DropboxAction2.Tests
{
    // Each test starts the Dropbox stand-in server, signs in through the browser stand-in and keeps the
    // token under a temporary folder.
    public class DropboxActionImplTests : IDisposable
    {
        /// <summary>
        /// Going five levels up from bin/Debug/&lt;framework&gt; under the test project reaches the
        /// folder that holds tests and stubs.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        private readonly string home = Directory.CreateTempSubdirectory().FullName;
        private readonly Process server;

        public DropboxActionImplTests()
        {
            var appFolder = Directory.CreateDirectory(Path.Combine(this.home, "app")).FullName;
            Directory.CreateDirectory(Path.Combine(appFolder, "Docs"));
            Directory.CreateDirectory(Path.Combine(appFolder, "Photos"));
            File.WriteAllText(Path.Combine(appFolder, "notes.txt"), "notes");

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
            port.Stop();

            Environment.SetEnvironmentVariable("DROPBOX_SERVER", url);
            Environment.SetEnvironmentVariable("DROPBOX_APP_KEY", "test-app");
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the action's token
            // lands under config in the temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.home, "config"));
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

            // The first start builds the server.
            this.server = Process.Start("dotnet", new[] { "run", Path.Combine(Stubs, "DropboxServer", "DropboxServer.cs"), "--", url, "Alice", appFolder });
            using (var http = new HttpClient())
            {
                // A response of any status, even the 401 a call without a token gets, completes
                // the task successfully; a refused connection faults it, so polling goes on until
                // the server listens or its process exits.
                while (!this.server.HasExited &&
                    !http.PostAsync(url + "/2/users/get_current_account", null).ContinueWith(t => t.IsCompletedSuccessfully).Result)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) also ends the server process that dotnet run started as a child.
            this.server.Kill(true);
            Directory.Delete(this.home, true);
        }

        [Fact]
        public async Task SignInShowsAccountNameAndFolders()
        {
            var action = new DropboxActionImpl();
            await action.Login();

            Assert.False(string.IsNullOrEmpty(action.LoadToken()));
            Assert.Equal("Alice", await action.GetUserName());
            Assert.Equal(new[] { "/Docs", "/Photos" }, (await action.ListFolders()).OrderBy(f => f));
        }

        [Fact]
        public async Task SignOutLeavesNoTokenAndTheNextCallIsRefused()
        {
            var action = new DropboxActionImpl();
            await action.Login();
            action.ResetToken();

            Assert.Null(action.LoadToken());
            // With the token deleted, the call goes without an Authorization header, the server
            // answers 401 and Post throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => action.ListFolders());
        }
    }
}
