/*
 * Progress goes through Apply, and each outcome has its own Show method. IsDisposed lets a caller
 * check the window before using it.
 */
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// What the setup window shows, kept behind an interface so it can be tested without
/// opening it.
/// </summary>
internal interface ISetupView
{
    bool IsDisposed { get; }
    void Apply(SetupProgress progress);
    void ShowCommitted();
    void ShowWaitingForTheServer();
    void ShowSuccess(string text, ThisPcKind kind);
    void ShowFailure(string text);
    void Close();
}
