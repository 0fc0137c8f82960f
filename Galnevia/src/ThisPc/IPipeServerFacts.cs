/*
 * Looks up the Windows session number and the owner's security identifier for a pipe's server end.
 */
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// Who is at the other end of a pipe, asked of Windows. What cannot be found out is null.
/// </summary>
internal interface IPipeServerFacts
{
    uint? SessionOf(SafePipeHandle pipe);
    SecurityIdentifier? OwnerOf(SafePipeHandle pipe);
}
