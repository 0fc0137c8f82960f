/*
 * Checks the sign-in window. KeyboardLayoutChange sends the layout-change messages straight to the
 * form's window, watching Application.ThreadException for anything the form throws while handling
 * them. SignInFormWithAServerOfItsOwn builds sign-in windows with different remembered servers
 * against a built-in one and checks that the built-in server is always used and never asked for,
 * then checks how BuiltInServer.Normalize writes addresses.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

// Self-checks of the sign-in window: a change of the keyboard layout, and the server it asks for.
internal static partial class FormChecks
{
    /// <summary>A change of the keyboard layout on the sign-in window is no error.</summary>
    public static void KeyboardLayoutChange()
    {
        using SignInForm form = new("http://example:47100", "alice");
        // The handle must exist to receive messages.
        Realize(form);

        // Keeps only the first exception; ??= leaves it unchanged after that.
        Exception? thrown = null;
        ThreadExceptionEventHandler onError = (_, error) => thrown ??= error.Exception;
        // Exceptions raised while a message is handled on the UI thread come back through this
        // event.
        Application.ThreadException += onError;
        try
        {
            // The Russian and the English layouts, as Windows names them.
            foreach (nint layout in new nint[] { 0x04190419, 0x04090409 })
            {
                SendMessage(form.Handle, 0x0051, nint.Zero, layout);   // WM_INPUTLANGCHANGE
            }

            // The layout of the calling thread; zero means none was found, and then no request is
            // sent.
            nint current = GetKeyboardLayout(0);
            if (current != nint.Zero)
            {
                SendMessage(form.Handle, 0x0050, nint.Zero, current);  // WM_INPUTLANGCHANGEREQUEST
            }
        }
        finally
        {
            // The handler is removed even when a send throws.
            Application.ThreadException -= onError;
        }

        Expect.True(thrown is null, $"a change of the keyboard layout is not an error: {thrown?.Message}");
        Expect.True(!form.Visible, "the form was not shown");
    }

    /// <summary>
    /// Used directly, so the message reaches the window procedure at once, not through the queue.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")]
    private static extern nint GetKeyboardLayout(uint thread);

    /// <summary>
    /// The sign-in window's server question: a program that has a server of its own never asks
    /// for one, whatever server was signed in to last.
    /// </summary>
    public static void SignInFormWithAServerOfItsOwn()
    {
        // No last sign-in, and a built-in server.
        using (SignInForm built = new(String.Empty, "http://galnevia.example:47101"))
        {
            Realize(built);
            Expect.True(!built.AsksForServer, "nobody has signed in yet: the server is not asked for");
            Expect.Equal("http://galnevia.example:47101", built.ServerText, "the server is the one of the program");

            SignInRequest? received = null;
            built.SignInRequested += (_, request) => received = request;
            // Submits with the shown server.
            built.FillAndSubmit(built.ServerText);
            Expect.Equal("http://galnevia.example:47101", received?.ServerUrl, "the request names the server of the program");

            // No link that leads to another server.
            Expect.True(!Descendants(built).OfType<LinkLabel>().Any(), "there is no way to another server");
        }

        // The same server written without a scheme and with a slash counts as the built-in one.
        using (SignInForm remembered = new("galnevia.example:47101/", "http://galnevia.example:47101"))
        {
            Expect.True(!remembered.AsksForServer, "the server of the last sign-in is the one of the program, however it is written");
        }

        // A different remembered server is ignored.
        using (SignInForm other = new("http://lab.example:47100", "http://galnevia.example:47101"))
        {
            Expect.True(!other.AsksForServer, "a server of another sign-in is not offered");
            Expect.Equal("http://galnevia.example:47101", other.ServerText, "the program signs in to its own");
        }

        Expect.Equal("http://192.168.1.5:47100", BuiltInServer.Normalize(" 192.168.1.5:47100/ "), "the address of a build is kept as the settings keep one");
        Expect.Equal(String.Empty, BuiltInServer.Normalize(String.Empty), "a build that names no server has none");
        // A scheme other than http makes no server address.
        Expect.Equal(String.Empty, BuiltInServer.Normalize("ftp://galnevia.example"), "and what is no address of a server is none either");
        // Normalizing the built-in address changes nothing.
        Expect.Equal(BuiltInServer.Normalize(BuiltInServer.Url), BuiltInServer.Url, "the server of this build is an address or nothing");
    }
}
