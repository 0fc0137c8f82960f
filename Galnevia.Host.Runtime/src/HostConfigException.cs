namespace Galnevia.Host.Runtime;

/// <summary>The permanent files could not be read as a valid bare host.</summary>
public sealed class HostConfigException(string message, Exception? innerException = null) : Exception(message, innerException);
