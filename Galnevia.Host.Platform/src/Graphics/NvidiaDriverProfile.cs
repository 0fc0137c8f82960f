/*
 * Writes one NVIDIA driver setting, the preferred power state, onto the driver's entry for an
 * executable, and can delete the program's own driver profile. Both public calls go through
 * WithSession, which loads nvapi64.dll, initializes NVAPI, opens a settings session and loads the
 * driver's settings before running the work delegate, then always destroys the session. Every
 * NVAPI entry point is fetched by numeric id through nvapi_QueryInterface and called through an
 * unmanaged function pointer, with fixed-layout structs whose version fields carry their size.
 * Changes stay in the session until SaveSettings, so every path that changes something ends with a
 * save. Driver status codes come back as an NvidiaProfileResult naming the step and status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Graphics;

/// <summary>
/// The NVIDIA driver profile that keeps the render GPU awake.
/// </summary>
/// <remarks>
/// <para>
/// The driver's "Preferred power state" setting (274197361) is written with value 1,
/// Prefer Maximum Performance, on the application entry of an executable. An executable
/// the driver does not know yet is added to this program's own profile, which is created
/// on first use.
/// </para>
/// <para>
/// This touches the driver settings through nvapi64.dll. A value that is already set
/// is left as it is, and removal deletes only this program's own profile. The setting
/// applies per executable name and independent of its path.
/// </para>
/// </remarks>
public static unsafe class NvidiaDriverProfile
{
    /// <summary>
    /// Used both to find or create the program's own profile and as the friendly name of
    /// applications added to it; Remove deletes only the profile with this name.
    /// </summary>
    public const string ProfileName = "Galnevia";

    /// <summary>
    /// Zero is success; the three negative codes are the not-found cases that the code handles as
    /// expected branches instead of as failures.
    /// </summary>
    private const int StatusOk = 0;
    private const int StatusProfileNotFound = -163;
    private const int StatusSettingNotFound = -160;
    private const int StatusExecutableNotFound = -166;

    // nvapi function ids, stable per the driver's nvapi.h: they never renumber.
    private const uint IdInitialize = 0x0150E828;
    private const uint IdCreateSession = 0x0694D52E;
    private const uint IdDestroySession = 0xDAD9CFF8;
    private const uint IdLoadSettings = 0x375DBD6B;
    private const uint IdSaveSettings = 0xFCBC7E14;
    private const uint IdFindProfileByName = 0x7E4A9A0B;
    private const uint IdCreateProfile = 0xCC176068;
    private const uint IdDeleteProfile = 0x17093206;
    private const uint IdCreateApplication = 0x4347A9DE;
    private const uint IdFindApplicationByName = 0xEEE566B2;
    private const uint IdSetSetting = 0x577DD202;
    private const uint IdGetSetting = 0x73BF8338;

    /// "Preferred power state".
    private const uint PreferredPowerStateId = 0x1057EB71;
    private const uint PreferMaximumPerformanceValue = 1;
    private const uint SettingTypeDword = 0;
    /// <summary>
    /// Location zero marks a value held by the queried profile itself; any other location sends the
    /// code on to write its own value.
    /// </summary>
    private const uint SettingLocationCurrentProfile = 0;

    /// <summary>
    /// Length in UTF-16 units of every NVAPI_UNICODE_STRING buffer; Fill always leaves at least the
    /// last unit zero as the terminator.
    /// </summary>
    private const int UnicodeStringLength = 2048;

    // NVAPI packs a structure version as sizeof(struct) | (version << 16), which is
    // why every query carries a version number instead of only a size: a driver too
    // old for the layout can refuse rather than misread.
    private static uint Version<T>(int version) where T : unmanaged =>
        (uint)(sizeof(T) | (version << 16));

    /// <summary>
    /// The structure sizes NVAPI is handed, so a caller can check them against the
    /// driver's own structures before trusting any of it.
    /// </summary>
    public static (int Setting, int Application, int Profile) StructureSizes =>
        (sizeof(Setting), sizeof(Application), sizeof(Profile));

    /// <summary>
    /// Ask for maximum performance for an executable by name.
    /// </summary>
    /// <param name="executableName">
    /// The executable, for example "electron.exe". Only its file name is used, in lower
    /// case: the driver keys applications by name, not by path.
    /// </param>
    public static NvidiaProfileResult PreferMaximumPerformance(string executableName)
    {
        // Null, empty or whitespace-only names throw before the driver is touched, so they never
        // produce a result object.
        ArgumentException.ThrowIfNullOrWhiteSpace(executableName);
        return WithSession(
            (api, session) =>
            {
                // A path such as tools\Electron.EXE becomes electron.exe, the form the driver is
                // searched for and that a new application entry is created with.
                var fileName = Path.GetFileName(executableName).ToLowerInvariant();

                // Filled either by the application lookup or by the own-profile lookup or
                // creation; the setting is then read and written on this handle, whichever profile
                // it is.
                var profile = IntPtr.Zero;
                // Version<Application>(1) works out to 77832: two uints and three 4096-byte name
                // buffers make 12296 bytes, ORed with 1 << 16, which is 65536.
                var application = new Application { Version = Version<Application>(1) };
                var added = false;
                // One stack buffer serves first for the application name and then for the profile
                // name; Fill clears all of it each time, so no tail of the earlier name remains.
                ushort* nameBuffer = stackalloc ushort[UnicodeStringLength];
                Fill(nameBuffer, fileName);
                // On success the driver reports the profile that already holds this executable,
                // which may not be this program's own; the setting is then written there.
                var status = api.FindApplicationByName(session, nameBuffer, &profile, &application);
                if (status == StatusExecutableNotFound)
                {
                    // An unknown executable goes into this program's own profile,
                    // which is created the first time it is needed.
                    Fill(nameBuffer, ProfileName);
                    status = api.FindProfileByName(session, nameBuffer, &profile);
                    // A missing own profile is created with GpuSupport 1; any other lookup failure
                    // falls through to the status check below.
                    if (status == StatusProfileNotFound)
                    {
                        var created = new Profile { Version = Version<Profile>(1), GpuSupport = 1 };
                        Fill(created.Name, ProfileName);
                        status = api.CreateProfile(session, &created, &profile);
                    }
                    // Reached after a lookup and after a creation alike, so one check covers a
                    // failed find and a failed create.
                    if (status != StatusOk)
                    {
                        return Failed("profile", status);
                    }

                    // A fresh struct is built so nothing from the lookup carries over; only Name
                    // and FriendlyName are set, and Launcher and IsPredefined stay zero.
                    application = new Application { Version = Version<Application>(1) };
                    Fill(application.Name, fileName);
                    Fill(application.FriendlyName, ProfileName);
                    status = api.CreateApplication(session, profile, &application);
                    if (status != StatusOk)
                    {
                        return Failed("application", status);
                    }
                    // Records that the session now holds an unsaved change, even if the setting
                    // turns out to match already.
                    added = true;
                }
                else if (status != StatusOk)
                {
                    return Failed("find application", status);
                }

                var setting = new Setting { Version = Version<Setting>(1) };
                // The status decides among three ways on: already set, write needed, or failure.
                var current = api.GetSetting(session, profile, PreferredPowerStateId, &setting);
                // The value counts as set only when it is stored on this profile itself; a
                // matching value reported from another location still leads to writing it here.
                if (current == StatusOk
                    && setting.Location == SettingLocationCurrentProfile
                    && setting.CurrentValue == PreferMaximumPerformanceValue)
                {
                    if (!added)
                    {
                        return new NvidiaProfileResult(NvidiaProfileOutcome.AlreadySet, fileName);
                    }
                    // The application entry was just added, so the session still has
                    // to be saved even though the value already reads as wanted.
                    current = api.SaveSettings(session);
                    return current == StatusOk
                        ? new NvidiaProfileResult(NvidiaProfileOutcome.Written, fileName)
                        : Failed("save", current);
                }
                // SettingNotFound means the profile has no value yet, and OK here means a
                // different or inherited value; both go on to the write, and any other status
                // stops.
                if (current is not (StatusOk or StatusSettingNotFound))
                {
                    return Failed("read setting", current);
                }

                // Only version, id, type and value are filled; Name and the filler bytes stay
                // zero.
                setting = new Setting
                {
                    Version = Version<Setting>(1),
                    Id = PreferredPowerStateId,
                    Type = SettingTypeDword,
                    CurrentValue = PreferMaximumPerformanceValue,
                };
                current = api.SetSetting(session, profile, &setting);
                if (current != StatusOk)
                {
                    return Failed("write setting", current);
                }
                // SetSetting changes only the session, so the save makes the driver keep it; a
                // failed save reports failure even though the session write succeeded.
                current = api.SaveSettings(session);
                return current == StatusOk
                    ? new NvidiaProfileResult(NvidiaProfileOutcome.Written, fileName)
                    : Failed("save", current);
            });
    }

    /// <summary>
    /// Remove the profile this program may have added. Only the Galnevia profile is
    /// touched.
    /// </summary>
    public static NvidiaProfileResult Remove() =>
        WithSession(
            (api, session) =>
            {
                // Set by the lookup inside the fixed block and used after it, since it holds a
                // driver handle, not a pointer into the pinned array.
                var profile = IntPtr.Zero;
                // The name buffer is a heap array pinned only for the lookup call.
                fixed (ushort* nameBuffer = new ushort[UnicodeStringLength])
                {
                    Fill(nameBuffer, ProfileName);
                    var found = api.FindProfileByName(session, nameBuffer, &profile);
                    if (found == StatusProfileNotFound)
                    {
                        // No own profile means nothing to delete, so the result is Absent with an
                        // empty detail rather than a failure.
                        return new NvidiaProfileResult(NvidiaProfileOutcome.Absent, string.Empty);
                    }
                    if (found != StatusOk)
                    {
                        return Failed("find profile", found);
                    }
                }

                // Only the handle found under this program's profile name is deleted; settings
                // written onto executables that other profiles already held stay in place.
                var removed = api.DeleteProfile(session, profile);
                if (removed != StatusOk)
                {
                    return Failed("delete profile", removed);
                }
                // As with writing, the deletion takes effect in the driver only once the session
                // is saved.
                var saved = api.SaveSettings(session);
                return saved == StatusOk
                    ? new NvidiaProfileResult(NvidiaProfileOutcome.Removed, string.Empty)
                    : Failed("save", saved);
            });

    /// <summary>
    /// Runs inside an open session whose settings are already loaded; its result is passed back by
    /// WithSession unchanged.
    /// </summary>
    private delegate NvidiaProfileResult SessionWork(Api api, IntPtr session);

    /// <summary>
    /// Loads nvapi64.dll and runs work inside a settings session, however the work exits.
    /// </summary>
    private static unsafe NvidiaProfileResult WithSession(SessionWork work)
    {
        // A missing DLL or a missing query export is reported as NoDriver, with the reason as the
        // detail.
        if (!Api.TryLoad(out var api, out var why))
        {
            return new NvidiaProfileResult(NvidiaProfileOutcome.NoDriver, why);
        }

        // Initialize runs on every call, and a non-zero status here also counts as NoDriver rather
        // than Failed.
        var initialized = api.Initialize();
        if (initialized != StatusOk)
        {
            return new NvidiaProfileResult(NvidiaProfileOutcome.NoDriver, $"initialize: status {initialized}");
        }

        var session = IntPtr.Zero;
        // The session is created before the try, so a failed create returns without DestroySession
        // being called on a zero handle.
        var startedOk = api.CreateSession(&session);
        if (startedOk != StatusOk)
        {
            return Failed("create session", startedOk);
        }
        try
        {
            // Settings must be loaded before any find or set; when loading fails the work delegate
            // never runs.
            var loaded = api.LoadSettings(session);
            return loaded != StatusOk ? Failed("load settings", loaded) : work(api, session);
        }
        finally
        {
            // Runs on every exit from the work, returns and exceptions alike, including the
            // EntryPointNotFoundException from Function; its status is ignored.
            api.DestroySession(session);
        }
    }

    /// <summary>
    /// Failed("save", 5) gives the detail "save: status 5".
    /// </summary>
    private static NvidiaProfileResult Failed(string call, int status) =>
        new(NvidiaProfileOutcome.Failed, $"{call}: status {status}");

    private static unsafe void Fill(ushort* destination, string text)
    {
        // The whole 2048-unit buffer is zeroed first, so the copied text is always
        // zero-terminated.
        var span = new Span<ushort>(destination, UnicodeStringLength);
        span.Clear();
        // At most 2047 units are copied, keeping the last one zero; "electron.exe" fills units 0
        // to 11 and leaves the rest zero, and each char goes in as its own UTF-16 unit.
        var length = Math.Min(text.Length, UnicodeStringLength - 1);
        for (var i = 0; i < length; i++)
        {
            destination[i] = text[i];
        }
    }

    /// <summary>
    /// The few nvapi entry points this needs. nvapi64.dll resolves functions through
    /// nvapi_QueryInterface by id rather than exporting them.
    /// </summary>
    private sealed unsafe class Api
    {
        /// <summary>
        /// The single exported NVAPI function, which maps a function id to the address of that
        /// entry point.
        /// </summary>
        private readonly delegate* unmanaged[Cdecl]<uint, IntPtr> _query;

        private Api(delegate* unmanaged[Cdecl]<uint, IntPtr> query) => _query = query;

        public static unsafe bool TryLoad([NotNullWhen(true)] out Api? api, out string why)
        {
            api = null;
            var dll = Path.Combine(Environment.SystemDirectory, "nvapi64.dll");
            if (!File.Exists(dll) || !NativeLibrary.TryLoad(dll, out var library))
            {
                why = "nvapi64.dll is not there";
                return false;
            }
            if (!NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var export))
            {
                why = "nvapi64.dll has no nvapi_QueryInterface";
                return false;
            }
            // The export address is cast straight to a cdecl pointer taking a uint id and
            // returning an address.
            api = new Api((delegate* unmanaged[Cdecl]<uint, IntPtr>)export);
            why = string.Empty;
            return true;
        }

        private const int StatusNoImplementation = -3; // function id the driver does not have

        private IntPtr Function(uint id)
        {
            // The lookup repeats on every wrapper call; a zero address means the driver lacks that
            // id, which throws instead of returning a status.
            var pointer = _query(id);
            if (pointer == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException($"nvapi function {id:X8} is absent");
            }
            return pointer;
        }

        // NVAPI calling convention: __cdecl throughout.
        public int Initialize() =>
            ((delegate* unmanaged[Cdecl]<int>)Function(IdInitialize))();

        /// <summary>
        /// Each wrapper casts the looked-up address to a cdecl signature matching its parameters
        /// and returns the NVAPI status unchanged.
        /// </summary>
        public int CreateSession(IntPtr* session) =>
            ((delegate* unmanaged[Cdecl]<IntPtr*, int>)Function(IdCreateSession))(session);

        public int DestroySession(IntPtr session) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(IdDestroySession))(session);

        public int LoadSettings(IntPtr session) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(IdLoadSettings))(session);

        public int SaveSettings(IntPtr session) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(IdSaveSettings))(session);

        public int FindProfileByName(IntPtr session, ushort* name, IntPtr* handle) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, ushort*, IntPtr*, int>)Function(IdFindProfileByName))(session, name, handle);

        public int CreateProfile(IntPtr session, Profile* profile, IntPtr* handle) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, Profile*, IntPtr*, int>)Function(IdCreateProfile))(session, profile, handle);

        public int DeleteProfile(IntPtr session, IntPtr handle) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int>)Function(IdDeleteProfile))(session, handle);

        public int CreateApplication(IntPtr session, IntPtr profile, Application* application) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, Application*, int>)Function(IdCreateApplication))(session, profile, application);

        public int FindApplicationByName(IntPtr session, ushort* fileName, IntPtr* profile, Application* application) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, ushort*, IntPtr*, Application*, int>)Function(IdFindApplicationByName))(session, fileName, profile, application);

        public int SetSetting(IntPtr session, IntPtr profile, Setting* setting) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, Setting*, int>)Function(IdSetSetting))(session, profile, setting);

        public int GetSetting(IntPtr session, IntPtr profile, uint settingId, Setting* setting) =>
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, uint, Setting*, int>)Function(IdGetSetting))(session, profile, settingId, setting);
    }

    // Layouts follow nvapi.h exactly, packed as the driver packs them. The buffers they
    // point at are inline in the struct, so everything stays valid for a native call.

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct Profile
    {
        /// <summary>
        /// With the string inline, sizeof(Profile) is 4116 bytes: 4 for Version, 4096 for Name and
        /// 16 for the four counts.
        /// </summary>
        public uint Version;
        public fixed ushort Name[UnicodeStringLength]; // NVAPI_UNICODE_STRING
        public uint GpuSupport;
        public uint IsPredefined;
        public uint ApplicationCount;
        public uint SettingCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct Application
    {
        public uint Version;
        public uint IsPredefined;
        /// <summary>
        /// Holds the lower-case file name the driver matches; FriendlyName is set to the profile
        /// name when this code creates the entry.
        /// </summary>
        public fixed ushort Name[UnicodeStringLength];
        public fixed ushort FriendlyName[UnicodeStringLength];
        public fixed ushort Launcher[UnicodeStringLength];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct Setting
    {
        public uint Version;
        public fixed ushort Name[UnicodeStringLength]; // NVAPI_UNICODE_STRING
        public uint Id;
        public uint Type;
        public uint Location;
        public uint IsCurrentPredefined;
        public uint IsPredefinedValid;
        // The value union is as large as its biggest member, so each scalar value is
        // followed by filler that brings the struct to the driver's size; it is never
        // read, only passed through.
        public uint PredefinedValue;
        /// <summary>
        /// Each filler is 4096 bytes, so a value with its filler takes 4100 bytes and the whole
        /// struct comes to 12320 bytes.
        /// </summary>
        public fixed byte PredefinedRest[UnicodeStringLength * 2];
        /// <summary>
        /// The only union member read or written: compared with 1 after GetSetting and set to 1
        /// before SetSetting.
        /// </summary>
        public uint CurrentValue;
        public fixed byte CurrentRest[UnicodeStringLength * 2];
    }
}
