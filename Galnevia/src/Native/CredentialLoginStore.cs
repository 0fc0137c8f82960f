/*
 * Keeps the saved Windows logins in the Windows credential store of the signed-in user, one
 * generic credential per login: its target is the prefix and the login's id, its user name the
 * Windows account, its comment the description, and its secret the password in UTF-16. Windows
 * keeps the secret sealed for the user and stamps the time it was written, which is the login's
 * kept moment. Only credentials under the prefix are this store's; everything else in the user's
 * store is left alone.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Galnevia.Client.Settings;

/// <summary>The logins of Windows in the user's credential store of Windows.</summary>
internal sealed class CredentialLoginStore : IWindowsLoginStore
{
    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    private readonly string _prefix;
    private readonly Lock _gate = new();

    /// <param name="prefix">What the targets of this store's credentials begin with, such as "Galnevia/WindowsLogin/".</param>
    public CredentialLoginStore(string prefix)
    {
        ArgumentException.ThrowIfNullOrEmpty(prefix);
        _prefix = prefix;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, uint flags, out uint count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <inheritdoc />
    public IReadOnlyList<WindowsLogin> List()
    {
        try
        {
            return ListOrThrow();
        }
        catch (WindowsLoginStoreException)
        {
            return Array.Empty<WindowsLogin>();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowsLogin> ListOrThrow()
    {
        lock (_gate)
        {
            if (!CredEnumerate(_prefix + "*", 0, out var count, out var list))
            {
                var error = Marshal.GetLastWin32Error();
                return error == ERROR_NOT_FOUND
                    ? Array.Empty<WindowsLogin>()
                    : throw new WindowsLoginStoreException("The credential store of Windows cannot be read: " + new Win32Exception(error).Message);
            }

            try
            {
                var logins = new List<WindowsLogin>();
                for (var i = 0; i < count; i++)
                {
                    var credential = Marshal.PtrToStructure<CREDENTIAL>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                    if (LoginOf(credential) is { } login)
                    {
                        logins.Add(login);
                    }
                }
                return logins
                    .OrderBy(login => login.User, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(login => login.Description, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    .AsReadOnly();
            }
            finally
            {
                CredFree(list);
            }
        }
    }

    /// <inheritdoc />
    public WindowsLogin Save(string? id, string user, string? password, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(user);
        ArgumentNullException.ThrowIfNull(description);
        if (id != null && !WindowsLogin.IsId(id))
        {
            throw new ArgumentException("Not the id of a login.", nameof(id));
        }
        if (password == null && id == null)
        {
            throw new ArgumentException("A new login needs a password.", nameof(password));
        }

        user = user.Trim();
        description = description.Trim();
        if (user.Length > WindowsLogin.MaxUser || description.Length > WindowsLogin.MaxDescription
            || password is { Length: > WindowsLogin.MaxPassword })
        {
            throw new ArgumentException("The login is longer than a login of Windows can be.");
        }

        lock (_gate)
        {
            id = id?.ToLowerInvariant() ?? WindowsLogin.NewId();
            // A null password keeps the one kept with the login; a login that is not there has none to keep.
            var secret = password ?? ReadPassword(id)
                ?? throw new WindowsLoginStoreException("There is no login of that id to keep the password of.");
            var blob = Encoding.Unicode.GetBytes(secret);
            var target = Marshal.StringToCoTaskMemUni(_prefix + id);
            var comment = Marshal.StringToCoTaskMemUni(description);
            var account = Marshal.StringToCoTaskMemUni(user);
            var bytes = Marshal.AllocCoTaskMem(Math.Max(1, blob.Length));
            try
            {
                Marshal.Copy(blob, 0, bytes, blob.Length);
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = target,
                    Comment = comment,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = bytes,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = account,
                };
                if (!CredWrite(ref credential, 0))
                {
                    throw new WindowsLoginStoreException("The login could not be kept: "
                        + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
            finally
            {
                // The copies of the password are wiped before they are let go.
                Array.Clear(blob);
                for (var i = 0; i < blob.Length; i++)
                {
                    Marshal.WriteByte(bytes, i, 0);
                }
                Marshal.FreeCoTaskMem(bytes);
                Marshal.FreeCoTaskMem(target);
                Marshal.FreeCoTaskMem(comment);
                Marshal.FreeCoTaskMem(account);
            }

            return new WindowsLogin(id, user, description, DateTimeOffset.Now);
        }
    }

    /// <inheritdoc />
    public bool Remove(string id)
    {
        if (!WindowsLogin.IsId(id))
        {
            return false;
        }

        lock (_gate)
        {
            return CredDelete(_prefix + id.ToLowerInvariant(), CRED_TYPE_GENERIC, 0);
        }
    }

    /// <inheritdoc />
    public string? PasswordOf(string id)
    {
        if (!WindowsLogin.IsId(id))
        {
            return null;
        }

        lock (_gate)
        {
            return ReadPassword(id.ToLowerInvariant());
        }
    }

    /// <summary>The password kept under the id, or null when there is no such credential.</summary>
    private string? ReadPassword(string id)
    {
        if (!CredRead(_prefix + id, CRED_TYPE_GENERIC, 0, out var pointer))
        {
            return null;
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
            return credential.CredentialBlob == IntPtr.Zero
                ? string.Empty
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    /// <summary>The login a credential of this store stands for; null for one that is not a login of it.</summary>
    private WindowsLogin? LoginOf(CREDENTIAL credential)
    {
        var target = Marshal.PtrToStringUni(credential.TargetName) ?? string.Empty;
        if (!target.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var id = target[_prefix.Length..];
        var user = Marshal.PtrToStringUni(credential.UserName);
        if (!WindowsLogin.IsId(id) || string.IsNullOrWhiteSpace(user))
        {
            return null;
        }

        var description = credential.Comment == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(credential.Comment) ?? string.Empty;
        return new WindowsLogin(id.ToLowerInvariant(), user, description, DateTimeOffset.FromFileTime(credential.LastWritten));
    }
}
