/*
 * Drives a signature capture plugin through initialize, start, capture and stop, turning the
 * plugin's asynchronous status callbacks into blocking calls. Initialize and Start each call the
 * plugin, then wait up to PluginTimeout seconds on a shared event that the status callback sets
 * when the plugin reports Initialized, Started or Error. Capture polls the plugin's state until it
 * leaves Started or REC. The preview and capture callbacks copy a bitmap into OutputImage or a
 * string into OutputData. Failures are recorded in PluginStatus rather than thrown, and Stop drops
 * the plugin reference.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.DevicePluginService
{
	/// <summary>
	/// Serves as the plugin manager for a signature device plugin.
	/// </summary>
	class Signature : DevicePluginContainer
	{
        #region Member Variables

        /// <summary>
        /// Manual-reset event shared by Initialize and Start; each resets it after waiting so that
        /// a signal from initialization cannot satisfy the later start wait.
        /// </summary>
        private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

        /// <summary>
        /// In seconds; the waits multiply it by 1000, giving 5000 ms.
        /// </summary>
        internal const int PluginTimeout = 5;

        #endregion Member Variables

        public Signature(ICaptureDevice plugin) : base(plugin)
        {

        }

        #region Public Methods

        /// <summary>
        /// Initialize the plugin.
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

                // The status delegate is attached before the plugin's Initialize call so that the
                // state reports can reach StatusDel and set the event this method waits on.
                GetPlugin.StatusDelegate = new statusDelegate(StatusDel);
                GetPlugin.Error = null;
                GetPlugin.State = Status.States.StartInitialization;

                Log.WriteInformation("Begin Initialize():getPlugin.Parameters");
                GetPlugin.Initialize(GetPlugin.Parameters);
                
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.WaitOne()");
                // Returns false if no Initialized, Started or Error report arrives within 5000 ms.
                bool initialized = _pluginStartedEvent.WaitOne(PluginTimeout*1000);
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.Reset()");
                _pluginStartedEvent.Reset();

                // A signal alone is not success, because StatusDel also signals on Error, so the
                // plugin's own state must be Initialized as well.
                if (!initialized || GetPlugin.State != Status.States.Initialized)
                {
                    Log.WriteInformation("Begin Initialize():if (!initialized || getPlugin.State != Status.States.Initialized)");
                    // Keeps an error message already reported by the plugin instead of replacing
                    // it with the generic UnableInit text.
                    if (PluginStatus.State != Status.States.Error)
                    {
                        Log.WriteInformation("Begin Initialize():PluginStatus = new Status(Status.States.Error, SR.GetString(UnableInit), null, FF)");
                        PluginStatus = new Status(Status.States.Error, SR.GetString("UnableInit"), null, "FF");
                    }
                    Log.WriteInformation("Begin Initialize():Stop()");
                    // Stop terminates the plugin and clears GetPlugin, so a later Start returns
                    // StartNoPlugin until a new plugin is supplied.
                    Stop();
                }
                else
                {
                    Log.WriteInformation("End Initialize()");
                    // Preview and capture delegates are attached only after initialization
                    // succeeds.
                    GetPlugin.PreviewResultDelegate = new previewResultDelegate(PreviewDel);
                    GetPlugin.CapturedResultDelegate = new capturedResultDelegate(CapturedDel);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an Error status, so callers must inspect PluginStatus rather
                // than expect a throw.
                PluginStatus = new Status(Status.States.Error, String.Format(SR.GetString("UnexpectedInitError"), ex.Message), ex.StackTrace, "FF");
                Log.WriteError(ex);
            }
        }

		/// <summary>
		/// Activate the plugin and content is ready to be captured.
		/// </summary>
		public override void Start()
		{
            // Cleared so that captured data from an earlier session is not returned after this
            // start.
            OutputData = null;
			try
			{
                if (GetPlugin == null)
				{
                    PluginStatus = new Status(Status.States.Error, SR.GetString("StartNoPlugin"), null, "FF");
					return;
				}
                // Start requires Initialize to have succeeded; a status of anything but
                // Initialized, including Started, is rejected.
                if (PluginStatus.State != Status.States.Initialized)
				{
                    PluginStatus = new Status(Status.States.Error, SR.GetString("NoPlugin"), null, "FF");
					return;
				}

				GetPlugin.Start();

                // Example: if no signal arrives within 5000 ms but the plugin's state already
                // reads Started, the condition below does not treat it as a failure.
                bool started = _pluginStartedEvent.WaitOne(PluginTimeout*1000);
                _pluginStartedEvent.Reset();

                // Failure is declared when no signal arrived and the plugin is still not
                // Started, or when the plugin reported an Error.
                if ((!started && GetPlugin.State != Status.States.Started) || PluginStatus.State == Status.States.Error)
                {
                    if(PluginStatus.State != Status.States.Error)
                    {
                        PluginStatus = new Status(Status.States.Error, SR.GetString("UnableInit"), null, "FF");
                    }
                    Stop();
                }
			}
			catch (Exception ex)
			{
                 PluginStatus = new Status(Status.States.Error, String.Format(SR.GetString("UnexpectedStartError"), ex.Message), ex.StackTrace, "FF");
                 Log.WriteError(ex);
			}
		}

	    /// <summary>
	    /// Capture the data.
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

                // Capture is requested with an empty parameter dictionary.
                GetPlugin.Capture(new Dictionary<string, object>());

                // Blocks the caller in 250 ms steps and returns only once the plugin moves out of
                // Started or REC, for instance to Ready or Error; the resulting image and data
                // come through CapturedDel.
                while (GetPlugin.State == Status.States.Started || GetPlugin.State == Status.States.REC)
                {
                    Thread.Sleep(250);
                }
	        }
	        catch (Exception ex)
	        {
	            PluginStatus = new Status(Status.States.Error, String.Format(SR.GetString("UnexpectedCaptError"), ex.Message), ex.StackTrace, "FF");
	        }
	    }

        /// <summary>
        /// Stop the plugin.
        /// </summary>
        public override void Stop()
	    {
	        try
	        {
	            // The plugin is stopped, terminated and released in that order; an exception from
	            // either call is only logged, and the reference is then kept.
	            if (GetPlugin != null)
	            {
                    GetPlugin.Stop();
                    GetPlugin.Terminate();
	                GetPlugin = null;
	            }
	        }
	        catch (Exception ex)
	        {
	            Log.WriteError(ex);
	        }

        }

		#endregion Public Methods

        #region Plugin Delegates

        /// <summary>
        /// The status delegate for the plugin...this will be notified when
        /// the plugin state changes and any time there are vendor-specific errors to report.
        /// </summary>
        private void StatusDel(Status status)
        {
            // Every report replaces PluginStatus, so Initialize, Start and Capture read the
            // plugin's latest state after their waits.
            PluginStatus = status;

            Log.WriteInformation("Signature Container Status: " + status.State);

            if (PluginStatus.State == Status.States.Error)
            {
                Log.WriteError("Signature Container Error: " + status.Message);
                // An Error report also wakes a waiting Initialize or Start so that it fails at
                // once instead of after the timeout.
                _pluginStartedEvent.Set();
            }
            if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
            {
                _pluginStartedEvent.Set();
            }
        }

        /// <summary>
        /// The captured delegate for the plugin...this will be notified when
        /// the plugin has captured an image the the client may want to manipulate those results 
        /// (such as save to disk etc...).
        /// </summary>
        private void CapturedDel(Result result)
        {
            Log.WriteInformation("Signature Capture Delegate");
            if (result != null && result.DataElement != null)
            {
                if (result.TypeElement == Result.DataTypes.DeviceImageInfo)
                {
                    Bitmap output = (Bitmap)result.DataElement;
                    // The bitmap is cloned so that OutputImage is a copy owned by the container,
                    // separate from the object passed by the plugin.
                    OutputImage = (Bitmap)output.Clone();
                }
                else if (result.TypeElement == Result.DataTypes.DeviceCapturedData)
                {
                    OutputData = (string)result.DataElement;
                }
            }
        }

        /// <summary>
        /// The preview delegate for the plugin...this will be notified when
        /// the plugin has set up a preview that can be displayed to the user.
        /// </summary>
        private void PreviewDel(Result result)
        {
            // Handles results the same way as CapturedDel but without logging, so each preview
            // frame overwrites OutputImage until a capture replaces it.
            if (result != null && result.DataElement != null)
            {
                if (result.TypeElement == Result.DataTypes.DeviceImageInfo)
                {
                    Bitmap output = (Bitmap)result.DataElement;
                    OutputImage = (Bitmap)output.Clone();
                }
                else if (result.TypeElement == Result.DataTypes.DeviceCapturedData)
                {
                    OutputData = (string)result.DataElement;
                }
            }
        }

        #endregion
    }
}
