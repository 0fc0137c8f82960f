/*
 * Decides whether a native AMF bridge can enlarge D3D11 frames on a device and, if it can, scales
 * each frame through one native handle; otherwise it returns false with a reason so the caller
 * renders normally. ProbeAsync runs one small test creation per GraphicsInstance. Each instance
 * drives TryScale once per frame: it starts native creation on a worker, polls that task on later
 * calls, owns the resulting NativeLease, and retires the lease when the size changes or scaling
 * fails. NativeLease keeps process-wide per-device registries so that creation and destruction on
 * one device never overlap. Api extracts, hash-checks, loads and caches the bridge DLL once per
 * process, and every worker completion raises CapabilityChanged so the renderer calls TryScale
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using static Vortice.Direct3D11.D3D11;

namespace Galnevia.Client.Rendering;

/// <summary>Probes and owns one validated pre-present AMF upscaler for a D3D11 client.</summary>
internal sealed class AmfVideoScaler : IDisposable
{
    /// <summary>Serializes one computed probe per live renderer; this is never a process-lifetime registry.</summary>
    private static readonly ConditionalWeakTable<GraphicsInstance, Lazy<Task<(bool Available, string Reason)>>> Probes = new();

    private readonly GraphicsInstance _graphics;
    /// <summary>
    /// The in-flight native creation. TryScale reads it only after IsCompleted, so the render
    /// thread never blocks on it.
    /// </summary>
    private Task<Creation>? _creation;
    /// <summary>
    /// The destroy task of the lease this instance last retired. No new creation starts until it
    /// has finished.
    /// </summary>
    private Task? _retirement;
    /// <summary>
    /// The device-wide task that already has a Changed continuation, so repeated frames attach only
    /// one continuation to it.
    /// </summary>
    private Task? _waitingForRetirement;
    private NativeLease? _native;
    /// <summary>
    /// Wraps the texture from the latest Scale call and is disposed at the start of the next call,
    /// so a returned result is usable only until then.
    /// </summary>
    private ID3D11Texture2D? _output;
    /// <summary>
    /// The sizes the current or pending lease was built for. These are also the key that decides
    /// whether a stored failure still applies.
    /// </summary>
    private (Size Input, Size Output) _dimensions;
    /// <summary>
    /// A sticky failure for _dimensions: while it is set, frames at those sizes are refused without
    /// touching native code.
    /// </summary>
    private string? _failure;
    /// <summary>
    /// Read from other threads through Status, hence the volatile accesses. An empty string means
    /// the last frame was scaled.
    /// </summary>
    private string _status;
    /// <summary>
    /// Incremented on each worker completion so observers can tell whether the capability may have
    /// changed since they last looked.
    /// </summary>
    private long _capabilityVersion;
    private bool _disposed;
    /// <summary>Publishes native lifecycle changes.</summary>
    public event Action? CapabilityChanged;

    public AmfVideoScaler(GraphicsInstance graphics)
    {
        _graphics = graphics ?? throw new ArgumentNullException(nameof(graphics));
        _status = "AMF capability has not been probed on this device.";
    }

    /// <summary>The latest renderer-ownership result.</summary>
    public string Status => Volatile.Read(ref _status);
    /// <summary>Counts native lifecycle changes.</summary>
    public long CapabilityVersion => Interlocked.Read(ref _capabilityVersion);

    /// <summary>Computes the bounded current-frame qualification once for the renderer's exposed D3D11 device.</summary>
    public static Task<(bool Available, string Reason)> ProbeAsync(GraphicsInstance graphics)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        // GetValue yields one Lazy per GraphicsInstance, and the Lazy starts ProbeCoreAsync at
        // most once even when threads race, so every caller shares one task. Entries go away with
        // the instance, so a new renderer probes again.
        return Probes.GetValue(graphics, static value => new Lazy<Task<(bool, string)>>(
            () => ProbeCoreAsync(value.DevicePointer))).Value;
    }

    /// <summary>Performs the isolated current-frame qualification on codec-owned worker resources.</summary>
    private static async Task<(bool Available, string Reason)> ProbeCoreAsync(IntPtr device)
    {
        // The probe holds its own device reference so the pointer stays valid across the awaits
        // below.
        Marshal.AddRef(device);
        try
        {
            // CreateAsync answers Retry while another creation or retirement holds the device. The
            // loop waits on that work and tries again instead of reporting the busy state as a
            // failure.
            while (true)
            {
                var retirement = NativeLease.WorkOf(device);
                if (retirement is not null) await retirement.ConfigureAwait(false);
                // A fixed 64x36 to 128x72 doubling shows whether the bridge loads and accepts this
                // device; the lease is discarded straight away.
                var creation = await CreateAsync(device, new Size(64, 36), new Size(128, 72)).ConfigureAwait(false);
                if (creation.Retry) continue;
                if (creation.Lease is null) return (false, creation.Reason);
                // Not awaited: the destroy runs on a worker and is registered in Retiring, so
                // later creations on this device wait for it through WorkOf.
                creation.Lease.Retire();
                return (true, string.Empty);
            }
        }
        finally { Marshal.Release(device); }
    }

    /// <summary>Offers one current frame exclusively to AMF and lets the renderer fall back on any refusal.</summary>
    public bool TryScale(ID3D11Texture2D? source, Size input, Size output, out ID3D11Texture2D? result, out string reason)
    {
        // Set first so that every refusal path leaves result null.
        result = null;
        if (_disposed) return Unavailable("The AMF scaler has been disposed.", out reason);
        // A stored failure belongs to _dimensions, and a request with other sizes clears it. For
        // example, a failure at 1280x720→2560x1440 does not block 1920x1080→3840x2160.
        if (_failure is not null) { var current = _dimensions; if (current.Input != input || current.Output != output) _failure = null; }
        if (_failure is not null) return Unavailable(_failure, out reason);
        // ValidSize is the only size gate before native code; a null source is refused here as
        // well.
        if (source is null || !ValidSize(input, output)) return Unavailable("AMF requires valid upscaling dimensions and an SDR BGRA input.", out reason);

        // A finished creation is collected here. A failure for the sizes still requested becomes
        // sticky, while a Retry refusal is only reported, so the next frame starts over. A failure
        // for sizes that have since changed falls through and starts a new creation.
        if (_creation is not null)
        {
            if (!_creation.IsCompleted) return Unavailable("AMF is qualifying current-frame output on a worker.", out reason);
            var creation = _creation.GetAwaiter().GetResult();
            _creation = null;
            _native = creation.Lease;
            if (_native is null && (_dimensions == (input, output) || creation.Retry))
            {
                if (!creation.Retry) _failure = creation.Reason;
                return Unavailable(creation.Reason, out reason);
            }
        }
        if (_native is not null)
        {
            var current = _dimensions;
            // A lease built for other sizes is retired; the retirement check below then holds off
            // any new creation until its destroy ends.
            if (current.Input != input || current.Output != output) RetireCurrent();
        }
        if (_retirement is { IsCompleted: false })
            return Unavailable("AMF is releasing the previous size on a worker.", out reason);
        _retirement = null;
        if (_native is null)
        {
            // The probe or other instances may be creating or destroying on the same device, and
            // creation waits until that work ends.
            var retirement = NativeLease.WorkOf(_graphics.DevicePointer);
            if (retirement is { IsCompleted: false })
            {
                // Attach only one continuation per pending task, so CapabilityChanged signals when
                // the device frees up.
                if (!ReferenceEquals(_waitingForRetirement, retirement))
                {
                    _waitingForRetirement = retirement;
                    retirement.ContinueWith(_ => Changed(),
                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                return Unavailable("AMF is awaiting bounded device resource retirement.", out reason);
            }
            // Recorded before creation starts so the result can be matched later to the sizes it
            // was built for.
            _dimensions = (input, output);
            _creation = CreateAsync(_graphics.DevicePointer, input, output);
            // Changed fires when the worker finishes, which prompts another call that collects the
            // lease.
            _creation.ContinueWith(_ => Changed(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return Unavailable("AMF is qualifying current-frame output on a worker.", out reason);
        }

        // The previous frame's texture is released before each new Scale call.
        _output?.Dispose();
        _output = null;
        // The source must be a CppObject so its native pointer can be passed. Scale overwrites
        // reason with the bridge's message.
        if (_native.Api.Scale(_native.Handle, ((CppObject)source).NativePointer, out var pointer, out reason) != 0 || pointer == 0)
        {
            // A texture returned alongside an error is released so its reference is not kept.
            if (pointer != 0) Marshal.Release(pointer);
            _failure = string.IsNullOrEmpty(reason) ? "AMF did not return the current frame." : reason;
            // The lease is retired and the failure stays for these sizes, so later frames at the
            // same sizes fall back at once. A size change clears the failure and builds a fresh
            // lease.
            RetireCurrent();
            return Unavailable(_failure, out reason);
        }
        // The wrapper takes the returned reference. This instance keeps ownership and disposes it
        // on the next call, on retirement or on Dispose.
        _output = new ID3D11Texture2D(pointer);
        result = _output; Volatile.Write(ref _status, string.Empty); reason = string.Empty;
        return true;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Handlers are dropped so that no callback follows Dispose; Changed also checks _disposed.
        CapabilityChanged = null;
        RetireCurrent();
        // A running creation cannot be cancelled. If it completes successfully, its lease is
        // retired then; a faulted task has nothing to retire.
        var creation = _creation;
        if (creation is not null)
        {
            _creation = null;
            creation.ContinueWith(static task =>
            {
                if (task.IsCompletedSuccessfully) task.Result.Lease?.Retire();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private void RetireCurrent()
    {
        // Serves both size changes and scaling failures. The destroy task goes into _retirement so
        // TryScale waits for it, and Changed fires when it ends.
        _output?.Dispose();
        _output = null;
        if (_native is null) return;
        _retirement = _native.Retire();
        _native = null;
        _retirement.ContinueWith(_ => Changed(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void Changed()
    {
        // Continuations run with ExecuteSynchronously on whichever thread completed the task, so
        // CapabilityChanged handlers may run off the UI thread.
        Interlocked.Increment(ref _capabilityVersion);
        if (!_disposed) CapabilityChanged?.Invoke();
    }
    private bool Unavailable(string message, out string reason)
    {
        // Records the refusal as the status and returns false, so callers can return this call
        // directly.
        Volatile.Write(ref _status, message);
        reason = message;
        return false;
    }
    private static bool ValidSize(Size input, Size output) =>
        input.Width is > 0 and <= 16384 && input.Height is > 0 and <= 16384
        && output.Width is > 0 and <= 16384 && output.Height is > 0 and <= 16384
        && (long)input.Width * input.Height <= 16_588_800
        && (long)output.Width * output.Height <= 16_588_800
        && output.Width >= input.Width && output.Height >= input.Height && output != input;

    /// <summary>
    /// A null Lease means failure. Retry means the device was busy rather than AMF failing, so
    /// callers try again instead of recording Reason.
    /// </summary>
    private sealed record Creation(NativeLease? Lease, string Reason, bool Retry = false);
    /// <summary>Runs native creation and validation away from codec and render threads.</summary>
    private static Task<Creation> CreateAsync(nint device, Size input, Size output)
    {
        // The creation slot is claimed on the calling thread, before Task.Run. The finally block
        // below releases it on every outcome, including exceptions.
        if (!NativeLease.BeginCreation(device))
            return Task.FromResult(new Creation(null, "AMF is still creating or releasing resources on this device.", true));
        // An extra device reference is held until the worker ends.
        Marshal.AddRef(device);
        return Task.Run(() =>
        {
            try
            {
                // Load results come from Api's process-wide cache, so after one load failure every
                // later creation returns the same reason without retrying.
                if (!Api.TryGet(out var api, out var loadReason)) return new Creation(null, loadReason, false);
                // Success needs both a zero result and a non-zero handle.
                if (api.Create(device, input, output, out var handle, out var reason) == 0 && handle != 0)
                    return new Creation(new NativeLease(api, device, handle), string.Empty, false);
                // A handle returned alongside an error is destroyed here, since no lease will own
                // it.
                if (handle != 0) api.Destroy(handle);
                return new Creation(null, string.IsNullOrEmpty(reason) ? "AMF current-frame capability qualification failed." : reason, false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Exceptions become a non-retry failure carrying the message. OutOfMemoryException
                // is not caught and faults the task instead.
                return new Creation(null, "AMF capability probing failed: " + ex.Message, false);
            }
            finally { Marshal.Release(device); NativeLease.EndCreation(device); }
        });
    }

    /// <summary>Owns one native AMF handle and tracks per-device creation and retirement.</summary>
    private sealed class NativeLease
    {
        /// <summary>Guards the per-device creation and retirement registries.</summary>
        private static readonly object RetirementLock = new();
        /// <summary>
        /// Both dictionaries are keyed by device pointer and touched only under RetirementLock.
        /// Retiring counts destroys still running; Creating holds a one-shot signal per creation in
        /// flight.
        /// </summary>
        private static readonly Dictionary<nint, Retirement> Retiring = new();
        private static readonly Dictionary<nint, TaskCompletionSource> Creating = new();
        private nint _device;
        private nint _handle;

        /// <summary>Drains in-flight users without blocking the authority on AMF shutdown.</summary>
        private sealed class Retirement
        {
            /// <summary>
            /// Several leases on one device can retire at once and share a single Drained signal,
            /// which completes when the last destroy finishes.
            /// </summary>
            public int Count;
            /// <summary>
            /// Continuations run asynchronously so that waiters never run inside the lock where
            /// TrySetResult is called.
            /// </summary>
            public readonly TaskCompletionSource Drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public NativeLease(Api api, nint device, nint handle)
        {
            _device = device;
            _handle = handle;
            Api = api;
        }

        /// <summary>The single validated owner; its finalizer is only a leak safety net.</summary>
        public Api Api { get; }
        /// <summary>The native handle, or zero once retired.</summary>
        public nint Handle => _handle;

        /// <summary>Admits one uninterrupted qualification and denies probing while an instance is being retired.</summary>
        public static bool BeginCreation(nint device)
        {
            lock (RetirementLock)
            {
                // The claim is refused while the device has a retirement or another creation
                // outstanding. So at most one creation runs per device, and never during a
                // destroy.
                if (Retiring.ContainsKey(device) || Creating.ContainsKey(device)) return false;
                Creating.Add(device, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
                return true;
            }
        }

        /// <summary>Releases the one-shot factory hold once its native handle is owned or closed.</summary>
        public static void EndCreation(nint device)
        {
            // The entry is removed and its signal completed under the same lock, so a waiter woken
            // by it sees the device free.
            lock (RetirementLock)
                if (Creating.Remove(device, out var creation))
                    creation.TrySetResult();
        }

        /// <summary>Returns outstanding destruction or qualification before native resources are created on a device.</summary>
        public static Task? WorkOf(nint device)
        {
            // Retirement is reported ahead of creation. Null means both registries are free for
            // this device, but a caller must still win BeginCreation.
            lock (RetirementLock)
                return Retiring.TryGetValue(device, out var retirement) ? retirement.Drained.Task
                    : Creating.TryGetValue(device, out var creation) ? creation.Task : null;
        }

        /// <summary>Moves AMF ownership aside for bounded asynchronous destruction.</summary>
        public Task Retire()
        {
            // The exchange makes retirement one-shot. Explicit calls and the finalizer may all
            // arrive, but only the first gets the handle; later calls get a completed task and
            // touch no registry.
            var pointer = Interlocked.Exchange(ref _handle, 0);
            if (pointer == 0) return Task.CompletedTask;
            Retirement? retirement;
            lock (RetirementLock)
            {
                // The destroy is registered before it is scheduled, so WorkOf already reports it
                // when Retire returns.
                if (!Retiring.TryGetValue(_device, out retirement))
                    Retiring.Add(_device, retirement = new Retirement());
                retirement.Count++;
            }
            GC.SuppressFinalize(this);
            // The destroy runs on a pool thread, which keeps native shutdown off the caller's
            // thread.
            return Task.Run(() =>
            {
                try { Api.Destroy(pointer); }
                finally
                {
                    lock (RetirementLock)
                    {
                        // The count is decremented even if Destroy throws. The last destroy for
                        // the device removes the entry and completes Drained.
                        var remaining = --retirement.Count;
                        if (remaining == 0) { Retiring.Remove(_device); retirement.Drained.TrySetResult(); }
                    }
                }
            });
        }

        /// <summary>
        /// Runs only for a lease that was never retired, and schedules its destroy the same way an
        /// explicit Retire does.
        /// </summary>
        ~NativeLease()
            => Retire();
    }

    /// <summary>Validates one embedded bridge before LoadLibraryExW can identify a DLL path.</summary>
    private sealed class Api
    {
        /// <summary>
        /// Set at most once, under LoadLock. Whichever is set first stays for the process's
        /// lifetime, so a failed load is never retried.
        /// </summary>
        private static Api? _loaded;
        private static string? _loadFailure;
        private static readonly object LoadLock = new();
        [DllImport("kernel32", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint LoadLibraryEx(string path, nint file, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate uint VersionFn();
        /// <summary>
        /// The return value is read as zero on success, and the reason buffer is decoded as
        /// NUL-terminated UTF-8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int CreateFn(
            nint device, int iw, int ih, int ow, int oh, out nint handle, byte* reason, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int ScaleFn(
            nint handle, nint source, out nint output, byte* reason, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DestroyFn(nint handle);
        private const uint SafeSearch = 0x00000800 | 0x00000100;
        private const string DllName = "GalneviaVideoAmf.dll";
        /// <summary>
        /// Bridge messages are cut at this many bytes.
        /// </summary>
        private const int ReasonCapacity = 512;
        private readonly CreateFn _create;
        private readonly ScaleFn _scale;
        private readonly DestroyFn _destroy;

        private Api(nint module)
        {
            // NativeLibrary.GetExport throws when an export is missing, so a bridge without one
            // fails construction and ends in TryGet's catch.
            T GetExport<T>(string name) where T : Delegate
                => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));

            // The version is checked before the other exports are bound. Only 1 is accepted,
            // matching the manifest's abi field.
            if (GetExport<VersionFn>("fv_amf_abi_version")() != 1)
                throw new InvalidDataException("The AMF bridge ABI does not match this client.");
            _create = GetExport<CreateFn>("fv_amf_create");
            _scale = GetExport<ScaleFn>("fv_amf_scale");
            _destroy = GetExport<DestroyFn>("fv_amf_destroy");
        }

        /// <summary>Provides one lazily validated owner for every AMF renderer in the process.</summary>
        public static bool TryGet(out Api? api, out string reason)
        {
            lock (LoadLock)
            {
                if (_loaded is null && _loadFailure is null)
                {
                    try
                    {
                        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
                            throw new PlatformNotSupportedException("The AMF bridge supports Windows x64 only.");
                        // Extract has already checked the embedded bytes and the cached copy; the
                        // file is opened again here.
                        var (path, expected, size) = Extract(typeof(AmfVideoScaler).Assembly);
                        // The file is hashed again and held open with read-only sharing while
                        // LoadLibraryEx runs, so no writer can open it between this check and the
                        // load.
                        using var verified = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        if (verified.Length != size || !string.Equals(
                            Convert.ToHexString(SHA256.HashData(verified)), expected, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("The cached AMF bridge failed final SHA-256 verification.");
                        var module = LoadLibraryEx(path, 0, SafeSearch);
                        if (module == 0)
                            throw new IOException($"The AMF bridge could not be loaded (Windows error {Marshal.GetLastWin32Error()}).");
                        // The constructor can throw on an ABI mismatch or a missing export; that
                        // exception is stored as the load failure.
                        _loaded = new Api(module);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { _loadFailure = ex.Message; }
                }
                // Every call returns the cached outcome.
                api = _loaded;
                reason = _loadFailure ?? string.Empty;
                return api is not null;
            }
        }

        public unsafe int Create(nint device, Size input, Size output, out nint handle, out string reason)
        {
            // Zeroing the first byte makes an unwritten buffer decode as an empty string. The
            // bridge's return value is passed back unchanged.
            var buffer = stackalloc byte[ReasonCapacity]; *buffer = 0;
            var result = _create(device, input.Width, input.Height, output.Width, output.Height,
                out handle, buffer, ReasonCapacity);
            reason = Encoding.UTF8.GetString(new ReadOnlySpan<byte>(buffer, ReasonCapacity)[..Length(buffer)]);
            return result;
        }

        public unsafe int Scale(nint handle, nint input, out nint output, out string reason)
        {
            var buffer = stackalloc byte[ReasonCapacity]; *buffer = 0;
            // Same buffer handling as Create.
            var result = _scale(handle, input, out output, buffer, ReasonCapacity);
            reason = Encoding.UTF8.GetString(new ReadOnlySpan<byte>(buffer, ReasonCapacity)[..Length(buffer)]);
            return result;
        }

        public void Destroy(nint handle) => _destroy(handle);

        private static unsafe int Length(byte* buffer)
        {
            // Counts bytes up to the first NUL, capped at 512, so an unterminated buffer decodes
            // all 512 bytes.
            var length = 0; while (length < ReasonCapacity && buffer[length] != 0) length++;
            return length;
        }

        /// <summary>Validates the JSON/binary pair and extracts only the expected DLL.</summary>
        private static (string Path, string Sha256, int Size) Extract(
            Assembly assembly, string? cacheRoot = null)
        {
            using var manifestStream = assembly.GetManifestResourceStream("Galnevia.VideoAmf.json")
                ?? throw new FileNotFoundException("This client does not carry the AMF bridge manifest.");
            using var manifest = JsonDocument.Parse(manifestStream);
            var root = manifest.RootElement;
            var expected = root.GetProperty("sha256").GetString() ?? string.Empty;
            // The manifest must state ABI 1, win-x64, this DLL name, and a 64-character hex
            // SHA-256. Anything else stops the load before the DLL resource is read.
            if (root.GetProperty("abi").GetInt32() != 1
                || root.GetProperty("target").GetString() != "win-x64"
                || root.GetProperty("file").GetString() != DllName
                || expected.Length != 64 || expected.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("The embedded AMF bridge manifest is invalid.");
            bool Matches(Stream stream)
                => string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected,
                    StringComparison.OrdinalIgnoreCase);

            using var nativeStream = assembly.GetManifestResourceStream("Galnevia.VideoAmf.dll")
                ?? throw new FileNotFoundException("This client does not carry the AMF bridge.");
            using var nativeBytes = new MemoryStream();
            nativeStream.CopyTo(nativeBytes);
            var bytes = nativeBytes.ToArray();
            // The embedded bytes must match the manifest's size and hash before anything is
            // written to disk.
            if (bytes.Length != root.GetProperty("size").GetInt32()
                || !Matches(new MemoryStream(bytes, writable: false)))
                throw new InvalidDataException("The embedded AMF bridge does not match its SHA-256 record.");

            // cacheRoot redirects the cache; by default it is the local application data folder.
            var local = cacheRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local))
                throw new IOException("This account has no local application data folder for the AMF bridge.");
            // Each hash gets its own folder, so a different embedded DLL never shares a path with
            // an older cached one.
            var cacheDirectory = Path.GetFullPath(Path.Combine(
                local, "Galnevia", "video-amf", expected.ToLowerInvariant()));
            Directory.CreateDirectory(cacheDirectory);
            var path = Path.Combine(cacheDirectory, DllName);
            if (!File.Exists(path))
            {
                // The bytes go to a unique temporary file that is then moved into place, so the
                // final path never holds a partial write. If another process placed its copy
                // first, that Move error is ignored and the existing file is checked below.
                var temporary = Path.Combine(cacheDirectory, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    try { File.Move(temporary, path); }
                    catch (IOException) when (File.Exists(path)) { }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // An existing file is always hashed again. A mismatch fails the load, and the file is
            // not replaced.
            using var cached = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (cached.Length != bytes.Length || !Matches(cached))
                throw new InvalidDataException("The cached AMF bridge failed SHA-256 verification.");
            return (path, expected, bytes.Length);
        }
    }
}
