/*
 * Holds a PC's SSH bindings and pending SSH detachments as settable lists.
 */
using System.Collections.Concurrent;
using System.Web;

using Galnevia.Protocol;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core.Ssh;

public interface ISshPcRecords
{
    List<SshBinding> Ssh { get; set; }

    List<SshPendingDetach> SshDetach { get; set; }
}
