/*
 * Makes the connection a planned connect asked for: one attempt at a time, in a connecting window
 * whose Cancel gives it up. The remote PC of the account is brought to the newest build first
 * when it can be; the devices of this PC the person lends are made; the session is connected with
 * this PC's clipboard and keyboard layouts; Windows on the PC is signed in to with the login kept
 * for it. The session's controller then opens the windows and reports the end through
 * OnSessionFinished. A server that asks for a newer build is answered by OnUpdateRequired; any
 * other failure is said above the list.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

internal sealed partial class ClientShell
{
    /// <summary>Connects to <paramref name="device"/> on <paramref name="plan"/>, lending <paramref name="devices"/>.</summary>
    private async Task ConnectToAsync(DeviceRow device, ConnectPlan plan, DeviceChoices devices, OpenModeOffer offer)
    {
        UiThread.Ensure();
        var list = _devices;
        var server = _serverUrl;
        var tokens = _tokens;
        if (list is null || list.IsDisposed || server is null || tokens is null || _session is not null || _connectCancellation is not null)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _connectCancellation = cancellation;
        // No update is offered on the strip while a connection is made.
        OfferUpdateOnStrip();
        var token = cancellation.Token;
        var choices = _settings.ChoicesFor(device.Id);
        var clipboard = choices.Clipboard ? Clipboard() : null;
        var keyboard = _options.ShowWindows ? new WindowsKeyboardLayoutSource() : null;
        var progress = new ConnectingForm(device.Name);
        progress.CancelRequested += (_, _) =>
        {
            _log.LogInformation("The connection to {Device} is cancelled", device.Name);
            cancellation.Cancel();
        };
        if (_options.ShowWindows)
        {
            progress.Show(list);
        }
        else
        {
            _ = progress.Handle;
        }

        FrameRouter? frames = new();
        LentDevices? lent = null;
        CoreClientSession? session = null;
        try
        {
            _log.LogInformation("Connecting to {Device} ({DeviceId}): {Mode}, {Monitors} monitor(s), offer {Offer}",
                device.Name, device.Id, plan.Mode, plan.Layout.Count, offer);

            // Only a PC of the account can be asked to update; one added by number is connected to as it is.
            if (!device.Added)
            {
                await UpdateRemoteHostAsync(device, progress, token).ConfigureAwait(true);
            }

            if (devices.PlaySound || devices.UseMicrophone || devices.Camera is not null || devices.Printers.Count > 0)
            {
                progress.Show(new Shell.WaitingState(Shell.WaitingStage.GettingDevicesReady, Shell.WaitingTexts.GettingDevicesReady));
                lent = LentDevices.Create(devices, SystemDeviceMaker.Instance);
                var ui = UiThread.Ensure();
                lent.CameraModesRead += (cameraId, modes) => ui.Post(_ => RememberCameraModes(cameraId, modes), null);
                foreach (var problem in lent.Problems)
                {
                    _log.LogWarning("A device of this PC is not lent: {Problem}", problem);
                }
            }

            progress.ShowConnecting();
            session = await CoreClientSession.ConnectAsync(server, tokens, _identity, ClientName, device.Id, plan, frames, token,
                SessionOptionsFor(plan), lent?.Options, clipboard, _thisPc?.ThisPcDeviceId, keyboard).ConfigureAwait(true);
            _log.LogInformation("Connected to {Device} over {Path}, session {SessionId}", device.Name, session.Path, session.SessionId);

            await SignInToWindowsAsync(device, session, progress, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            if (_shutDown || !ReferenceEquals(list, _devices))
            {
                throw new OperationCanceledException(token);
            }

            // Kept for a return: frames and lent are let go of below, once the controller owns them.
            var (sink, lends) = (frames, lent);
            var controller = new SessionController(session, frames, plan, device.Name, new SessionControllerOptions
            {
                Upscaler = VideoUpscalerChoices.Parse(_settings.VideoUpscaler),
                VideoLog = _videoLog,
                KeyboardLayouts = keyboard,
                Target = device.Name,
                Devices = lent,
                ShowWindows = _options.ShowWindows,
                // A session the host moves is connected again on the same plan, as Galnevia's ConnectShell brings one back.
                ComeBack = async (move, cancellationToken) => new SessionReturned(await SessionReturn.ConnectAsync(move,
                    attempt => CoreClientSession.ConnectAsync(server, tokens, _identity, ClientName, device.Id, plan, sink, attempt,
                        SessionOptionsFor(plan), lends?.Options, clipboard, _thisPc?.ThisPcDeviceId, keyboard),
                    TimeProvider.System, cancellationToken).ConfigureAwait(false), lends),
            });
            controller.Finished += OnSessionFinished;
            _session = controller;
            _sessionDevice = device;
            _sessionPlan = plan;
            _sessionShared = SharedWith(lent is null ? null : devices, clipboard is not null);
            _diagnostics.InSession = true;
            // The card stays what it is while the session runs, and Wi-Fi scans stay quiet.
            _graphicsHold = GraphicsDevice.Shared.Hold();
            NoteDecoderCard(GraphicsDevice.Shared.Current);
            _wifi = WifiForSession.Quiet(_networkLog);
            // The controller owns the session, the frames and the lent devices from here.
            session = null;
            frames = null;
            lent = null;
            list.StopAutoRefresh();
            list.SetMessage(null);
            controller.Start();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested || _shutDown)
        {
            _log.LogInformation("The connection to {Device} was given up", device.Name);
        }
        catch (ClientSignalingException error) when (error.UpdateRequired is { } requirement)
        {
            OnUpdateRequired(requirement, device);
            if (!_shutDown && !list.IsDisposed)
            {
                list.SetMessage(SessionTexts.ConnectFailure(error), true);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log.LogWarning("Connecting to {Device} ({DeviceId}) failed: {Reason}", device.Name, device.Id, error.Message);
            if (!_shutDown && !list.IsDisposed)
            {
                list.SetMessage(SessionTexts.ConnectFailure(error), true);
            }
        }
        finally
        {
            _connectCancellation = null;
            progress.CloseNow();
            progress.Dispose();
            // What was made for a connection that did not become a session is let go of.
            if (session is not null)
            {
                var unused = session;
                _ = Task.Run(async () => await unused.DisposeAsync().ConfigureAwait(false));
            }
            lent?.Dispose();
            frames?.Dispose();
            if (_session is null)
            {
                LetGoOfSessionHolds();
                OfferUpdateOnStrip();
            }
        }
    }
}
