/*
 * Runs the client's sign-in on real Windows Forms against in-process HTTP handlers for the server
 * and the identity service, plus a browser object that records each URI it is asked to open. Each
 * check builds a Rig, which owns a fresh temporary directory for the token file and wires those
 * handlers into a ClientShell. Start can be called more than once on one Rig, so a second shell
 * works over the same directory and the same recorded requests. Shell operations finish on the
 * form's thread, so Await pumps messages until the task completes and then rethrows any failure.
 * Every shell goes through Rig.Stop in a finally block before the Rig deletes its directory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The client signs in at the identity service the server names, in the browser, and
/// refuses servers that sign people in any other way. The checks run on actual Windows forms.
/// </summary>
internal static class IdentityChecks
{
    /// <summary>
    /// Serves as the shell's BuiltInServerUrl and as the address in every SignInRequest, so each
    /// check looks up and signs in at this one server.
    /// </summary>
    private const string ServerAddress = "http://galnevia.test:47100";

    /// <summary>
    /// Given to the server's auth config as the loopback ports; the redirect_uri check only tests
    /// the prefix that all three ports share.
    /// </summary>
    private static readonly int[] Ports = [53691, 53692, 53693];

    /// <summary>
    /// Drives SignInForm with no shell behind it, so nothing reaches a server; the check only
    /// watches the SignInRequested and CancelRequested events the form raises.
    /// </summary>
    public static void SignInFormMethods()
    {
        using var window = new SignInForm(ServerAddress, "");
        // The form is never shown, so handles are created here for it and every nested control.
        Realize(window);
        var identity = new System.Uri(ServerAddress);
        SignInRequest? received = null;
        // Keeps only the last request; it is reset to null before each step, so a step that raises
        // no event leaves it null.
        window.SignInRequested += (_, request) => received = request;

        window.ShowIdentitySignIn(identity, "id.example");
        Expect.True(window.Method == SignInMethod.Identity,
            "the window knows that the server signs people in at an identity service");
        Expect.Contains(window.IdentityNoteText, "id.example",
            "it says where the person signs in");
        window.FillAndSubmit(ServerAddress);
        Expect.True(received != null && received.ServerUrl == ServerAddress,
            "the button sends the request with nothing but the server");

        // While the browser is open nothing more is sent, and the cancel button stops
        // the wait.
        received = null;
        var cancelled = 0;
        // Counts every cancel; the second PressCancel after the wait ends must leave the count at
        // 1.
        window.CancelRequested += (_, _) => cancelled++;
        window.SetWaitingForBrowser(true, "Sign in at id.example in the browser.");
        Expect.True(window.IsWaitingForBrowser && window.IsBusy,
            "while the browser is open the window waits");
        // A submit while the form waits for the browser must raise no request.
        window.FillAndSubmit(ServerAddress);
        Expect.True(received == null, "and sends nothing more");
        window.PressCancel();
        Expect.Equal(1, cancelled, "the button stops the wait");
        window.SetWaitingForBrowser(false, null);
        window.PressCancel();
        Expect.Equal(1, cancelled, "and is not there once the wait is over");

        // For a server that has not been asked yet there is nothing to say.
        window.ShowUnknownSignIn();
        Expect.True(window.Method == SignInMethod.Unknown && window.IdentityNoteText.Length == 0,
            "a server that was not asked yet shows nothing but itself");

        // A different server is asked for again, and an address that is none is not sent.
        window.FillAndSubmit("http://another.test:47100");
        Expect.True(received != null && received.ServerUrl == "http://another.test:47100",
            "another server is asked how it signs people in");
        received = null;
        // Text that is not an absolute address must raise no event at all.
        window.FillAndSubmit("not an address");
        Expect.True(received == null, "an address that is none is still not sent");
    }

    public static void APasswordServerIsRefused()
    {
        // With identityServer false the server's AuthConfig is null, so it names no identity
        // service.
        using var rig = new Rig(identityServer: false);
        var shell = rig.Start();
        try
        {
            Await(shell.ServerCheck);
            // Expect.Same compares the whole sequence, so exactly this one request must have been
            // made.
            Expect.Same(new[] { "GET /api/v1/auth/config" }, rig.Server.Requests,
                "the window asks the server how it signs people in, and nothing else");
            Expect.True(shell.SignIn.Method == SignInMethod.Unknown,
                "a server with passwords of its own is not one Galnevia signs in to");
            Expect.Contains(shell.SignIn.StatusText, "id.example", "the window says where Galnevia signs in");

            // Pressing sign in anyway must open no browser and send the server nothing beyond the
            // config request.
            Await(shell.SignInAsync(new SignInRequest(ServerAddress)));
            Expect.Equal(0, rig.Browser.Opened.Length, "the button opens no browser for it");
            Expect.True(shell.MainForm == shell.SignIn && shell.DeviceList == null,
                "and nobody is signed in");
            Expect.True(rig.Server.Requests.All(request => request == "GET /api/v1/auth/config"),
                "the server is asked for nothing but how it signs people in");
        }
        finally
        {
            rig.Stop(shell);
        }
    }

    public static void AServerOfAnotherIdentityServiceIsRefused()
    {
        // This issuer differs from the IdentityIssuer that Start configures, so the shell must
        // refuse the server even though its config is otherwise complete.
        using var rig = new Rig(issuer: "https://id.other.example/");
        var shell = rig.Start();
        try
        {
            Await(shell.ServerCheck);
            Expect.True(shell.SignIn.Method == SignInMethod.Unknown,
                "a server that names another identity service is not one Galnevia signs in to");
            Expect.Contains(shell.SignIn.StatusText, "id.example", "the window says where Galnevia signs in");

            Await(shell.SignInAsync(new SignInRequest(ServerAddress)));
            Expect.Equal(0, rig.Browser.Opened.Length, "the browser does not open at the other service");
            Expect.True(shell.DeviceList == null, "and nobody is signed in");
        }
        finally
        {
            rig.Stop(shell);
        }
    }

    public static void SignInInTheBrowserAndAgainWithoutIt()
    {
        // One Rig spans both starts, so the second shell finds the token file the first one wrote.
        using (var rig = new Rig())
        {
            var first = rig.Start();
            try
            {
                Await(first.ServerCheck);
                Expect.True(first.SignIn.Method == SignInMethod.Identity,
                    "the window shows the sign-in at the identity service");
                Expect.Contains(first.SignIn.IdentityNoteText, "id.example",
                    "named as the server named it");
                Expect.Equal(0, rig.Browser.Opened.Length, "the browser does not open by itself");

                Await(first.SignInAsync(new SignInRequest(ServerAddress)));
                Expect.Equal(1, rig.Browser.Opened.Length, "the button opens the browser once");
                var uri = rig.Browser.Opened[0];
                // Missing parameters come back as null from GetValueOrDefault, which fails the
                // check instead of throwing.
                var query = StandInBrowser.Query(uri);
                Expect.Equal("https://id.example/connect/authorize",
                    uri.GetLeftPart(System.UriPartial.Path), "at the identity service the server named");
                Expect.True(query.GetValueOrDefault("client_id") == "galnevia"
                            && query.GetValueOrDefault("code_challenge_method") == "S256",
                    "with the client and a challenge");
                // The empty-string default keeps StartsWith from running on null when redirect_uri
                // is absent.
                Expect.True(query.GetValueOrDefault("redirect_uri", string.Empty)
                            .StartsWith("http://127.0.0.1:5369", System.StringComparison.Ordinal),
                    "and a way back to a port the server gave");
                Expect.True(first.DeviceList != null && first.MainForm == first.DeviceList,
                    "the device list follows the sign-in");
                Expect.Contains(first.DeviceList!.IdentityText, "alice",
                    "with the name the identity service gave");
                Expect.True(!rig.Server.BearerWasWrong,
                    "the server got the access token of the identity service");
                Expect.True(System.IO.File.Exists(rig.TokenFile), "the sign-in is kept for the next start");
                // The check assumes that a refresh token stored as plain text would contain this
                // marker, so its absence means the file is not readable text.
                Expect.True(!System.IO.File.ReadAllText(rig.TokenFile).Contains("refresh-",
                        System.StringComparison.Ordinal), "encrypted");
            }
            finally
            {
                rig.Stop(first);
            }

            // Starting again goes straight in, with the same identity service, and does
            // not open the browser or ask the identity service for anything it has.
            var second = rig.Start();
            try
            {
                Await(second.ServerCheck);
                Pump.Until(() => second.DeviceList != null, "the next start to sign in by itself");
                // The count is still the 1 left by the first start, so the second start opened
                // nothing.
                Expect.Equal(1, rig.Browser.Opened.Length, "without the browser");
                // Only the first start's code exchange is recorded, so the second start used the
                // stored token without a refresh grant.
                Expect.Same(new[] { "authorization_code" }, rig.Identity.Grants,
                    "and without asking the identity service for anything");
            }
            finally
            {
                rig.Stop(second);
            }
        }
    }

    public static void SigningOutForgetsTheSignIn()
    {
        using var rig = new Rig();
        var first = rig.Start();
        try
        {
            Await(first.ServerCheck);
            Await(first.SignInAsync(new SignInRequest(ServerAddress)));
            Expect.True(first.DeviceList != null, "signed in");
            first.SignOut(null);
            Expect.True(first.MainForm == first.SignIn && first.SignIn.Method == SignInMethod.Identity,
                "the window to sign in at the identity service is back");
            // Revocation finishes in the background, so it is waited for instead of checked at
            // once.
            Pump.Until(() => rig.Identity.Revocations == 1, "the identity service to be asked to forget the sign-in");
            Expect.True(!System.IO.File.Exists(rig.TokenFile), "and nothing of it is kept on this PC");
        }
        finally
        {
            rig.Stop(first);
        }

        var second = rig.Start();
        try
        {
            Await(second.ServerCheck);
            // Gives an automatic sign-in time to happen, so that the next check can show it did
            // not.
            Pump.For(200);
            Expect.True(second.DeviceList == null && second.SignIn.Method == SignInMethod.Identity,
                "the next start asks for a sign-in");
            Expect.Equal(1, rig.Browser.Opened.Length, "without opening the browser by itself");
        }
        finally
        {
            rig.Stop(second);
        }
    }

    public static void TheWaitForTheBrowserCanBeStopped()
    {
        using var rig = new Rig();
        // The browser is opened but never returns on its own, so the wait can only end
        // by being stopped.
        rig.Browser.SignsIn = false;
        var shell = rig.Start();
        try
        {
            Await(shell.ServerCheck);
            // Not awaited yet: the task has to still be running when cancel is pressed.
            var signingIn = shell.SignInAsync(new SignInRequest(ServerAddress));
            Pump.Until(() => shell.SignIn.IsWaitingForBrowser, "the window to wait for the browser");
            Expect.Contains(shell.SignIn.StatusText, "id.example", "it says where to finish");
            shell.SignIn.PressCancel();
            // Await rethrows failures, so a cancelled sign-in must end its task without an
            // exception.
            Await(signingIn);
            Expect.True(!shell.SignIn.IsWaitingForBrowser && !shell.SignIn.IsBusy,
                "the window is back to life");
            Expect.Equal(SignInTexts.BrowserCancelled, shell.SignIn.StatusText,
                "and says that signing in was cancelled");
            Expect.True(shell.DeviceList == null && !System.IO.File.Exists(rig.TokenFile),
                "nobody is signed in");
        }
        finally
        {
            rig.Stop(shell);
        }
    }

    public static void ASignInTheServerDoesNotTake()
    {
        using var rig = new Rig();
        // Makes the server reject every token, including a renewed one.
        rig.Server.Accepts = _ => false;

        var shell = rig.Start();
        try
        {
            Await(shell.ServerCheck);
            Await(shell.SignInAsync(new SignInRequest(ServerAddress)));
            Expect.True(shell.DeviceList == null && shell.MainForm == shell.SignIn, "the window stays");
            Expect.Contains(shell.SignIn.StatusText, "did not accept",
                "and says that the server did not take the sign-in");
            // The order shows the shell first exchanged the code and then tried a refresh exactly
            // once before giving up.
            Expect.Same(new[] { "authorization_code", "refresh_token" }, rig.Identity.Grants,
                "a renewed token was tried once");

            // The token the server does not take is gone, so the next try asks the
            // browser instead of going round the same loop.
            Pump.Until(() => !System.IO.File.Exists(rig.TokenFile),
                "the sign-in to be forgotten, so that the next try asks the browser");
        }
        finally
        {
            rig.Stop(shell);
        }
    }

    /// <summary>An operation goes through the form's own thread, so it is driven there.</summary>
    private static void Await(Task task)
    {
        // Pumping lets continuations posted to the form's thread run; without it a task that
        // resumes there would never complete.
        Pump.Until(() => task.IsCompleted, "an operation to end", 15000);
        // GetResult rethrows the task's own exception instead of wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }

    private static void Realize(System.Windows.Forms.Control root)
    {
        // Reading Handle creates the control's window handle if it does not exist yet.
        _ = root.Handle;
        foreach (System.Windows.Forms.Control child in root.Controls)
        {
            Realize(child);
        }
    }

    /// <summary>
    /// Owns one temporary directory and the handler objects, and builds shells over them, so the
    /// recorded requests, grants and browser opens build up across every Start.
    /// </summary>
    private sealed class Rig : System.IDisposable
    {
        private readonly string _directory;

        public Rig(bool identityServer = true, string? issuer = null)
        {
            // A GUID in the name gives each Rig its own directory, so checks never share a token
            // file.
            _directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "galnevia-selfcheck-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(_directory);
            // Property initializers run before this body, so Server and Identity already exist
            // here.
            Server.AuthConfig = identityServer
                ? new AuthConfigResponse(
                    "oidc",
                    issuer ?? "https://id.example/",
                    "galnevia",
                    ["openid", "profile", "offline_access", "core-api"],
                    Ports)
                : null;
            // By default the server accepts exactly what Identity.Issued accepts; a check can swap
            // in its own predicate after construction.
            Server.Accepts = Identity.Issued;
        }

        public StandInServer Server { get; } = new();

        public StandInIdentityService Identity { get; } = new();

        public StandInBrowser Browser { get; } = new();

        public string TokenFile => System.IO.Path.Combine(_directory, "tokens.bin");

        /// <summary>
        /// Server, Identity and Browser are the Rig's own, so every start uses the same ones, while
        /// Logins gets a new MemoryLoginStore on each start.
        /// </summary>
        public ClientShell Start() => new(_directory, new ClientShellOptions
        {
            Screens = new FakeScreens(FormChecks.TwoScreens),
            ShowWindows = false,
            HttpHandler = Server,
            BuiltInServerUrl = ServerAddress,
            Logins = new MemoryLoginStore(),
            IdentityIssuer = "https://id.example/",
            Identity = new OidcAuthenticationOptions
            {
                Browser = Browser,
                HttpHandler = Identity,
                // A broken browser stand-in waits no longer than any check can afford.
                SignIn = new OidcSignInOptions { Timeout = System.TimeSpan.FromSeconds(30) },
            },
        });

        /// <summary>
        /// Disposes the forms the shell built and then shuts the shell down; DeviceList is null
        /// when no sign-in succeeded.
        /// </summary>
        public void Stop(ClientShell shell)
        {
            shell.DeviceList?.Dispose();
            shell.SignIn.Dispose();
            shell.Shutdown();
        }

        public void Dispose()
        {
            try
            {
                // An IOException is swallowed so that a file still held open cannot fail a check
                // that passed; any other exception still propagates.
                System.IO.Directory.Delete(_directory, true);
            }
            catch (System.IO.IOException)
            {
            }
        }
    }
}
