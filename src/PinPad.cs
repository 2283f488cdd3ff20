/*
 * Wraps an ICaptureDevice plugin and turns its asynchronous status reports into blocking
 * Initialize, Start and Capture calls. StatusDel stores each report in PluginStatus and sets a
 * shared ManualResetEvent on Initialized, Started or Error. Initialize and Start wait on that
 * event for up to PluginTimeout seconds before resetting it. Capture has no timeout and polls
 * until the plugin leaves Started and Capturing. The captured DataElement is stored as-is in
 * OutputData rather than as an image, and preview results are ignored.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calbevex.BELVIZA.DevicePluginService
{
	/// <summary>
	/// A container where the device plugin's functions are called and monitored
	/// </summary>
	class PinPad : DevicePluginContainer
	{
		/// <summary>
		/// Seconds for the Initialize and Start waits; 30 gives WaitOne 30000 ms.
		/// </summary>
		internal const int PluginTimeout = 30;

		public PinPad(ICaptureDevice plugin) : base(plugin)
		{

		}

		/// <summary>
		/// Set by StatusDel and reset after each wait, so a signal from initialization cannot end
		/// the Start wait at once.
		/// </summary>
		private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

		public override void Initialize()
		{
			try
			{
				Log.WriteInformation("Begin Initialize()");
				if (GetPlugin == null)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("NoPlugin"), null, "FF");
					return;
				}

				// Attached before the plugin's Initialize so that a report raised during
				// initialization reaches StatusDel and releases the wait.
				GetPlugin.StatusDelegate = StatusDel;
				GetPlugin.Error = null;
				GetPlugin.State = Status.States.Initializing;

				Log.WriteInformation("Begin Initialize():getPlugin.Parameters");

				GetPlugin.Initialize(GetPlugin.Parameters);
				Log.WriteInformation("Begin Initialize():_pluginStartedEvent.WaitOne()");

				bool initialized = _pluginStartedEvent.WaitOne(PluginTimeout*1000);
				Log.WriteInformation("Begin Initialize():_pluginStartedEvent.Reset()");

				_pluginStartedEvent.Reset();

				// An Error report also sets the event, so the plugin's State is checked too; an
				// Error status that is already stored keeps the plugin's own message.
				if (!initialized || GetPlugin.State != Status.States.Initialized)
				{
					Log.WriteInformation("Begin Initialize():if (!initialized || getPlugin.State != Status.States.Initialized)");
					if (PluginStatus.State != Status.States.Error)
					{
						Log.WriteInformation("Begin Initialize():PluginStatus = new Status(Status.States.Error, SR.GetString(UnableInit), null, FF)");
						PluginStatus = new Status(Status.States.Error, SR.GetString("UnableInit"), null, "FF");
					}
					Log.WriteInformation("Begin Initialize():Stop()");
					Stop();
					return;
				}

				Log.WriteInformation("End Initialize()");

				// Result delegates are attached only after a successful initialization, so a
				// failed plugin never writes OutputData.
				GetPlugin.PreviewResultDelegate = PreviewDel;
				GetPlugin.CapturedResultDelegate = CapturedDel;
			}
			catch (Exception ex)
			{
				PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedInitError"), ex.Message), ex.StackTrace, "FF");
				Log.WriteError(ex);
			}
		}

		public override void Start()
		{
			// Cleared before the checks, so even a failed Start leaves no data from an earlier
			// capture readable.
			OutputData = null;

			try
			{
				if (GetPlugin == null)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("StartNoPlugin"), null, "FF");
					return;
				}

				if (PluginStatus.State != Status.States.Initialized)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("NoPlugin"), null, "FF");
					return;
				}

				GetPlugin.Start();

				bool started = _pluginStartedEvent.WaitOne(PluginTimeout*1000);
				_pluginStartedEvent.Reset();

				// Fails on a timeout while the plugin is not Started, or when the plugin reported an Error.
				if ((!started && GetPlugin.State != Status.States.Started) || PluginStatus.State == Status.States.Error)
				{
					if (PluginStatus.State != Status.States.Error)
					{
						PluginStatus = new Status(Status.States.Error, SR.GetString("UnableInit"), null, "FF");
					}
					Stop();
					return;
				}
			}
			catch (Exception ex)
			{
				PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedStartError"), ex.Message), ex.StackTrace, "FF");
				Log.WriteError(ex);
			}
		}

		public override void Capture()
		{
			try
			{
				if (GetPlugin == null)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("CaptNoPlugin"), null, "FF");
					return;
				}

				if (PluginStatus.State != Status.States.Started)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("CaptNotStarted"), null, "FF");
					return;
				}

				GetPlugin.Capture(new Dictionary<string, object>());

				// Waiting while State is still Started covers the time before the plugin switches
				// to Capturing, which a Capturing-only check would skip. With no limit, Capture
				// blocks until the plugin reaches another state, checking every 250 ms.
				while (GetPlugin.State == Status.States.Started || GetPlugin.State == Status.States.Capturing)
				{
					Thread.Sleep(250);
				}
			}
			catch (Exception ex)
			{
				PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedCaptError"), ex.Message), ex.StackTrace, "FF");
			}
		}

		public override void Stop()
		{
			try
			{
				if (GetPlugin != null)
				{
					GetPlugin.Stop();
					GetPlugin.Terminate();
					// After this, Initialize, Start and Capture take their missing-plugin
					// branches.
					GetPlugin = null;
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex);
			}
		}

		/// <summary>
		/// Every report overwrites PluginStatus, which the state checks in Start and Capture read.
		/// </summary>
		private void StatusDel(Status status)
		{
			PluginStatus = status;
			Log.WriteInformation("PinPad Container Status: " + status.State.ToString());
			if (PluginStatus.State == Status.States.Error)
			{
				Log.WriteError("PinPad Container Error: " + status.Message);
				_pluginStartedEvent.Set();
			}
			if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
			{
				_pluginStartedEvent.Set();
			}
		}

		private void CapturedDel(Result result)
		{
			Log.WriteInformation("PinPad Capture Delegate");

			// DataElement is stored as the same object the plugin passed, with no cast or clone,
			// so a result of any type is accepted.
			if (result != null && result.DataElement != null)
			{
				OutputData = result.DataElement;
			}
		}

		/// <summary>
		/// Preview results are discarded, so OutputData changes only on a captured result.
		/// </summary>
		private void PreviewDel(Result result)
		{
		}
	}
}
