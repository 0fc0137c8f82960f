/*
 * Answers the host setup's questions about the service, the host summary, live status and the
 * display driver from values that tests set, all guarded by one lock. Inspect records each service
 * name asked about and counts it in Reads. Start and Stop change the one kept service state,
 * whatever name is passed, unless SwitchRefusal is set, in which case they throw that exception.
 * Every attempt counts in Starts or Stops, refused or not, so a test can prove that a page never
 * asked or never switched.
 */
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// A stand-in for a PC's services and its display driver, answering from what the tests say, keeping what pages ask, and counting how many times it was asked, so that no service is asked about or a switch given to one when a test says otherwise.
/// </summary>
internal sealed partial class StandInPc : IServiceInspector, IHostSummaryReader, IDisplayDeviceProbe, IServiceSwitch
{
    /// <summary>
    /// Keeps apart the threads which ask or which a test changes this from.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The state of the presenting service, which the tests change.
    /// </summary>
    private ServiceDetails _service = new(ServiceRunState.NotInstalled);

    /// <summary>
    /// The summary of the version, whether the PC is ready, and who sits in session 0, which the tests change.
    /// </summary>
    private HostSummary _summary;

    /// <summary>
    /// What the tests say comes from getting information within reach and what from the tray.
    /// </summary>
    private HostLiveStatus _live;

    /// <summary>
    /// What the tests say the host answered about the display driver.
    /// </summary>
    private DisplayDeviceStatus _display = new(DisplayDeviceState.Unknown);

    /// <summary>
    /// The names of the services which were asked about, in the order asked.
    /// </summary>
    private readonly List<string> _serviceNames = [];

    /// <summary>
    /// The number of times the host has been asked about a service.
    /// </summary>
    private int _reads;

    /// <summary>
    /// The number of times the host has been asked to turn a service on.
    /// </summary>
    private int _starts;

    /// <summary>
    /// The number of times the host has been asked to turn a service off.
    /// </summary>
    private int _stops;

    /// <summary>
    /// The state of the presenting service, which the tests change and which pages and switching read.
    /// </summary>
    public ServiceDetails Service
    {
        get
        {
            lock (_gate)
            {
                return _service;
            }
        }
        set
        {
            lock (_gate)
            {
                _service = value;
            }
        }
    }

    /// <summary>
    /// The summary of the version, whether the PC is ready, and who sits in session 0, which the tests change and which pages and switching read.
    /// </summary>
    public HostSummary Summary
    {
        get
        {
            lock (_gate)
            {
                return _summary;
            }
        }
        set
        {
            lock (_gate)
            {
                _summary = value;
            }
        }
    }

    /// <summary>
    /// What the tests say comes from getting information within reach and from the tray, which pages and switching read.
    /// </summary>
    public HostLiveStatus Live
    {
        get
        {
            lock (_gate)
            {
                return _live;
            }
        }
        set
        {
            lock (_gate)
            {
                _live = value;
            }
        }
    }

    /// <summary>
    /// What the tests say the host answered about the display driver, which pages and switching read.
    /// </summary>
    public DisplayDeviceStatus Display
    {
        get
        {
            lock (_gate)
            {
                return _display;
            }
        }
        set
        {
            lock (_gate)
            {
                _display = value;
            }
        }
    }

    /// <summary>
    /// The number of times the host has been asked something.
    /// </summary>
    public int Reads => Volatile.Read(in _reads);

    /// <summary>
    /// The number of times a test has asked the host to turn a service on, whether or not the host answered.
    /// </summary>
    public int Starts => Volatile.Read(in _starts);

    /// <summary>
    /// The number of times a test has asked the host to turn a service off, whether or not the host answered.
    /// </summary>
    public int Stops => Volatile.Read(in _stops);

    /// <summary>
    /// The names of the services which were asked about, in the order asked.
    /// </summary>
    public string[] ServiceNamesAsked
    {
        get
        {
            lock (_gate)
            {
                return _serviceNames.ToArray();
            }
        }
    }

    /// <inheritdoc />
    ServiceDetails IServiceInspector.Inspect(string name)
    {
        lock (_gate)
        {
            // The name is kept under the lock, and the count rises with an atomic increment
            // outside it. Both happen before the state is read.
            _serviceNames.Add(name);
        }
        Interlocked.Increment(ref _reads);
        // Reads through the property, so it takes the lock again and returns the state as it
        // stands at that moment.
        return Service;
    }

    /// <inheritdoc />
    HostSummary IHostSummaryReader.ReadSummary() => Summary;

    /// <inheritdoc />
    HostLiveStatus IHostSummaryReader.ReadLive() => Live;

    /// <inheritdoc />
    DisplayDeviceStatus IDisplayDeviceProbe.Query() => Display;

    /// <inheritdoc />
    void IServiceSwitch.Start(string name)
    {
        try
        {
            // A set refusal is thrown as it is, before the state changes. The finally block still
            // counts the attempt.
            if (SwitchRefusal is { } refusal)
            {
                throw refusal;
            }
            lock (_gate)
            {
                // Marks the service running with a fixed process id, whatever state it had.
                // Starting twice gives the same result.
                _service = _service with { State = ServiceRunState.Running, ProcessId = 4242 };
            }
        }
        finally
        {
            // Counted in finally, so refused and successful starts both add one.
            Interlocked.Increment(ref _starts);
        }
    }

    /// <inheritdoc />
    bool IServiceSwitch.Stop(string name, TimeSpan timeout)
    {
        try
        {
            if (SwitchRefusal is { } refusal)
            {
                throw refusal;
            }
            lock (_gate)
            {
                // Stop reports whether anything changed. A running service gives true, and a
                // second Stop gives false. The state ends Stopped with no process id either way.
                bool alreadyStopped = _service.State == ServiceRunState.Stopped;
                _service = _service with { State = ServiceRunState.Stopped, ProcessId = null };
                return !alreadyStopped;
            }
        }
        finally
        {
            // Counted in finally, like starts, so refused stops are counted too.
            Interlocked.Increment(ref _stops);
        }
    }
}
