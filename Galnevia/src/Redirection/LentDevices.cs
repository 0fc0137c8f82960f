/*
 * Builds the client's devices for one session from the user's choices, asking the maker for each
 * one through Make, which keeps a device that opens and turns one that throws into a DeviceProblem
 * instead of failing the whole session. The devices that open are gathered into one
 * DeviceRedirectionOptions. Each printer is wrapped in a NoticingPrinter whose notices come back
 * out through PrintNoticed, and the camera's mode callback comes back out through CameraModesRead.
 * Dispose closes everything Make kept.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;
namespace Galnevia.Client.Redirection;

/// <summary>
/// The devices made for a session, each closed when this is disposed.
/// </summary>
internal sealed class LentDevices:IDisposable
{
    /// <summary>Everything made, for closing.</summary>
    private readonly List<IClientDevice> _made=new();

    /// <summary>Each device that failed when made, for the line it shows on the summary.</summary>
    private readonly List<DeviceProblem> _problems=new();

    /// <summary>What happened to each document sent through a lent printer.</summary>
    public event Action<PrintNotice>? PrintNoticed;

    /// <summary>A camera read, with the native modes it can actually produce.</summary>
    public event Action<string,IReadOnlyList<NativeCameraMode>>? CameraModesRead;

    /// <summary>
    /// Private so that the only way to get an instance is Create, which always fills it.
    /// </summary>
    private LentDevices(){}

    /// <summary>
    /// The options the connection gets, built once from every device made; null when none was.
    /// </summary>
    public DeviceRedirectionOptions? Options{get;private set;}

    /// <summary>Each device that failed when made, for the line it shows on the summary.</summary>
    public IReadOnlyList<DeviceProblem> Problems=>_problems;

    /// <summary>
    /// Makes every chosen device, a failed one reported and the rest kept.
    /// </summary>
    public static LentDevices Create(DeviceChoices choices,IDeviceMaker maker)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(maker);
        var lent=new LentDevices();
        // The speaker is made only when sound is on. With no specific speaker chosen, the line is
        // labelled with the translated "Speakers" and the maker gets a null id.
        var speaker=choices.PlaySound?lent.Make(DeviceKind.Speaker,
            choices.Speaker?.Name??Tr.T("Speakers"),
            ()=>maker.Speaker(choices.Speaker?.Id)):null;
        var microphone=choices.UseMicrophone?lent.Make(DeviceKind.Microphone,
            choices.Microphone?.Name??Tr.T("Microphone"),
            ()=>maker.Microphone(choices.Microphone?.Id)):null;
        var chosen=choices.Camera;
        // The lambda reads CameraModesRead when the camera calls back, not when Create runs, so a
        // handler added after Create returns still hears modes read later.
        var camera=chosen is null?null:lent.Make(DeviceKind.Camera,chosen.Name,
            ()=>maker.Camera(chosen,choices.CameraModes,
                modes=>lent.CameraModesRead?.Invoke(chosen.Id,modes)));
        var printers=new List<IPrinterDevice>();
        foreach(var entry in choices.Printers)
        {
            // The wrapper is built inside Make, so a throw from maker.Printer is recorded under
            // this entry's name. What _made keeps is the wrapper, and its Dispose closes the inner
            // printer.
            var printer=lent.Make(DeviceKind.Printer,entry.Name,()=>new NoticingPrinter(
                maker.Printer(entry),lent.OnPrint));
            if(printer is not null)
                printers.Add(printer);
        }
        // Options stays null when nothing was made, either because nothing was chosen or because
        // every device failed.
        if(speaker is not null||microphone is not null||camera is not null||printers.Count>0)
            lent.Options=new DeviceRedirectionOptions
            {
                Microphone=microphone,
                Camera=camera,
                Speaker=speaker,
                Printers=printers
            };
        return lent;
    }

    public void Dispose()
    {
        // A device that throws while closing is skipped, so the devices after it in _made still
        // get closed.
        foreach(var device in _made)
            try
            {
                device.Dispose();
            }
            catch(Exception)
            {
                continue;
            }
    }

    /// <summary>
    /// Makes one device, keeping it on success and recording a failure as a problem with 
    /// its reason text rather than failing the session.
    /// </summary>
    private T? Make<T>(DeviceKind kind,string name,Func<T> make)
        where T:class,IClientDevice
    {
        // OutOfMemoryException is left out of the filter and propagates. Any other failure becomes
        // a problem line whose reason text comes from SessionDeviceTexts.ReasonOf, and null is
        // returned so the caller leaves that device out.
        try
        {
            var device=make();
            _made.Add(device);
            return device;
        }
        catch(Exception failure) when(failure is not OutOfMemoryException)
        {
            _problems.Add(new DeviceProblem(kind,name,SessionDeviceTexts.ReasonOf(failure)));
            return null;
        }
    }

    /// <summary>Reports a printer's notice to whoever listens.</summary>
    private void OnPrint(PrintNotice notice)
    {
        // Does nothing when nobody subscribed. A throw from a handler reaches
        // NoticingPrinter.Report, which swallows it.
        PrintNoticed?.Invoke(notice);
    }
}

/// <summary>What happened to one document sent through the client's printer.</summary>
internal sealed record PrintNotice(PrintNoticeKind Kind,
    string Printer,string Title,int Copies,string Reason);
