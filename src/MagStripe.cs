/*
 * Wraps a capture device plugin in a container that drives it through initialize, start, capture
 * and stop, and turns the plugin's asynchronous status callbacks into blocking calls. Initialize
 * and Start each trigger the plugin, then wait up to five seconds on one shared event, then reset
 * it for the next phase. StatusDel sets that event when the plugin reports Initialized, Started or
 * Error. Capture then polls the plugin's own State, while CapturedDel stores the delivered data
 * element in OutputData. A failed Initialize or Start wait calls Stop, which also drops the plugin
 * reference, so later calls report a missing plugin.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Threading;

namespace Calbevex.BELVIZA.DevicePluginService
{
    class MagStripe : DevicePluginContainer
    {
        #region Fields

        /// <summary>
        /// Seconds to wait in each phase; multiplied by 1000 for WaitOne, so 5 gives 5000 ms.
        /// </summary>
        internal const int PluginTimeout = 5;
        /// <summary>
        /// Shared by Initialize and Start. It is created unsignaled and only StatusDel sets it, so
        /// each wait ends on a callback or on the timeout.
        /// </summary>
        private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

        #endregion

        #region Ctor

        /// <summary>
        /// Every method checks GetPlugin for null and reports an Error status instead of throwing,
        /// so a null plugin is tolerated here.
        /// </summary>
        public MagStripe(ICaptureDevice plugin) : base(plugin) { }

        #endregion

        #region Methods

        /// <summary>
        /// Initializes the plugin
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

                // The status callback must be attached before the plugin's Initialize runs,
                // because the wait below ends only when StatusDel sets the event.
                GetPlugin.StatusDelegate = new statusDelegate(StatusDel);
                GetPlugin.Error = null;
                // Forcing Initializing here means the State check after the wait cannot pass on a
                // value left from an earlier run.
                GetPlugin.State = Status.States.Initializing;
                Log.WriteInformation("Begin Initialize():getPlugin.Parameters");
                GetPlugin.Initialize(GetPlugin.Parameters);
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.WaitOne()");
                // Returns false after 5000 ms if no Initialized, Started or Error callback
                // arrived.
                bool initialized = _pluginStartedEvent.WaitOne(MagStripe.PluginTimeout * 1000);
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.Reset()");
                // Reset so that a signal left from initialization does not end Start's wait at
                // once.
                _pluginStartedEvent.Reset();
                // An Error callback also sets the event, so initialized can be true and still lead
                // here whenever the plugin's State is not Initialized.
                if (!initialized || GetPlugin.State != Status.States.Initialized)
                {
                    Log.WriteInformation("Begin Initialize():if (!initialized || getPlugin.State != Status.States.Initialized)");
                    // An Error already stored by StatusDel keeps the plugin's own message; the
                    // generic UnableInit status is used only otherwise.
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
                // Result callbacks are attached only after a successful initialization, so a
                // failed or timed-out plugin never delivers results to this container.
                GetPlugin.PreviewResultDelegate = new previewResultDelegate(PreviewDel);
                GetPlugin.CapturedResultDelegate = new capturedResultDelegate(CapturedDel);
            }
            catch (Exception e)
            {
                // Exceptions become an Error status with message and stack trace; the plugin is
                // not stopped on this path.
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedInitError"), e.Message), e.StackTrace, "FF");
                Log.WriteError(e);
            }
        }

        /// <summary>
        /// Starts the plugin
        /// </summary>
        public override void Start()
        {
            // Cleared so OutputData stays null until CapturedDel receives data from this run.
            OutputData = null;
            try
            {
                if (GetPlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("StartNoPlugin"), null, "FF");
                    return;
                }

                // PluginStatus holds whatever StatusDel last stored, so Start requires the last
                // callback to have been Initialized.
                if (PluginStatus.State != Status.States.Initialized)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("NoPlugin"), null, "FF");
                    return;
                }

                GetPlugin.Start();
                bool started = _pluginStartedEvent.WaitOne(MagStripe.PluginTimeout * 1000);
                _pluginStartedEvent.Reset();
                // Failure is reported when the wait timed out and the plugin is also not
                // Started, or when a signal was caused by an Error status.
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
            catch (Exception e)
            {
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedStartError"), e.Message), e.StackTrace, "FF");
                Log.WriteError(e);
            }
        }

        /// <summary>
        /// Captures the frame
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
                // Requires the last reported status to be Started, so Capture must follow a
                // successful Start.
                if (PluginStatus.State != Status.States.Started)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("CaptNotStarted"), null, "FF");
                    return;
                }

                // An empty dictionary is passed as the capture options.
                GetPlugin.Capture(new Dictionary<string, object>());

                // Preview is handled with events. but Capture will wait until capture of new photo is completed.
                while (GetPlugin.State == Status.States.Started || GetPlugin.State == Status.States.Capturing)
                {
                    // Checks every 250 ms. The loop ends only when the plugin's State leaves both
                    // Started and Capturing, and by then CapturedDel may have set OutputData.
                    Thread.Sleep(250);
                }
            }
            catch (Exception e)
            {
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedCaptError"), e.Message), e.StackTrace, "FF");
            }
        }

        /// <summary>
        /// Stops the plugin
        /// </summary>
        public override void Stop()
        {
            try
            {
                // Calls Stop, then Terminate, then drops the reference. Any later Initialize,
                // Start or Capture then reports a missing plugin, and a second Stop does nothing.
                if (GetPlugin != null)
                {
                    GetPlugin.Stop();
                    GetPlugin.Terminate();
                    GetPlugin = null;
                }
            }
            catch (Exception e)
            {
                // Errors from Stop or Terminate are only logged. If either throws, the plugin
                // reference is kept.
                Log.WriteError(e);
            }
        }

        private void StatusDel(Status status)
        {
            // Every callback replaces PluginStatus, including those that arrive during Capture.
            PluginStatus = status;
            Log.WriteInformation("MagStripe Container Status: " + status.State);
            // Error sets the event too, so a waiting Initialize or Start ends early and sees the
            // failure instead of waiting out the timeout.
            if (PluginStatus.State == Status.States.Error)
            {
                Log.WriteError("MagStripe Container Error: " + status.Message);
                _pluginStartedEvent.Set();
            }

            if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
            {
                _pluginStartedEvent.Set();
            }
        }

        private void CapturedDel(Result result)
        {
            Log.WriteInformation("MagStripe Capture Delegate");
            // A null result or a missing data element is ignored, which leaves OutputData
            // unchanged.
            if (result != null && result.DataElement != null)
            {
                OutputData = result.DataElement;

            }
        }

        private void PreviewDel(Result result)
        {
        }

        #endregion
    }
}
