/*
 * Gathers the file and registration operations for the virtual camera component behind one
 * interface. These cover copying and comparing files under Program Files, deleting leftovers and
 * empty folders, and registering or unregistering the camera. They also remove its devices and
 * inspect the DirectShow filter, run its registrar or delete its keys.
 */
using Galnevia.Host.Platform.Camera;

namespace Galnevia.Host.Service.Windows;

public interface ICameraComponentSystem
{
    string ProgramFilesDirectory { get; }
    bool FileExists(string path);
    bool SameContent(string firstPath, string secondPath);
    string CopyFile(string sourcePath, string destinationPath);
    IReadOnlyList<string> LeftoverFiles(string path);
    void DeleteFile(string path);
    bool DeleteEmptyDirectory(string path);
    VirtualCameraRegistrationReport InspectRegistration();
    VirtualCameraRegistrationReport Register(string dllPath);
    bool Unregister();
    CameraCleanupReport RemoveCameraDevices();
    int WindowsBuild { get; }
    DirectShowRegistrationReport InspectFilter();
    int RunRegistrar(string dllPath, bool is32Bit, bool unregister);
    bool DeleteFilterKeys();
}
