/*
 * Wraps an ICaptureDevice fingerprint plugin and turns its asynchronous status reports into
 * blocking Initialize, Start and Capture calls, each bounded by a timeout. StatusDel stores each
 * report in PluginStatus and sets a shared ManualResetEvent on Initialized, Started or Error.
 * Initialize and Start wait on that event for PluginTimeout seconds. Capture also starts a
 * background task that sets the same event once the plugin leaves Started and Capturing. It then
 * waits up to a configurable capture timeout and stops the plugin if that expires. Captured
 * bitmaps are cloned into OutputImage, and preview results are ignored.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using LocalLang = Calbevex.BELVIZA.i10n.LocalLanguages.LocalLang;

namespace Calbevex.BELVIZA.DevicePluginService
{
	/// <summary>
	/// A container where the device plugin's functions are called and monitored
	/// </summary>
	class FingerprintCapture : DevicePluginContainer
	{
		/// <summary>
		/// Seconds for the Initialize and Start waits; 10 gives WaitOne 10000 ms.
		/// </summary>
		internal const int PluginTimeout = 10;

		/// <summary>
		/// Capture wait in seconds, used when the CaptureTimeout setting is missing or cannot be
		/// parsed.
		/// </summary>
		internal const int DefaultCaptureTimeout = 30;
		/// <summary>
		/// Seconds Capture waits for completion; Timeout.Infinite (-1) waits without limit, while
		/// another negative value makes WaitOne throw, which ends in the UnexpectedCaptError
		/// status.
		/// </summary>
		public int PluginCaptureTimeout { get; set; }

		public FingerprintCapture(ICaptureDevice plugin) : base(plugin)
		{

		}

		private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

		public override void Initialize()
		{
			try
			{
				// Reset on every Initialize, so a setting that cannot be parsed falls back to 30
				// rather than keeping an earlier value.
				PluginCaptureTimeout = DefaultCaptureTimeout;

				// A missing key yields null and makes int.Parse throw, as does non-numeric text;
				// both are caught below and leave the 30-second default in place.
				try
				{
					// If a personalized timeout exist
					PluginCaptureTimeout = int.Parse(ConfigurationManager.AppSettings["CaptureTimeout"]);
				}
				catch (Exception)
				{
					// continue with default
				}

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

				// Result delegates are attached only after a successful initialization.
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
			// Cleared first, so a failed Start leaves no image from an earlier capture.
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

				// Fails on a timeout while the plugin is not Started, or when the plugin reported an Error.
				if ((!started && GetPlugin.State != Status.States.Started) || PluginStatus.State == Status.States.Error)
				{
					if (PluginStatus.State != Status.States.Error)
					{
						PluginStatus = new Status(Status.States.Error, 
							SR.GetString("UnableInit"), null, "FF");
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

				// Unlike Start's single-state check, a plugin that reported StandBy may capture as
				// well as one that reported Started.
				if (PluginStatus.State != Status.States.Started && PluginStatus.State != Status.States.StandBy)
				{
					PluginStatus = new Status(Status.States.Error, SR.GetString("CaptNotStarted"), null, "FF");
					return;
				}

                GetPlugin.Capture(new Dictionary<string, object>());

				// Await on Task to detect capture completion/failure
                Action task = () =>
                {
                    while (GetPlugin.State == Status.States.Started || GetPlugin.State == Status.States.Capturing)
                    {
                        Thread.Sleep(100);
                    }
                    _pluginStartedEvent.Set();
                };
                Task.Run(task);

                // WaitOne
                bool started = _pluginStartedEvent.WaitOne(PluginCaptureTimeout == Timeout.Infinite ? Timeout.Infinite : PluginCaptureTimeout*1000);
                // Reset so that the next wait on the shared event does not return on this signal.
                _pluginStartedEvent.Reset();

                // Timeout detected
				if (!started)
				{
					// Stop runs first and the timeout status is written after it, so this status
					// replaces any report StatusDel stored while the plugin was stopping.
					Stop();
					PluginStatus = new Status(Status.States.Error, LocalLang.FingerTimeout, null, "FF");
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
			Log.WriteInformation("FingerprintCapture Container Status: " + status.State.ToString());
			if (PluginStatus.State == Status.States.Error)
			{
				Log.WriteError("FingerprintCapture Container Error: " + status.Message);
				_pluginStartedEvent.Set();
			}
			if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
			{
				_pluginStartedEvent.Set();
			}
		}

		private void CapturedDel(Result result)
		{
			Log.WriteInformation("FingerprintCapture Capture Delegate");

			// The bitmap is cloned, so OutputImage holds a copy separate from the plugin's object;
			// a DataElement that is not a Bitmap makes the cast throw into the delegate's caller.
			if (result != null && result.DataElement != null)
			{
				//  return image
				Bitmap tempImage = (Bitmap)result.DataElement;
				OutputImage = (Bitmap)tempImage.Clone();
			}
		}

		/// <summary>
		/// Preview frames are received but discarded, so OutputImage changes only on a captured
		/// result.
		/// </summary>
		private void PreviewDel(Result result)
		{
		}
	}
}
