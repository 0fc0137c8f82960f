/*
 * Maps each action chosen for this PC onto a setup run, an update or a restart. Each await resumes
 * on the captured UI context, so the UI objects touched afterwards stay on their own thread.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup.ThisPc;

namespace Galnevia.Client;

internal sealed partial class ClientShell : ApplicationContext
{
	/// <summary>
	/// Carries out what was chosen on the strip about this PC: preparing it, taking that away again,
	/// updating it or restarting it.
	/// </summary>
	private async Task OnThisPcActionAsync(ThisPcAction action)
	{
		UiThread.Ensure();
		switch (action)
		{
			// Install, repair and enable share one path: a setup run without removal. Any action
			// not listed here does nothing.
			case ThisPcAction.Setup:
			case ThisPcAction.Repair:
			case ThisPcAction.Enable:
				await StartSetupAsync(false).ConfigureAwait(true);
				break;
			case ThisPcAction.Restart:
				try
				{
					// With no this-PC services present, the restart is skipped without a message.
					_thisPc?.RestartPc();
				}
				catch (Exception error) when (error is Win32Exception or InvalidOperationException)
				{
					// Only these two exception types become a message on the device list; any
					// other failure propagates out of the handler.
					_devices?.SetMessage(SetupTexts.RestartFailed(error.Message), true);
				}
				break;
			case ThisPcAction.Remove:
				await StartSetupAsync(true).ConfigureAwait(true);
				break;
			case ThisPcAction.Update:
				await UpdateNowAsync().ConfigureAwait(true);
				break;
		}
	}
}
