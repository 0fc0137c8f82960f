/*
 * The shared frame section the camera source and the DirectShow filter read: a named file mapping
 * and a named frame event, created with an access list from SDDL (SYSTEM and Administrators full,
 * Local Service or the console's reader read), mapped whole and handed to a CameraSectionWriter.
 * A section of that name that already exists is taken only when an account the writer accepts
 * owns it. A timer ticks the writer's heartbeat four times a second and measures the gaps between
 * ticks. GrantReader rewrites both access lists for another reader, Retire takes the pictures off
 * and stops the heartbeat while keeping the objects, and Dispose closes everything.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Media.Camera;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Memory;

namespace Galnevia.Host.Platform.Camera;

/// <summary>The shared section frames are published through, while this host holds it.</summary>
public sealed unsafe class VirtualCameraSection : IDisposable
{
    private const int ErrorAlreadyExists = 183;
    private const int ErrorAccessDenied = 5;
    private const int ErrorNotAllAssigned = 1300;

    /// <summary>How often the heartbeat is ticked; a reader takes a heartbeat over a second old as stale.</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(250);

    private readonly HANDLE _section;
    private readonly HANDLE _event;
    private readonly MEMORY_MAPPED_VIEW_ADDRESS _view;
    private readonly VirtualCameraSectionOptions _options;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private ITimer? _heartbeat;
    private long _lastTick;
    private long _heartbeatTicks;
    private TimeSpan _longestGap;
    private bool _closed;

    private VirtualCameraSection(HANDLE section, HANDLE frameEvent, string? eventProblem, MEMORY_MAPPED_VIEW_ADDRESS view,
        VirtualCameraSectionOptions options)
    {
        _section = section;
        _event = frameEvent;
        EventProblem = eventProblem;
        _view = view;
        _options = options;
        _clock = options.Clock ?? TimeProvider.System;
        Writer = new CameraSectionWriter(new ViewMemory((byte*)view.Value, CameraSectionLayout.SectionBytes).Memory, _clock);
    }

    /// <summary>The writer over the mapped section.</summary>
    public CameraSectionWriter Writer { get; }

    /// <summary>Whether readers can be woken for each frame.</summary>
    public bool HasFrameEvent => !_event.IsNull;

    /// <summary>Why there is no frame event; null when there is one.</summary>
    public string? EventProblem { get; }

    /// <summary>How many times the heartbeat was ticked.</summary>
    public long HeartbeatTicks => Interlocked.Read(ref _heartbeatTicks);

    /// <summary>The longest time between two ticks of the heartbeat.</summary>
    public TimeSpan LongestHeartbeatGap { get { lock (_gate) return _longestGap; } }

    /// <summary>Creates or takes over the section, initializes it and starts the heartbeat.</summary>
    public static VirtualCameraSectionOpenResult Open(VirtualCameraSectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var local = options.UseSessionNamespace;
        var sectionName = local ? CameraSectionLayout.SectionNameLocal : CameraSectionLayout.SectionNameGlobal;
        var eventName = local ? CameraSectionLayout.EventNameLocal : CameraSectionLayout.EventNameGlobal;

        HANDLE section;
        int error;
        var sectionSddl = options.SectionSddl ?? WithReader(CameraSectionLayout.SectionSddl, "GR", options);
        fixed (char* name = sectionName)
        fixed (byte* descriptor = Descriptor(sectionSddl))
        {
            var attributes = Attributes(descriptor);
            section = PInvoke.CreateFileMapping(new HANDLE(-1), &attributes, PAGE_PROTECTION_FLAGS.PAGE_READWRITE,
                0, (uint)CameraSectionLayout.SectionBytes, new PCWSTR(name));
            // The last error tells a new section from one that was opened: ERROR_ALREADY_EXISTS.
            error = Marshal.GetLastPInvokeError();
        }
        if (section.IsNull)
        {
            return Failed(error == ErrorAccessDenied ? VirtualCameraSectionFailure.AccessDenied : VirtualCameraSectionFailure.Failed,
                error, $"the section {sectionName} cannot be created (error {error})");
        }

        if (error == ErrorAlreadyExists)
        {
            // A section that outlived another writer is taken over only from an owner the writer trusts.
            var owner = OwnerOf(section, out var ownerError);
            var accept = options.AcceptOwner ?? IsAcceptableOwner;
            if (owner is null || !accept(owner))
            {
                PInvoke.CloseHandle(section);
                return Failed(VirtualCameraSectionFailure.ForeignOwner, ownerError != 0 ? ownerError : ErrorAccessDenied,
                    $"the section {sectionName} already exists and its owner {owner ?? "(unknown, error " + ownerError + ")"} is not accepted");
            }
        }

        var view = PInvoke.MapViewOfFile(section, FILE_MAP.FILE_MAP_READ | FILE_MAP.FILE_MAP_WRITE, 0, 0, (nuint)CameraSectionLayout.SectionBytes);
        if (view.IsNull)
        {
            error = Marshal.GetLastPInvokeError();
            PInvoke.CloseHandle(section);
            return Failed(error == ErrorAccessDenied ? VirtualCameraSectionFailure.AccessDenied : VirtualCameraSectionFailure.Failed,
                error, $"the section {sectionName} cannot be mapped (error {error})");
        }

        // Without the event readers poll; that is slower, not broken.
        HANDLE frameEvent;
        string? eventProblem = null;
        var eventSddl = options.EventSddl ?? WithReader(CameraSectionLayout.EventSddl, "0x00100000", options);
        fixed (char* name = eventName)
        fixed (byte* descriptor = Descriptor(eventSddl))
        {
            var attributes = Attributes(descriptor);
            frameEvent = PInvoke.CreateEvent(&attributes, false, false, new PCWSTR(name));
            if (frameEvent.IsNull)
            {
                eventProblem = $"the event {eventName} cannot be created (error {Marshal.GetLastPInvokeError()})";
            }
        }

        var opened = new VirtualCameraSection(section, frameEvent, eventProblem, view, options);
        try
        {
            opened.Writer.Initialize(options.WriterSessionId ?? ConsoleSession.CurrentProcessSessionId);
        }
        catch
        {
            opened.Dispose();
            throw;
        }
        opened.StartHeartbeat();
        return new VirtualCameraSectionOpenResult(opened, VirtualCameraSectionFailure.None, 0,
            $"the section {sectionName} is open" + (options.ReaderSid is null ? "" : " for " + options.ReaderSid));
    }

    /// <summary>Wakes the readers waiting for a frame.</summary>
    public void SignalFrame()
    {
        if (HasFrameEvent)
        {
            PInvoke.SetEvent(_event);
        }
    }

    /// <summary>Gives the account read access to the section and the event in place of the earlier reader; null closes them to programs.</summary>
    public bool GrantReader(string? account, out int error)
    {
        var options = _options with { ReaderSid = account };
        error = SetDacl(_section, _options.SectionSddl ?? WithReader(CameraSectionLayout.SectionSddl, "GR", options));
        if (error == 0 && HasFrameEvent)
        {
            error = SetDacl(_event, _options.EventSddl ?? WithReader(CameraSectionLayout.EventSddl, "0x00100000", options));
        }
        return error == 0;
    }

    /// <summary>Takes the pictures off and stops the heartbeat; the section itself stays.</summary>
    public void Retire()
    {
        StopHeartbeat();
        Writer.Retire();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
        }

        Retire();
        PInvoke.UnmapViewOfFile(_view);
        if (HasFrameEvent)
        {
            PInvoke.CloseHandle(_event);
        }
        PInvoke.CloseHandle(_section);
    }

    /// <summary>Enables a privilege the process token holds; false when it does not hold it.</summary>
    public static bool EnablePrivilege(string name)
    {
        HANDLE token;
        if (!PInvoke.OpenProcessToken(PInvoke.GetCurrentProcess(), TOKEN_ACCESS_MASK.TOKEN_ADJUST_PRIVILEGES | TOKEN_ACCESS_MASK.TOKEN_QUERY, &token))
        {
            return false;
        }

        try
        {
            LUID luid;
            fixed (char* text = name)
            {
                if (!PInvoke.LookupPrivilegeValue(default, new PCWSTR(text), &luid))
                {
                    return false;
                }
            }

            var privileges = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Privileges = new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = TOKEN_PRIVILEGES_ATTRIBUTES.SE_PRIVILEGE_ENABLED },
            };
            // The call succeeds even when the privilege is not held; only the last error says so.
            return PInvoke.AdjustTokenPrivileges(token, false, &privileges, 0, null, null)
                && Marshal.GetLastPInvokeError() != ErrorNotAllAssigned;
        }
        finally
        {
            PInvoke.CloseHandle(token);
        }
    }

    /// <summary>The SID of the object's owner; null with the Win32 error when it cannot be read.</summary>
    public static string? OwnerOf(HANDLE handle, out int error)
    {
        PSID owner;
        PSECURITY_DESCRIPTOR descriptor;
        error = (int)PInvoke.GetSecurityInfo(handle, SE_OBJECT_TYPE.SE_KERNEL_OBJECT, OBJECT_SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION,
            &owner, null, null, null, &descriptor);
        if (error != 0)
        {
            return null;
        }

        try
        {
            return owner.IsNull ? null : new SecurityIdentifier((nint)owner.Value).Value;
        }
        finally
        {
            PInvoke.LocalFree(new HLOCAL(descriptor.Value));
        }
    }

    /// <summary>Whether the writer takes over a section owned by this SID: SYSTEM, Administrators, or this process's own account.</summary>
    public static bool IsAcceptableOwner(string owner)
        => owner is CameraSectionLayout.OwnerSidSystem or CameraSectionLayout.OwnerSidAdministrators
           || string.Equals(owner, WindowsIdentity.GetCurrent().User?.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The access list for the options: for the DirectShow filter the programs of the console's
    /// reader read it instead of the camera service.
    /// </summary>
    private static string WithReader(string sddl, string right, VirtualCameraSectionOptions options)
    {
        if (!options.ForDirectShow)
        {
            return sddl;
        }

        var withoutService = sddl.Replace($"(A;;{right};;;LS)", string.Empty, StringComparison.Ordinal);
        return options.ReaderSid is null ? withoutService : withoutService + $"(A;;{right};;;{options.ReaderSid})";
    }

    /// <summary>The self-relative security descriptor of the SDDL.</summary>
    private static byte[] Descriptor(string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        var bytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(bytes, 0);
        return bytes;
    }

    private static SECURITY_ATTRIBUTES Attributes(byte* descriptor) => new()
    {
        nLength = (uint)sizeof(SECURITY_ATTRIBUTES),
        lpSecurityDescriptor = descriptor,
        bInheritHandle = false,
    };

    private static int SetDacl(HANDLE handle, string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        var dacl = descriptor.DiscretionaryAcl ?? throw new ArgumentException("The SDDL has no DACL.", nameof(sddl));
        var bytes = new byte[dacl.BinaryLength];
        dacl.GetBinaryForm(bytes, 0);
        fixed (byte* binary = bytes)
        {
            return (int)PInvoke.SetSecurityInfo(handle, SE_OBJECT_TYPE.SE_KERNEL_OBJECT,
                OBJECT_SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | OBJECT_SECURITY_INFORMATION.PROTECTED_DACL_SECURITY_INFORMATION,
                default, default, (ACL*)binary, null);
        }
    }

    private static VirtualCameraSectionOpenResult Failed(VirtualCameraSectionFailure failure, int error, string message)
        => new(null, failure, error, message);

    private void StartHeartbeat()
    {
        lock (_gate)
        {
            _lastTick = _clock.GetTimestamp();
            _heartbeat = _clock.CreateTimer(_ => Beat(), null, HeartbeatInterval, HeartbeatInterval);
        }
    }

    private void StopHeartbeat()
    {
        ITimer? heartbeat;
        lock (_gate)
        {
            heartbeat = _heartbeat;
            _heartbeat = null;
        }
        heartbeat?.Dispose();
    }

    private void Beat()
    {
        lock (_gate)
        {
            if (_heartbeat is null)
            {
                return;
            }
            var now = _clock.GetTimestamp();
            var gap = _clock.GetElapsedTime(_lastTick, now);
            _lastTick = now;
            if (gap > _longestGap)
            {
                _longestGap = gap;
            }
        }
        Writer.Tick();
        Interlocked.Increment(ref _heartbeatTicks);
    }

    /// <summary>The mapped view as memory the writer can slice.</summary>
    private sealed class ViewMemory(byte* start, int length) : MemoryManager<byte>
    {
        public override Span<byte> GetSpan() => new(start, length);

        public override MemoryHandle Pin(int elementIndex = 0) => new(start + elementIndex);

        public override void Unpin()
        {
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
