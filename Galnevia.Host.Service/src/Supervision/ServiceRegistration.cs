namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// <param name="Name">The service name.</param>
/// <param name="DisplayName">The name shown in the services list.</param>
/// <param name="Description">The description shown in the services list.</param>
/// <param name="ExecutablePath">The image the service runs.</param>
/// <param name="Arguments">The arguments after the image.</param>
/// </summary>
public sealed record ServiceRegistration(
    string Name,
    string DisplayName,
    string Description,
    string ExecutablePath,
    IReadOnlyList<string> Arguments);
