namespace Galnevia.Host.Service.Windows;

/// <summary>
///   What is registered under the current product's CLSID as the program that supplies the input
///   surface of the sign-in screen.
/// </summary>
/// <remarks>
///   The path is kept beside the flag so that a complete registration of some other file can be
///   told apart from one of the file that was installed.
/// </remarks>
/// <param name="DllPath">The DLL the registration points at, or <see langword="null"/> when there is none.</param>
/// <param name="IsComplete">
///   Whether the class names a DLL with the apartment threading model and the provider key exists.
/// </param>
public sealed record SignInRegistration(string? DllPath, bool IsComplete);
