/*
 * Wraps one push and one pop of the Objective-C runtime's autorelease pool in a ref struct, meant
 * for a using scope on the thread that pushed it.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Media.Apple;

/// <summary>
/// An autorelease pool for a managed thread that has no run loop, so the objects its
/// calls return autoreleased are released when the scope ends rather than when the
/// thread is gone.
/// </summary>
/// <remarks>
/// AVFoundation, VideoToolbox and CoreMedia hand back autoreleased objects, and a
/// managed thread runs on no NSRunLoop, so nothing drains a pool for it on its own.
///
/// Pop on the pushing thread, as autorelease pools must.
/// </remarks>
internal ref partial struct AutoreleasePool
{
    public static AutoreleasePool Push()
    {
        // Off macOS no pool is pushed and the token stays zero, which makes Dispose do nothing.
        return new AutoreleasePool
        {
            _token = OperatingSystem.IsMacOS() ? objc_autoreleasePoolPush() : 0,
        };
    }

    public void Dispose()
    {
        nint token = _token;

        if (token == 0)
        {
            return;
        }

        // The token is cleared before the pop, so a second Dispose, or one on a default instance,
        // returns without popping.
        _token = 0;

        objc_autoreleasePoolPop(token);
    }

    private nint _token;

    private const string Library = "/usr/lib/libobjc.A.dylib";

    [LibraryImport(Library)]
    private static partial nint objc_autoreleasePoolPush();

    [LibraryImport(Library)]
    private static partial void objc_autoreleasePoolPop(nint token);
}
