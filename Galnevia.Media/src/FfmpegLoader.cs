/*
 * Binds FFmpeg's native libraries once per process under one lock. Load first checks on disk that
 * every library exists under its expected major-version file name. It then binds them and compares
 * the versions the loaded code reports. Only after that does it install the log callback and
 * record the version string and directory. IsLoaded turns true only at that last step, so any
 * failure leaves the loader unloaded and throws FfmpegLoadException naming the directory.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// Binds the shared FFmpeg libraries once per process, after checking that the
/// directory holds the expected major versions.
/// </summary>
public static class FfmpegLoader
{
    static readonly object Gate = new();
    /// <summary>
    /// The order in which InspectDirectory checks and reports missing files.
    /// </summary>
    static readonly string[] RequiredLibraries = { "avutil", "swresample", "avcodec", "swscale" };
    static string? _loadedDirectory;
    static string? _version;

    /// <summary>The per-platform libraries the build stages, next to the assemblies.</summary>
    public static string DefaultDirectory =>
        Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    /// <summary>
    /// Written only at the end of a successful Load and never cleared, so once true it stays true
    /// for the process.
    /// </summary>
    public static bool IsLoaded => Volatile.Read(ref _loadedDirectory) is not null;
    public static string? LoadedDirectory => Volatile.Read(ref _loadedDirectory);
    public static string? Version => Volatile.Read(ref _version);

    /// <summary>
    /// Binds FFmpeg once. <paramref name="directory"/> holds avutil, swresample,
    /// avcodec and swscale (<see cref="DefaultDirectory"/> when omitted). Loading
    /// from another directory afterwards fails instead of silently using two
    /// different FFmpeg builds.
    /// </summary>
    /// <exception cref="FfmpegLoadException">FFmpeg is absent, has the wrong version or cannot be bound.</exception>
    public static void Load(string? directory = null)
    {
        // True when no directory was passed; such a call uses the default directory and, once
        // FFmpeg is loaded, accepts whichever directory that was.
        var requested = string.IsNullOrWhiteSpace(directory);
        var path = Path.GetFullPath(requested ? DefaultDirectory : directory!);

        lock (Gate)
        {
            if (_loadedDirectory is not null)
            {
                // Only an explicit directory is compared, after trimming a trailing separator and
                // ignoring case on Windows, so 'C:\ff\' and 'c:\FF' count as the same there.
                if (!requested && !SamePath(_loadedDirectory, path))
                    throw new FfmpegLoadException(
                        $"FFmpeg is already loaded from '{_loadedDirectory}' and cannot be loaded again from '{path}'.");
                return;
            }

            // Checked before binding so the error lists every missing library instead of one
            // native load failure.
            if (InspectDirectory(path) is { } problem)
                throw new FfmpegLoadException(problem);

            try
            {
                ffmpeg.RootPath = path;
                DynamicallyLoadedBindings.Initialize();
                // Files with the right names can still hold another build, so the versions
                // reported by the bound code are checked too.
                problem = CheckLoadedVersions(path);
            }
            catch (Exception failure) when (failure is not FfmpegLoadException)
            {
                // Native load failures gain the directory in their message; an FfmpegLoadException
                // raised inside passes through unchanged.
                throw new FfmpegLoadException(
                    $"FFmpeg could not be loaded from '{path}': {failure.Message}", failure);
            }

            if (problem is not null)
                throw new FfmpegLoadException(problem);

            FfmpegLog.Install();
            _version = SafeVersion();
            _loadedDirectory = path;
        }
    }

    /// <summary>Why <paramref name="directory"/> is not a usable FFmpeg home, or null when it is.</summary>
    internal static string? InspectDirectory(string directory)
    {
        if (!Directory.Exists(directory))
            return $"The FFmpeg directory '{directory}' does not exist. Galnevia needs the FFmpeg {ExpectedRelease} shared " +
                   "libraries there (the build copies them from third_party\\ffmpeg\\bin into <output>\\ffmpeg; on macOS from " +
                   "third_party/ffmpeg/mac-arm64 into <output>/ffmpeg, where tools/fetch-ffmpeg.sh puts them).";

        // Look for all four libraries up front so the message names every missing one.
        var missing = new List<string>();
        var otherMajors = new List<string>();
        foreach (var library in RequiredLibraries)
        {
            // For major N, avcodec is looked for as avcodec-N.dll on Windows, libavcodec.N.dylib
            // on macOS and libavcodec.so.N elsewhere.
            var expected = LibraryFileName(library, ffmpeg.LibraryVersionMap[library]);
            if (File.Exists(Path.Combine(directory, expected))) continue;
            missing.Add(expected);
            // Look-alike files are gathered only for a missing library, so the message can say
            // that a different FFmpeg major is present.
            otherMajors.AddRange(FindOtherMajors(directory, library, expected));
        }

        if (missing.Count == 0) return null;

        var message = new System.Text.StringBuilder();
        message.Append($"FFmpeg libraries not found in '{directory}': missing {string.Join(", ", missing)}. ");
        message.Append($"Galnevia needs the FFmpeg {ExpectedRelease} shared libraries (avcodec {ffmpeg.LibraryVersionMap["avcodec"]}). ");
        if (otherMajors.Count > 0)
            message.Append($"Found {string.Join(", ", otherMajors)}, which belong to a different FFmpeg major version. ");
        message.Append("Copy the matching 'bin' folder of the FFmpeg build into that directory.");
        return message.ToString();
    }

    static string? CheckLoadedVersions(string directory) =>
        CompareVersions(directory, new Dictionary<string, uint>
        {
            ["avutil"] = ffmpeg.avutil_version(),
            ["avcodec"] = ffmpeg.avcodec_version(),
            ["swscale"] = ffmpeg.swscale_version(),
            ["swresample"] = ffmpeg.swresample_version(),
        });

    /// <summary>Why the runtime versions of avutil/avcodec/swscale/swresample do not match, or null when they do.</summary>
    internal static string? CompareVersions(string directory, IReadOnlyDictionary<string, uint> actual)
    {
        foreach (var (library, version) in actual)
        {
            // FFmpeg packs a version as major<<16 | minor<<8 | micro, so 0x3E0105 reads as 62.1.5;
            // the first library whose major differs ends the check.
            var major = (int)version >>> 16;
            var expected = ffmpeg.LibraryVersionMap[library];
            if (major != expected)
                return $"The FFmpeg libraries in '{directory}' have the wrong major version: " +
                       $"{library} is {major}.{(version >> 8) & 0xff}.{version & 0xff}, this build needs {library} {expected} (FFmpeg {ExpectedRelease}).";
        }
        return null;
    }

    static string ExpectedRelease => "7.1";

    static string? SafeVersion()
    {
        try { return ffmpeg.av_version_info(); }
        catch (Exception) { return null; }
    }

    /// <summary>Files in <paramref name="directory"/> that look like <paramref name="library"/> but are not <paramref name="expected"/>.</summary>
    static IEnumerable<string> FindOtherMajors(string directory, string library, string expected)
    {
        // Matches any major of the library, such as avutil-59.dll or libavutil.so.60, so a wrong
        // version shows up by name in the message.
        var pattern = OperatingSystem.IsWindows() ? $"{library}-*.dll" : $"lib{library}*";
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(directory, pattern).Select(Path.GetFileName).OfType<string>(); }
        catch (IOException) { yield break; }
        foreach (var name in files)
            if (!string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) yield return name;
    }

    internal static string LibraryFileName(string library, int major) =>
        LibraryFileName(library, major,
            OperatingSystem.IsWindows() ? OSPlatform.Windows :
            OperatingSystem.IsMacOS() ? OSPlatform.OSX : OSPlatform.Linux);

    /// <summary>
    /// Any platform other than Windows or macOS gets the Linux .so naming.
    /// </summary>
    internal static string LibraryFileName(string library, int major, OSPlatform system)
    {
        if (system == OSPlatform.Windows) return $"{library}-{major}.dll";
        if (system == OSPlatform.OSX) return $"lib{library}.{major}.dylib";
        return $"lib{library}.so.{major}";
    }

    static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
