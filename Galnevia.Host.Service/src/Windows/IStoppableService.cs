/*
 * State uses the same ServiceRunState as IServiceRegistrar.Query, so a caller can check it after
 * RequestStop before turning to EndProcess.
 */
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>The part of the host service that a uninstall/update stop needs: a polite
/// stop request and, if that fails within the wait, the last resort of ending the
/// process.</summary>
internal interface IStoppableService
{
    ServiceRunState State { get; }
    int RequestStop();
    bool EndProcess();
}
