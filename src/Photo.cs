/*
 * Drives a capture device plugin that delivers Bitmap images, and turns its asynchronous status
 * callbacks into blocking Initialize, Start, Capture and Stop calls. StatusDel stores each
 * reported status and sets one shared event on Initialized, Started or Error. Initialize and Start
 * trigger the plugin, wait on that event for up to five seconds, then reset it. Preview and
 * capture callbacks both put a clone of the delivered Bitmap in OutputImage, so whichever callback
 * arrives last decides the image. Capture polls until the plugin leaves Capturing and stops it on
 * timeout. Stop releases the plugin reference for good.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;

namespace Calbevex.BELVIZA.DevicePluginService
{
    public class Photo : DevicePluginContainer
    {
        #region Fields

        /// <summary>
        /// Seconds to wait for a status callback or for a capture to end; 5 gives 5000 ms in WaitOne.
        /// </summary>
        internal const int PluginTimeout = 5;
        /// <summary>
        /// Created unsignaled and set only by StatusDel. Initialize and Start each wait on it once
        /// and reset it afterward.
        /// </summary>
        private ManualResetEvent _pluginStartedEvent = new ManualResetEvent(false);

        #endregion

        #region Ctor

        /// <summary>
        /// A null plugin is accepted; each method checks GetPlugin and reports an Error status
        /// instead.
        /// </summary>
        public Photo(ICaptureDevice plugin) : base(plugin) { }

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

                // Attached before the plugin's Initialize runs, because only StatusDel can end the
                // wait that follows.
                GetPlugin.StatusDelegate = new statusDelegate(StatusDel);
                GetPlugin.Error = null;
                GetPlugin.State = Status.States.Initializing;
                Log.WriteInformation("Begin Initialize():getPlugin.Parameters");
                GetPlugin.Initialize(GetPlugin.Parameters);
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.WaitOne()");
                // False after 5000 ms if no Initialized, Started or Error callback arrived.
                bool initialized = _pluginStartedEvent.WaitOne(Photo.PluginTimeout * 1000);
                Log.WriteInformation("Begin Initialize():_pluginStartedEvent.Reset()");
                // Without this reset, the initialization signal would satisfy Start's wait
                // immediately.
                _pluginStartedEvent.Reset();
                // The plugin's own State decides success, so even a signalled wait fails unless
                // State is Initialized.
                if (!initialized || GetPlugin.State != Status.States.Initialized)
                {
                    Log.WriteInformation("Begin Initialize():if (!initialized || getPlugin.State != Status.States.Initialized)");
                    // Keeps an Error message reported by the plugin and falls back to UnableInit
                    // only when none was stored.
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
                // Both delegates write OutputImage, and they are wired only after initialization
                // succeeded.
                GetPlugin.PreviewResultDelegate = new previewResultDelegate(PreviewDel);
                GetPlugin.CapturedResultDelegate = new capturedResultDelegate(CapturedDel);
            }
            catch (Exception e)
            {
                // Exceptions become an Error status with message and stack trace; the plugin is
                // left as it is.
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedInitError"), e.Message), e.StackTrace, "FF");
                Log.WriteError(e);
            }
        }

        /// <summary>
        /// Starts the plugin
        /// </summary>
        public override void Start()
        {
            // Cleared so that an image from a previous run is never returned; preview or capture
            // callbacks fill it again.
            OutputImage = null;
            try
            {
                if (GetPlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("StartNoPlugin"), null, "FF");
                    return;
                }

                // PluginStatus reflects the last callback, so Start needs that callback to have
                // been Initialized.
                if (PluginStatus.State != Status.States.Initialized)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("NoPlugin"), null, "FF");
                    return;
                }

                GetPlugin.Start();
                // Waits at most 5000 ms for a Started or Error callback.
                bool started = _pluginStartedEvent.WaitOne(Photo.PluginTimeout * 1000);
                _pluginStartedEvent.Reset();
                // Treated as a failure if the wait timed out and the state is also not Started,
                // or if the plugin reported an Error.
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
                // The last reported status must be Started, which means a successful Start came
                // first.
                if (PluginStatus.State != Status.States.Started)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("CaptNotStarted"), null, "FF");
                    return;
                }

                // No capture options are given; the plugin receives null.
                Dictionary<string, object> customState = null;
                GetPlugin.Capture(customState);

                // Preview is handled with events. but Capture will wait until capture of new photo is completed.
                int polls = 0;
                // Only Capturing is waited on. If the plugin is still Started or has already
                // finished when Capture returns, the loop exits at once.
                while (GetPlugin.State == Status.States.Capturing)
                {
                    // Polls every 500 ms for at most PluginTimeout seconds; as in FingerprintCapture,
                    // a plugin still capturing then is stopped before the timeout status is set.
                    if (++polls > Photo.PluginTimeout * 2)
                    {
                        Stop();
                        // The timeout text comes from a default TimeoutException message, and no
                        // stack trace is attached.
                        PluginStatus = new Status(Status.States.Error, string.Format(Strings.UnexpectedCaptError, new TimeoutException().Message), null, "FF");
                        return;
                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                // Exceptions from the plugin end the capture with an Error status that carries the
                // stack trace.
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
                // Calls Stop and then Terminate, then drops the reference so that later calls
                // report a missing plugin; calling Stop again does nothing.
                if (GetPlugin != null)
                {
                    GetPlugin.Stop();
                    GetPlugin.Terminate();
                    GetPlugin = null;
                }
            }
            catch (Exception e)
            {
                // A throw from Stop or Terminate is only logged, and the reference is then kept.
                Log.WriteError(e);
            }
        }

        private void StatusDel(Status status)
        {
            // Every callback overwrites PluginStatus, including those that arrive while Capture is
            // polling.
            PluginStatus = status;
            Log.WriteInformation("Photo Container Status: " + status.State);
            // Error also releases a waiting Initialize or Start, so a failure ends the wait early.
            if (PluginStatus.State == Status.States.Error)
            {
                Log.WriteError("Photo Container Error: " + status.Message);
                _pluginStartedEvent.Set();
            }

            if (PluginStatus.State == Status.States.Started || PluginStatus.State == Status.States.Initialized)
            {
                _pluginStartedEvent.Set();
            }
        }

        private void CapturedDel(Result result)
        {
            Log.WriteInformation("Photo Capture Delegate");
            // Empty results are ignored. A DataElement that is not a Bitmap makes the cast throw
            // inside the callback.
            if (result != null && result.DataElement != null)
            {
                var bmp = (Bitmap)result.DataElement;
                // Clone gives OutputImage its own Bitmap, separate from the object the plugin
                // passed in.
                OutputImage = (Bitmap)bmp.Clone();

            }
        }

        private void PreviewDel(Result result)
        {
            // Each preview frame overwrites OutputImage, so until a captured result arrives it
            // holds the newest preview.
            if (result != null && result.DataElement != null)
            {
                var bmp = (Bitmap)result.DataElement;
                OutputImage = (Bitmap)bmp.Clone();
            }
        }

        #endregion
    }
}
