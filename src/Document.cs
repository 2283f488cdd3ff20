/*
 * Wraps an ICaptureDevice plugin for document capture and turns its asynchronous status reports
 * into blocking Initialize, Start and Capture calls. StatusDel stores each report in PluginStatus
 * and sets a shared ManualResetEvent on Initialized, Started or Error. Initialize and Start wait
 * on that event for at most PluginTimeout seconds and reset it afterwards. Calls must follow that
 * order, since Start needs PluginStatus Initialized and Capture needs Started. Captured and
 * preview bitmaps arrive through delegates that clone them into OutputImage, and each failure
 * after a plugin call ends in Stop, which releases the plugin.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Calbevex.BELVIZA.DevicePluginService
{
	/// <summary>
	/// A container where the device plugin's functions are called and monitored
	/// </summary>
	class Document : DevicePluginContainer
	{
		/// <summary>
		/// Seconds to wait for an Initialized, Started or Error report; WaitOne receives it times
		/// 1000, so 5 becomes 5000 ms.
		/// </summary>
		internal const int PluginTimeout = 5;

		public Document(ICaptureDevice plugin) : base(plugin)
		{

		}

		/// <summary>
		/// Shared by Initialize and Start: StatusDel sets it, and each wait resets it so a signal
		/// left from one phase cannot end the next wait at once.
		/// </summary>
		private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

		/// <summary>
		/// Initialize the plugin
		/// </summary>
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

				// The status delegate is attached before the plugin's Initialize so that a report
				// raised during initialization reaches StatusDel and releases the wait below.
				GetPlugin.StatusDelegate = StatusDel;
				GetPlugin.Error = null;
				GetPlugin.State = Status.States.Initializing;

				Log.WriteInformation("Begin Initialize():getPlugin.Parameters");

				GetPlugin.Initialize(GetPlugin.Parameters);
				Log.WriteInformation("Begin Initialize():_pluginStartedEvent.WaitOne()");

				bool initialized = _pluginStartedEvent.WaitOne(PluginTimeout*1000);
				Log.WriteInformation("Begin Initialize():_pluginStartedEvent.Reset()");

				_pluginStartedEvent.Reset();

				// The plugin's own State is checked as well as the signal, because an Error report
				// also sets the event, so a true initialized alone does not mean success.
				if (!initialized || GetPlugin.State != Status.States.Initialized)
				{
					Log.WriteInformation("Begin Initialize():if (!initialized || getPlugin.State != Status.States.Initialized)");
					// A status that StatusDel already set to Error keeps the plugin's own message
					// instead of being replaced by the generic one.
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
				// plugin that failed to initialize never writes OutputImage or OutputData.
				GetPlugin.PreviewResultDelegate = PreviewDel;
				GetPlugin.CapturedResultDelegate = CapturedDel;
			}
			catch (Exception ex)
			{
				PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedInitError"), ex.Message), ex.StackTrace, "FF");
				Log.WriteError(ex);
			}
		}

		/// <summary>
		/// Start the plugin
		/// </summary>
		public override void Start()
		{
			// Cleared before the checks, so even a failed Start leaves no image from an earlier
			// session to be read.
			OutputImage = null;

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

				// Fails when the wait timed out and the plugin is not Started, or when the
				// signal was caused by an Error status.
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

		/// <summary>
		/// Capture image
		/// </summary>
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

				// Polls every 500 ms and returns once the plugin's State is no longer Capturing;
				// the image itself arrives through CapturedDel, not through this loop.
				while (GetPlugin.State == Status.States.Capturing)
				{
					Thread.Sleep(500);
				}
			}
			catch (Exception ex)
			{
				PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedCaptError"), ex.Message), ex.StackTrace, "FF");
			}
		}

		/// <summary>
		/// Stop the plugin
		/// </summary>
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
		/// Every report overwrites PluginStatus, so the state checks in Start and Capture always
		/// see the latest report.
		/// </summary>
		private void StatusDel(Status status)
		{
			PluginStatus = status;
			Log.WriteInformation("Document Container Status: " + status.State.ToString());
			if (PluginStatus.State == Status.States.Error)
			{
				Log.WriteError("Document Container Error: " + status.Message);
				_pluginStartedEvent.Set();
			}
			if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
			{
				_pluginStartedEvent.Set();
			}
		}

		/// <summary>
		/// Keeps Results in OutputData when present and a clone of the bitmap in OutputImage; if
		/// DataElement is not a Bitmap, the cast throws, the exception is caught and OutputImage
		/// keeps its previous value.
		/// </summary>
		private void CapturedDel(Result result)
		{
			Log.WriteInformation("Document Capture Delegate");
			if (result != null)
			{
				if (result.Results != null)
				{
					OutputData = result.Results;
				}
				try
				{
					if (result.DataElement != null)
					{
						//  return image
						Bitmap tempImage = (Bitmap)result.DataElement;
						OutputImage = (Bitmap)tempImage.Clone();
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Same clone as the captured path but without a try block, so a DataElement that is not a
		/// Bitmap throws back into the caller of the delegate; each preview frame replaces
		/// OutputImage.
		/// </summary>
		private void PreviewDel(Result result)
		{
			if (result != null && result.DataElement != null)
			{
				//  return image
				Bitmap tempImage = (Bitmap)result.DataElement;
				OutputImage = (Bitmap)tempImage.Clone();
			}
		}
	}
}
