/*
 * Offers the same file operations as the camera component, plus reading, registering by DLL path
 * and unregistering the sign-in component. Register returns nothing, unlike Unregister.
 */
namespace Galnevia.Host.Service.Windows;

public interface ISignInComponentSystem
{
    string ProgramFilesDirectory { get; }
    bool FileExists(string path);
    bool SameContent(string firstPath, string secondPath);
    string CopyFile(string sourcePath, string destinationPath);
    IReadOnlyList<string> LeftoverFiles(string path);
    void DeleteFile(string path);
    bool DeleteEmptyDirectory(string path);
    SignInRegistration ReadRegistration();
    void Register(string dllPath);
    bool Unregister();
}
