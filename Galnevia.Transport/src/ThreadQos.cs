/*
 * Sets and reads the macOS QoS class of the calling thread through calls into libSystem. Both
 * public paths return false on other systems without touching native code. A missing library or
 * entry point becomes false instead of an exception. A caller can raise its own thread with
 * TrySetUserInteractive and then use TryGetCurrent to compare the result with the class constants.
 */
using System;
using System.Runtime.InteropServices;

namespace Galnevia.Transport;

/// <summary>Apple thread QoS classes, set and read through libSystem.</summary>
internal static partial class ThreadQos
{
    /// <summary>QOS_CLASS_USER_INTERACTIVE.</summary>
    internal const uint UserInteractive = 0x21;

    /// <summary>QOS_CLASS_USER_INITIATED.</summary>
    internal const uint UserInitiated = 0x19;

    /// <summary>QOS_CLASS_DEFAULT.</summary>
    internal const uint Default = 0x15;

    /// <summary>QOS_CLASS_UNSPECIFIED.</summary>
    internal const uint Unspecified = 0x00;

    /// <summary>
    /// An absolute path, so the library is loaded from the system location.
    /// </summary>
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    /// <summary>Sets the calling thread's QoS class (pthread_set_qos_class_self_np);
    /// zero is success, an errno value otherwise.</summary>
    [DllImport(LibSystem)]
    private static extern int pthread_set_qos_class_self_np(uint qosClass, int relativePriority);

    /// <summary>The calling thread's handle (pthread_self).</summary>
    [DllImport(LibSystem)]
    private static extern IntPtr pthread_self();

    /// <summary>Reads a thread's QoS class (pthread_get_qos_class_np); zero
    /// is success.</summary>
    [LibraryImport(LibSystem)]
    private static partial int pthread_get_qos_class_np(
        IntPtr thread, out uint qosClass, out int relativePriority);

    /// <summary>Pins the calling thread to user-interactive QoS. macOS only;
    /// false elsewhere.</summary>
    public static bool TrySetUserInteractive() =>
        TrySetUserInteractive(out _);

    /// <summary>As <see cref="TrySetUserInteractive()"/>, with the pthread
    /// error code (zero is success, -1 when the library is missing).</summary>
    public static bool TrySetUserInteractive(out int error)
    {
        // On a non-macOS system false comes back with error 0, which keeps that case apart from
        // the -1 of a missing library.
        error = 0;
        // The check comes before the call, so the import is never resolved on other systems.
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        try
        {
            // A relative priority of 0 requests no offset within the class.
            error = pthread_set_qos_class_self_np(UserInteractive, 0);
            return error == 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Errno values are positive, so -1 cannot be mistaken for a pthread error.
            error = -1;
            return false;
        }
    }

    /// <summary>The calling thread's QoS class. macOS only; false elsewhere or
    /// on failure.</summary>
    internal static bool TryGetCurrent(out uint qosClass, out int relativePriority)
    {
        // Zeroing first means any failure reports a class equal to Unspecified.
        qosClass = 0;
        relativePriority = 0;
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        try
        {
            // pthread_self supplies the current thread's handle, so only the calling thread is
            // ever read.
            return pthread_get_qos_class_np(pthread_self(), out qosClass, out relativePriority)
                   == 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
