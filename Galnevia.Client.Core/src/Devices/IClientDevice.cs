/*
 * Base for local devices: a display name, a Failed event carrying text, and disposal.
 */
namespace Galnevia.Client.Core.Devices;

public interface IClientDevice : IDisposable
{
    string DisplayName { get; }

    event Action<string>? Failed;
}
