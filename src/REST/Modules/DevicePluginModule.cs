/*
 * Exposes a capture-device plugin over HTTP under /CaptureManager, with routes to list,
 * initialize, start, preview, capture and stop a device and to read or change its properties.
 * Every route replies with HTTP 200 and a JSON model whose Status is "SUCCESS" or "FAIL", so
 * failures show only in Status and Message. Each handler either forwards to DeviceProxy when
 * useProxy() is true, or works on the plugin manager's container and judges the outcome by its
 * PluginStatus.State. Preview starts a background frame loop that shares static fields with the
 * other routes and is ended when those routes set a stop flag. Captured or previewed images can
 * also be checked or cropped by the Preface face library, using a classifier and a profile read
 * from an AwareProfiles config folder.
 */
using System.Drawing;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using Calbevex.BELVIZA.DevicePluginService.Utils;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using Nancy;
using Nancy.ModelBinding;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Exception = System.Exception;
using Nancy.Bootstrapper;
using Newtonsoft.Json;
using Calbevex.BELVIZA.DevicePluginService.Proxy;
using System.Collections.Generic;
using Calbevex.BELVIZA.Licensing;
using ThreadState = System.Threading.ThreadState;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;

using Aware.PrefaceApi;
using Calbevex.BELVIZA.DevicePluginServiceUtility;
using Calbevex.BELVIZA.i10n;
using Image = System.Drawing.Image;

using Calbevex.BELVIZA.Core;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    /// <summary>
    /// The static fields below are shared by every request this module serves, so preview state and
    /// the main window reference outlive any one request.
    /// </summary>
    public class DevicePluginModule : NancyModule
    {
        /// <summary>
        /// Must be assigned before Start can succeed: HandleStart returns FAIL while it is null,
        /// and its Dispatcher is used to start containers and to capture from "Document"
        /// containers.
        /// </summary>
        public static MainWindow _mainWindowInstance;
        /// <summary>
        /// True from the moment Preview decides to start a frame loop until that loop exits or its
        /// start fails; Preview reads it under _previewLock to avoid starting a second loop.
        /// </summary>
        private static bool _previewStarted = false;
        /// <summary>
        /// Latest preview result, written by Preview and by the frame loop under _previewLock and
        /// returned to every Preview caller.
        /// </summary>
        private static PreviewAwareResponseModel _previewResponse = null;
        /// <summary>
        /// Set to true by Initialize, Start, Stop and Capture whenever a preview loop is marked
        /// running; the loop checks it before each frame.
        /// </summary>
        private static bool _previewStop = false;
        /// <summary>
        /// Guards the decision to start the loop and each frame refresh, so a Preview request never
        /// sees a half-written start.
        /// </summary>
        private static object _previewLock = new object();

        /// <summary>
        /// Profile file name, combined with ProfileFolderPath; Analyze and Crop read it on every
        /// call.
        /// </summary>
        private static string ProfileFileName = "ISO_FRONTAL.xml";
        private static bool _isAwareInitialized = false;
        /// <summary>
        /// Once true, InitializeAware skips classifier setup for the rest of the process, because
        /// the field is static.
        /// </summary>
        private static bool _classifierSet = false;
        /// <summary>
        /// Classifier data file name, combined with ProfileFolderPath and handed to
        /// Preface.SetClassifierDataFile.
        /// </summary>
        private static string ClassifierFileName = "FaceModelStandard.dat";

        /// <summary>
        /// All routes live under the "/CaptureManager" base path and return HTTP 200 whatever the
        /// outcome, so clients must read the Status field.
        /// </summary>
        public DevicePluginModule() : base("/CaptureManager")
        {
            Get["/"] = parameters =>
            {
                return Response.AsJson<VersionInfoResponseModel>(GetVersionInfo(), HttpStatusCode.OK);
            };

            Post["/Initialize"] = parameters =>
            {
                return Response.AsJson<InitializeResponseModel>(Initialize(), HttpStatusCode.OK);
            };

            Get["/Start"] = parameters =>
            {
                return Response.AsJson<StartResponseModel>(Start(), HttpStatusCode.OK);
            };

            Get["/Preview"] = parameters =>
            {
                return Response.AsJson<PreviewAwareResponseModel>(Preview(), HttpStatusCode.OK);
            };

            Get["/Capture"] = parameters =>
            {
                // Capture returns the interface type because HandleCapture may build either a
                // CaptureResponseModel or a CaptureAwareResponseModel.
                return Response.AsJson<IResponseModel>(Capture(), HttpStatusCode.OK);
            };

            // Runs Initialize, SetPluginProperties, Start, Capture and Stop in a single request.
            Post["/DirectCapture"] = parameters =>
            {
                return Response.AsJson<IResponseModel>(DirectCapture(), HttpStatusCode.OK);
            };

            Get["/GetPlugins"] = parameters =>
            {
                return Response.AsJson<GetPluginsResponseModel>(GetPlugins(), HttpStatusCode.OK);
            };

            Get["/Stop"] = parameters =>
            {
                return Response.AsJson<StopResponseModel>(Stop(), HttpStatusCode.OK);
            };

            Get["/GetPluginProperties"] = parameters =>
            {
                return Response.AsJson<GetPluginPropertiesResponseModel>(HandleGetPluginProperties(), HttpStatusCode.OK);
            };

            Post["/SetPluginProperties"] = parameters =>
            {
                return Response.AsJson<SetPluginPropertiesResponseModel>(SetPluginProperties(), HttpStatusCode.OK);
            };
        }

        /// <summary>
        /// Lists detected plugins for the deviceType query value; the type name itself is checked
        /// later by Enum.Parse.
        /// </summary>
        private GetPluginsResponseModel GetPlugins()
        {
            if (!Request.Query.deviceType.HasValue)
            {
                return new GetPluginsResponseModel()
                {
                    Status = "FAIL",
                    Message = "Missing deviceType"
                };
            }

            string deviceType = Request.Query.deviceType;

            // primaryCall becomes false only for the exact, case-sensitive text "false"; "False",
            // "0" or an absent value all leave it true.
            bool primaryCall = true;
            if (Request.Query.primaryCall.HasValue && ((string)Request.Query.primaryCall).Equals("false"))
            {
                primaryCall = false;
            }

            // Any exception, such as a deviceType that does not name a DevType member, is reported
            // as FAIL with the exception message.
            try
            {
                return HandleGetPlugins(deviceType, primaryCall);
            }
            catch (Exception ex)
            {
                return new GetPluginsResponseModel()
                    {
                        Status = "FAIL",
                        Message = ex.Message
                    };
            }
        }

        /// <summary>
        /// Settings come from the bound request first, with the query string as a fallback per
        /// field; for example a body with DeviceType and a query with pluginName together supply
        /// both values.
        /// </summary>
        private InitializeResponseModel Initialize()
        {
            // Stop if preview is running
            if (_previewStarted)
            {
                // The flag only asks the preview loop to stop; this method does not wait for that
                // thread to exit before initializing.
                _previewStop = true;
            }

            var settings = this.Bind<InitializeRequestModel>();

            if (settings.DeviceType == null)
            {
                settings.DeviceType = Request.Query.deviceType;
            }

            if (settings.PluginName == null)
            {
                settings.PluginName = Request.Query.pluginName;
            }

            // The missing-field checks run after both fallbacks, so a value from either the body
            // or the query is enough.
            if (settings.DeviceType == null)
            {
                return new InitializeResponseModel()
                {
                    Status = "FAIL",
                    Message = "Missing deviceType"
                };
            }

            if (settings.PluginName == null)
            {
                return new InitializeResponseModel()
                {
                    Status = "FAIL",
                    Message = "Missing pluginName"
                };
            }

            InitializeResponseModel resp = null;
            Exception exp = null;
            // HandleInitialize runs on a new single-threaded-apartment thread, and Join blocks
            // this request until it ends; the result and any exception are passed back through the
            // captured locals.
            Thread t = new Thread(() =>
            {
                try
                {
                    resp = HandleInitialize(settings.DeviceType, settings.PluginName);
                }
                catch (Exception e)
                {
                    exp = e;
                }
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            // A non-null resp comes first because the handler returns both success and FAIL
            // models; exp is set only when the handler threw, and if neither is set a generic FAIL
            // is returned.
            if (resp != null)
            {
                return resp;
            }

            if (exp != null)
            {
                return new InitializeResponseModel()
                {
                    Status = "FAIL",
                    Message = exp.Message
                };
            }

            return new InitializeResponseModel()
            {
                Status = "FAIL",
                Message = "Unexpected error, no error message"
            };
        }

        /// <summary>
        /// Unlike Initialize and Capture, Start calls its handler on the request thread;
        /// HandleStart itself moves the container start onto the main window's dispatcher.
        /// </summary>
        private StartResponseModel Start()
        {
            // Stop if preview is running
            if (_previewStarted)
            {
                _previewStop = true;
            }

            return HandleStart();
        }

        /// <summary>
        /// analyzePhoto is optional; bool.Parse accepts "true" or "false" in any letter case, and
        /// any other text returns FAIL before preview state is touched.
        /// </summary>
        private PreviewAwareResponseModel Preview()
        {
            bool analyzePhoto = false;
            if (Request.Query.analyzePhoto.HasValue)
            {
                try
                {
                    analyzePhoto = bool.Parse(Request.Query.analyzePhoto);
                }
                catch (Exception e)
                {
                    return new PreviewAwareResponseModel()
                    {
                        Status = "FAIL",
                        Message = e.Message
                    };
                }
            }

            // Only the first call that finds no loop running starts one; later calls skip the
            // block and just return the stored result, so their own analyzePhoto value is not used
            // while that loop runs.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_previewLock, ref lockTaken);
                if (!_previewStarted)
                {
                    _previewStarted = true;
                    // The first frame is built synchronously while the lock is held, so
                    // _previewResponse is non-null before the loop thread exists.
                    _previewResponse = HandlePreview(analyzePhoto);
                    // The loop thread keeps the analyzePhoto value captured here and replaces
                    // _previewResponse with a new frame on every pass, with no delay between
                    // frames.
                    Thread t = new Thread(() =>
                    {
                        // The loop runs until Initialize, Start, Stop or Capture sets
                        // _previewStop, or a frame throws. Nothing in this file resets
                        // _previewStop to false.
                        while (_previewStop == false)
                        {
                            // The lock is taken per frame, so a Preview request can enter between
                            // frames and read a complete result.
                            bool innerLockTaken = false;
                            try
                            {
                                Monitor.Enter(_previewLock, ref innerLockTaken);
                                _previewResponse = HandlePreview(analyzePhoto);
                            }
                            catch (Exception e)
                            {
                                // As for the first frame, a failure is stored as the FAIL model
                                // and the loop ends, so the next Preview request tries again.
                                _previewResponse = new PreviewAwareResponseModel()
                                {
                                    Status = "FAIL",
                                    Message = e.Message
                                };
                                break;
                            }
                            finally
                            {
                                if (innerLockTaken) Monitor.Exit(_previewLock);
                            }
                        }

                        // Clearing the flag lets a later Preview request start a new loop.
                        _previewStarted = false;
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }
            catch (Exception e)
            { 
                // Reached when the first HandlePreview call or the thread start throws: no loop is
                // running, so the flag is reset and the error is stored as the preview result.
                _previewStarted = false;
                _previewResponse = new PreviewAwareResponseModel()
                {
                    Status = "FAIL",
                    Message = e.Message
                };
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_previewLock);
            }

            //wait for response model to get populated 
            while (_previewResponse == null)
            {
                Thread.Sleep(100);
            }
            // The field is never set back to null in this file, so after the first preview the
            // wait loop above ends at once and callers get the most recent stored frame, which may
            // come from a loop that has since stopped.
            return _previewResponse;
        }

        /// <summary>
        /// Properties is a JSON object of string keys and string values; for example the text
        /// {"a":"1"} becomes a dictionary with key "a" and value "1".
        /// </summary>
        private SetPluginPropertiesResponseModel SetPluginProperties()
        {
            SetPluginPropertiesRequestModel requestModel = this.Bind<SetPluginPropertiesRequestModel>();

            SetPluginPropertiesResponseModel responseModel = null;
            // A null or empty Properties string gives the exact message "Missing properties",
            // which DirectCapture treats as a step to skip rather than an error.
            if (requestModel.Properties == null || requestModel.Properties.Length == 0)
            {
                return new SetPluginPropertiesResponseModel()
                {
                    Status = "FAIL",
                    Message = "Missing properties"
                };
            }
            Dictionary<string, string> properties = JsonConvert.DeserializeObject<Dictionary<string, string>>(requestModel.Properties);

            try
            {
                // The dictionary overload of HandleSetPluginProperties does not catch proxy
                // errors, so they surface here as a FAIL with the exception message.
                responseModel = HandleSetPluginProperties(properties);
            }
            catch (Exception e)
            {
                responseModel = new SetPluginPropertiesResponseModel()
                {
                    Status = "FAIL",
                    Message = e.Message
                };
            }
            return responseModel;
        }

        /// <summary>
        /// Flags any preview loop to stop and then stops the container or the proxy device.
        /// </summary>
        private StopResponseModel Stop()
        {
            // Stop if preview is running
            if (_previewStarted)
            {
                _previewStop = true;
            }

            return HandleStop();
        }

        /// <summary>
        /// analyzePhoto is parsed before the preview stop flag is set, autoCrop after it, so a bad
        /// autoCrop value returns FAIL with preview already told to stop.
        /// </summary>
        private IResponseModel Capture()
        {
            bool analyzePhoto = false;
            if (Request.Query.analyzePhoto.HasValue)
            {
                try
                {
                    analyzePhoto = bool.Parse(Request.Query.analyzePhoto);
                }
                catch (Exception e)
                {
                    return new CaptureResponseModel()
                    {
                        Status = "FAIL",
                        Message = e.Message
                    };
                }
            }

            // Stop if preview is running
            if (_previewStarted)
            {
                _previewStop = true;
            }

            bool autoCrop = false;
            if (Request.Query.autoCrop.HasValue)
            {
                try
                {
                    autoCrop = bool.Parse(Request.Query.autoCrop);
                }
                catch (Exception e)
                {
                    return new CaptureResponseModel()
                    {
                        Status = "FAIL",
                        Message = e.Message
                    };
                }
            }

            IResponseModel resp = null;
            Exception exp = null;
            // Same single-threaded-apartment pattern as Initialize: the request thread blocks on
            // Join and reads the result or exception from the locals.
            Thread t = new Thread(() =>
            {
                try
                {
                    resp = HandleCapture(autoCrop, analyzePhoto);
                }
                catch (Exception e)
                {
                    exp = e;
                }
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            if (resp != null)
            {
                return resp;
            }

            if (exp != null)
            {
                return new CaptureResponseModel()
                {
                    Status = "FAIL",
                    Message = exp.Message
                };
            }
            else
            {
                return new CaptureResponseModel()
                {
                    Status = "FAIL",
                    Message = "Unexpected error, no error message"
                };
            }
        }

        /// <summary>
        /// All steps read the same request, so one call carries deviceType, pluginName, optional
        /// Properties, analyzePhoto and autoCrop; the first FAIL stops the chain, except a missing
        /// Properties value.
        /// </summary>
        private IResponseModel DirectCapture()
        {
            IResponseModel response = Initialize();
            if (response.Status == "FAIL")
            {
                return response;
            }

            response = SetPluginProperties();
            if (response.Status == "FAIL" && response.Message != "Missing properties")
            {
                return response;
            }

            response = Start();
            if (response.Status == "FAIL")
            {
                return response;
            }

            // Stop always runs after Capture and its result is discarded, so the reply is the
            // capture result even when stopping fails.
            response = Capture();
            Stop();
            return response;
        }

        private VersionInfoResponseModel GetVersionInfo()
        {
            string[] versionFragments = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            string version = String.Join(".", versionFragments, 0, 4);
            return new VersionInfoResponseModel()
            {
                Version = version
            };
        }

        /// <summary>
        /// Runs on the STA thread made by Initialize; exceptions thrown here, such as the licence
        /// failure, become the FAIL message there.
        /// </summary>
        private InitializeResponseModel HandleInitialize(string devType, string pluginName)
        {
            // Any container from an earlier session is stopped before CaptureDevice selects the
            // new plugin.
            if(DevicePluginServer.GetPluginManager().GetPluginContainer != null)
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            }

            // CaptureDevice and setTemplateType run before the proxy check, so they apply in proxy
            // mode too.
            DevicePluginServer.GetPluginManager().CaptureDevice(devType, pluginName);
            Proxy.DeviceProxy.setTemplateType(devType);
            if (DeviceProxy.useProxy())
            {
                try
                {
                    // A proxy error is swallowed and replaced with the localized "NoPlugin" text
                    // below.
                    return DeviceProxy.Initialize(devType, pluginName);
                }
                catch (Exception)
                {
                }

                return new InitializeResponseModel()
                {
                    Status = "FAIL",
                    Message = SR.GetString("NoPlugin")
                };
            }

            // The feature check runs only when the licence cache is disabled or the product is not
            // licensed; on success MainWindow.RefreshProductKeys is set instead of throwing.
            if (LicenseCache.Enabled == false || License.Licensed == false)
            {
                if (License.CheckFeatureId("CMSERVER", true) == false)
                {
                    throw new Exception(Strings.ServiceNotLicensed);
                }
                else
                {
                    MainWindow.RefreshProductKeys = true;
                }
            }

            // Initialize is called on whatever container the plugin manager returns after
            // CaptureDevice above.
            DevicePluginServer.GetPluginManager().GetPluginContainer.Initialize();

            // Any state other than Error counts as success.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return new InitializeResponseModel()
                {
                    Status = "SUCCESS"
                };
            }

            // The container's own status message becomes the FAIL text.
            return new InitializeResponseModel()
            {
                Status = "FAIL",
                Message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message
            };
        }

        /// <summary>
        /// The main window check comes before the proxy check, so even proxied starts fail while
        /// _mainWindowInstance is null.
        /// </summary>
        private StartResponseModel HandleStart()
        {
            if (_mainWindowInstance == null)
            {
                return new StartResponseModel()
                {
                    Status = "FAIL",
                    Message = "MainWindow is not initialized"
                };
            }

            if (DeviceProxy.useProxy())
            {
                try
                {
                    return DeviceProxy.Start();
                }
                catch (Exception)
                {
                }

                return new StartResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                };
            }

            // The container is started on the main window's dispatcher thread. Exceptions are
            // swallowed there, so a start failure shows up only as PluginStatus Error,
            // which is checked next.
            _mainWindowInstance.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                // Dispatcher.Invoke is synchronous, so the status check below runs only after the
                // start on the dispatcher thread has finished.
                try
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Start();
                }
                catch (Exception)
                {
                }

            }));

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return new StartResponseModel()
                {
                    Status = "SUCCESS",
                    Message = SR.GetString("PluginStarted")
                };
            }

            // The error message is read before Stop, so the reply carries the text from the failed
            // start.
            string error = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            return new StartResponseModel()
            {
                Status = "FAIL",
                Message = error
            };
        }

        /// <summary>
        /// Called by Preview and by its frame loop; in direct mode it needs the container to be
        /// Started, encodes the current output image as JPEG and optionally adds a face analysis.
        /// </summary>
        private PreviewAwareResponseModel HandlePreview(bool analyzePhoto)
        {
            if (DeviceProxy.useProxy())
            {
                try
                {
                    return DeviceProxy.Preview(analyzePhoto);
                }
                catch (Exception)
                {
                }

                return new PreviewAwareResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                };
            }

            // If OutputImage is null this stays empty and the reply is SUCCESS with an empty
            // Base64 image string.
            byte[] bytes = new byte[0];

            // A frame is taken only while the container reports Started. Any other state
            // returns FAIL without touching the device.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Started)
            {
                return new PreviewAwareResponseModel()
                {
                    Status = "FAIL",
                    Message = SR.GetString("PluginNotStarted")
                };
            }

            PreviewAwareResponseModel previewAwareResponseModel = new PreviewAwareResponseModel();
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(ms, ImageFormat.Jpeg);
                    // MemoryStream.ToArray still returns the written bytes after the stream is
                    // closed.
                    ms.Close();
                    bytes = ms.ToArray();
                }
                // When analysis runs, the model from Analyze replaces the empty one, so its
                // Message, IsFace, IsCompliant and AwareData are kept and only Status and Image
                // are set below.
                if (analyzePhoto)
                {
                    // The analysis gets a clone, so the Preface work does not share the
                    // container's live image; the clone is disposed afterwards.
                    using (Image clone = (Image)DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Clone())
                        previewAwareResponseModel = Analyze(clone);
                }
            }

            // After the frame is taken, any state other than Error counts as success; on Error the
            // message is read first and the container is stopped.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                previewAwareResponseModel.Status = "SUCCESS";
                previewAwareResponseModel.Image = Convert.ToBase64String(bytes);
                return previewAwareResponseModel;
            }

            string error = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            return new PreviewAwareResponseModel()
            {
                Status = "FAIL",
                Message = error
            };
        }

        /// <summary>
        /// Runs on the STA thread made by Capture; the proxy receives only autoCrop, and in direct
        /// mode success is judged by the container reaching the Ready state.
        /// </summary>
        private IResponseModel HandleCapture(bool autoCrop, bool analyzePhoto)
        {
            if (DeviceProxy.useProxy())
            {
                try
                {
                    return DeviceProxy.Capture(autoCrop);
                }
                catch (Exception)
                {
                }

                return new CaptureResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                };
            }

            // GetType().Name is the simple class name, so only a container class named exactly
            // "Document" is captured on the main window's dispatcher; others capture on the
            // current thread.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.GetType().Name.Equals("Document"))
            {
                _mainWindowInstance.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
                }));
            }
            else
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
            }

            // These defaults are what an analyzePhoto reply carries when OutputImage is null and
            // no analysis runs.
            byte[] bytes = new byte[0];
            Boolean isFace = false;
            Boolean isCompliant = false;
            String message = string.Empty;
            AwareAnalysisResult awareData = new AwareAnalysisResult();


            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(ms, ImageFormat.Jpeg);
                    ms.Close();
                    bytes = ms.ToArray();
                }
                // With autoCrop the JPEG bytes are replaced by the cropped face image; Crop
                // returns null when it finds no face or hits any error, which ends the capture
                // with FAIL.
                if (autoCrop)
                {
                    Image image = Crop(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage);
                    if (image == null)
                    {
                        return new CaptureResponseModel()
                        {
                            Status = "FAIL",
                            Message = "Unable to crop image"
                        };
                    }
                    
                    using (MemoryStream ms = new MemoryStream())
                    {
                        image.Save(ms, ImageFormat.Jpeg);
                        ms.Close();
                        bytes = ms.ToArray();
                    }
                    image.Dispose();
                }

                PreviewAwareResponseModel previewAwareResponseModel = new PreviewAwareResponseModel();

                // Analysis always uses a clone of the uncropped OutputImage, even when the
                // returned image was cropped.
                if (analyzePhoto)
                {
                    using (Image clone = (Image)DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Clone())
                        previewAwareResponseModel = Analyze(clone);
                    isFace = previewAwareResponseModel.IsFace;
                    isCompliant = previewAwareResponseModel.IsCompliant;
                    message = previewAwareResponseModel.Message;
                    // This cast assumes Analyze stores an AwareAnalysisResult in AwareData, which
                    // the Analyze method in this class does when it finds a face (null otherwise).
                    awareData = (AwareAnalysisResult)previewAwareResponseModel.AwareData;
                }
            }

            // Only the Ready state counts as success here, unlike Preview, where any non-Error
            // state does.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State == DCCI.Device.Api.Status.States.Ready)
            {
                var deviceType = DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin.DeviceType;
                // analyzePhoto takes precedence over the device type, so a fingerprint capture
                // with analysis returns an image and face data rather than a template.
                if (analyzePhoto)
                {
                    return new CaptureAwareResponseModel()
                    {
                        Status = "SUCCESS",
                        Image = Convert.ToBase64String(bytes),
                        Data = DevicePluginServer.GetPluginManager().GetPluginContainer.OutputData,
                        IsFace = isFace,
                        IsCompliant = isCompliant,
                        Message = message,
                        AwareData = awareData
                    };
                }

                // Fingerprint replies carry a template in Data and no image; if OutputImage is not
                // a Bitmap the cast gives null and GetTemplate throws, which Capture turns into
                // FAIL.
                if (deviceType == DCCI.Device.Api.DevType.FingerprintCapture)
                {
                    return new CaptureResponseModel()
                    {
                        Status = "SUCCESS",
                        Image = null,
                        Data = Convert.ToBase64String(GetTemplate(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage as Bitmap))
                    };
                }
                return new CaptureResponseModel()
                {
                    Status = "SUCCESS",
                    Image = Convert.ToBase64String(bytes),
                    Data = DevicePluginServer.GetPluginManager().GetPluginContainer.OutputData
                };
            }

            // The failure message is read before Stop so the reply keeps the capture error text.
            string error = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            return new CaptureResponseModel()
            {
                Status = "FAIL",
                Message = error
            };
        }

        /// <summary>
        /// Raises the image's resolution metadata to 500 by 500 dpi when the horizontal value is
        /// lower, for example from 96, then passes BMP bytes to IDSTemplate.GenerateTemplate;
        /// SetResolution changes the container's own OutputImage, not a copy.
        /// </summary>
        private byte[] GetTemplate(Bitmap bitmap)
        {
            if (bitmap.HorizontalResolution < 500.0)
            {
                bitmap.SetResolution(500, 500);
            }
            byte[] bitmapArray = null;
            using (MemoryStream ws = new MemoryStream())
            {
                bitmap.Save(ws, ImageFormat.Bmp);
                bitmapArray = ws.ToArray();
            }
            IDSTemplate idsTemplate = new IDSTemplate();
            return idsTemplate.GenerateTemplate(bitmapArray);
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and also accepts numeric text; an unknown name throws,
        /// which GetPlugins reports as FAIL.
        /// </summary>
        private GetPluginsResponseModel HandleGetPlugins(string deviceType, bool primaryCall)
        {
            var pluginNames = DevicePluginServer.GetPluginManager().DetectedCaptureDevices((DevType)System.Enum.Parse(typeof(DevType), deviceType));

            // The reply echoes the requested device type under "DeviceType" and puts the detected
            // plugin list under "PluginName".
            var values = new Dictionary<string, object>
            {
                { "DeviceType", deviceType },
                { "PluginName", pluginNames }
            };

            GetPluginsResponseModel responseModel = new GetPluginsResponseModel();
            responseModel.Status = "SUCCESS";
            responseModel.Plugins = values;

            return responseModel;
        }

        /// <summary>
        /// In direct mode the reply is SUCCESS as soon as Stop returns; the container status is not
        /// checked.
        /// </summary>
        private StopResponseModel HandleStop()
        {
            if (DeviceProxy.useProxy())
            {
                try
                {
                    return DeviceProxy.Stop();
                }
                catch (Exception)
                {
                }

                return new StopResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                };
            }

            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            return new StopResponseModel()
            {
                Status = "SUCCESS"
            };
        }

        private GetPluginPropertiesResponseModel HandleGetPluginProperties()
        {
            if (DeviceProxy.useProxy())
            {
                try
                {
                    return DeviceProxy.GetPluginProperties();
                }
                catch (Exception)
                {
                }

                return new GetPluginPropertiesResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                };
            }
            Dictionary<string, object> properties = DevicePluginServer.GetPluginManager().GetPluginContainer.GetPluginProperties();
            // Both a null property map and an Error state give FAIL, using the container's status
            // message.
            if (properties != null && DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return new GetPluginPropertiesResponseModel()
                {
                    Status = "SUCCESS",
                    Message = "",
                    Properties = properties
                };
            }

            return new GetPluginPropertiesResponseModel()
            {
                Status = "FAIL",
                Message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message
            };
        }

        /// <summary>
        /// Returns a Nancy Response rather than a model and passes the raw JSON string to
        /// setPluginProperties; proxy errors are swallowed and become a FAIL response.
        /// </summary>
        private Response HandleSetPluginProperties(string properties)
        {
            if (DeviceProxy.useProxy())
            {
                try
                {
                    return Response.AsJson<SetPluginPropertiesResponseModel>(DeviceProxy.SetPluginProperties(properties), HttpStatusCode.OK);
                }
                catch (Exception)
                {
                }

                return Response.AsJson<SetPluginPropertiesResponseModel>(new SetPluginPropertiesResponseModel()
                {
                    Status = "FAIL",
                    Message = "Plugin was not initialized"
                }, HttpStatusCode.OK);
            }

            DevicePluginServer.GetPluginManager().GetPluginContainer.setPluginProperties(properties);
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return Response.AsJson<SetPluginPropertiesResponseModel>(new SetPluginPropertiesResponseModel()
                {
                    Status = "SUCCESS"
                }, HttpStatusCode.OK);
            }

            return Response.AsJson<SetPluginPropertiesResponseModel>(new SetPluginPropertiesResponseModel()
            {
                Status = "FAIL",
                Message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message
            }, HttpStatusCode.OK);
        }

        /// <summary>
        /// Unlike the string overload, proxy exceptions here are not caught and reach the catch
        /// block in SetPluginProperties.
        /// </summary>
        private SetPluginPropertiesResponseModel HandleSetPluginProperties(Dictionary<string, string> properties)
        {
            // Like the other handlers, a proxied device gets the request forwarded, here as the
            // same JSON text the client sent.
            if (DeviceProxy.useProxy())
            {
                return DeviceProxy.SetPluginProperties(JsonConvert.SerializeObject(properties));
            }

            // Success is judged by the container's state after the properties are applied, not by
            // a return value.
            DevicePluginServer.GetPluginManager().GetPluginContainer.SetPluginProperties(properties);
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return new SetPluginPropertiesResponseModel()
                {
                    Status = "SUCCESS"
                };
            }

            return new SetPluginPropertiesResponseModel()
            {
                Status = "FAIL",
                Message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message
            };
        }

        /// <summary>
        /// Called at the start of Analyze and Crop; it builds the classifier pool once per process
        /// and sets _classifierSet only when that works.
        /// </summary>
        private void InitializeAware()
        {
            if (!_classifierSet)
            {
                // The pool is cleared before each attempt while _classifierSet is false, so a
                // failed attempt starts again from an empty pool.
                Preface.ClearClassifierPool();

                try
                {
                    Preface.SetClassifierDataFile(ClassifierFilePath);
                    Preface.InitClassifierPool(1);
                    _classifierSet = true;
                }
                catch (Exception e)
                {
                    // An ALREADY_INITIALIZED error is ignored but leaves _classifierSet false, so
                    // the next call clears the pool and tries again; any other error propagates to
                    // Analyze or Crop.
                    if (e is PrefaceException && ((PrefaceException)e).Code == ErrorInfo.errorCode.ALREADY_INITIALIZED)
                    {

                    }
                    else
                    {
                        throw e;
                    }
                }
            }
        }

        private static string ProfileFilePath
        {
            get { return System.IO.Path.Combine(ProfileFolderPath, ProfileFileName); }
        }

        private static string ClassifierFilePath
        {
            get { return System.IO.Path.Combine(ProfileFolderPath, ClassifierFileName); }
        }

        /// <summary>
        /// Both profile and classifier paths resolve to the AwareProfiles subfolder of
        /// Globals.ConfigsFolderPath.
        /// </summary>
        private static string ProfileFolderPath
        {
            get
            {
                return Path.Combine(Globals.ConfigsFolderPath, "AwareProfiles");
            }
        }

        /// <summary>
        /// Exceptions are not caught here: they reach the preview loop's catch or Capture's STA
        /// thread and become FAIL replies, while the finally block still disposes the Preface
        /// objects.
        /// </summary>
        public PreviewAwareResponseModel Analyze(Image image)
        {
            Preface preface = null;
            Preface.Compliance compliance = null;
            Preface.Metric[] arrayMetric;
            Preface.Face face = null;
            Preface.Profile profile = null;
            Boolean isFace = false;
            Boolean isCompliant = false;

            try
            {
                InitializeAware();
                preface = new Preface();

                // Detector settings match those in Crop, so a face found by one is expected to be
                // found by the other on the same image.
                preface.SetFaceDetectionMode(Preface.FaceDetectionMode.FD_MODE_CENTERED);
                preface.SetFaceDetectionSize(0.1, 1.0);
                preface.SetFaceDetectionSensitivity(0.7);
                preface.SetFaceDetectionGranularity(0.2);

                var bitmap = new Bitmap(image);

                byte[] bytes = bitmap.ToBytes(ImageFormat.Jpeg, true, 96);

                preface.SetImageFormatted(bytes, 0);

                // Only the first detected face, index 0, is measured even when several are found.
                if (preface.GetFaceCount() >= 1)
                {
                    isFace = true;
                }
                else
                {
                    // With no face there is nothing to measure, so only IsFace false is reported.
                    return new PreviewAwareResponseModel()
                    {
                        Status = "SUCCESS",
                        Message = "No face found",
                        IsFace = isFace,
                        IsCompliant = isCompliant
                    };
                }

                face = preface.GetFace(0);

                // The profile file is read from disk on every call; a missing file throws and ends
                // the analysis.
                var profileFromFile = File.ReadAllBytes(ProfileFilePath);
                profile = preface.ReadProfile(profileFromFile, 0);
                arrayMetric = profile.GetMetricsList();

                compliance = preface.GetCompliance(face, profile, 1.0, false);

                Dictionary<string, string> geometry = new Dictionary<string, string>();
                // One geometry entry per FaceFeature value, keyed by its lowercase name, with the
                // location's ToString text as the value.
                foreach (Preface.FaceFeature feature in Enum.GetValues(typeof(Preface.FaceFeature)).Cast<Preface.FaceFeature>())
                {
                    var featureLocation = face.GetFeatureLocation(feature);
                    var key = feature.ToString().ToLower();
                    geometry.Add(key, featureLocation.ToString());
                }
                var pose = face.GetPose();
                // Compliance is the library result compared with 1, and the message is either
                // "Face is Compliant" or "Face is Non-Compliant".
                isCompliant = compliance.IsCompliant() == 1;
                var result_message = "Face is " + (isCompliant ? "Compliant" : "Non-Compliant");
                Dictionary<string, string> compliances = new Dictionary<string, string>();
                // Each metric listed by the profile is stored under its lowercase name with its
                // score as text; ToString uses the current culture's number format.
                foreach (Preface.Metric metric in arrayMetric)
                {
                    double score = face.GetMetricScore(metric);
                    compliances.Add(metric.ToString().ToLower(), score.ToString());
                }

                // This AwareAnalysisResult is what HandleCapture casts AwareData back to.
                AwareAnalysisResult awareData = new AwareAnalysisResult()
                {
                    Compliance = compliances,
                    Feature = geometry,
                    Pose = pose
                };
                return new PreviewAwareResponseModel()
                {
                    Status = "SUCCESS",
                    Message = result_message,
                    IsFace = isFace,
                    IsCompliant = isCompliant,
                    AwareData = awareData
                };
            }
            finally
            {
                if (preface != null) preface.Dispose();
                if (profile != null) profile.Dispose();
                if (compliance != null) compliance.Dispose();
                if (face != null) face.Dispose();
            }
        }

        /// <summary>
        /// Builds a face image from the first detected face using the same profile as Analyze; it
        /// returns null when no face is found or when any step throws, so callers only see success
        /// or null.
        /// </summary>
        public Image Crop(Image image)
        {
            Preface preface = null;
            Preface.Compliance compliance = null;
            Preface.Face face = null;
            Preface.Profile profile = null;
            string exceptionMessage = null;

            try
            {
                InitializeAware();

                preface = new Preface();

                preface.SetFaceDetectionMode(Preface.FaceDetectionMode.FD_MODE_CENTERED);
                preface.SetFaceDetectionSize(0.1, 1.0);
                preface.SetFaceDetectionSensitivity(0.7);
                preface.SetFaceDetectionGranularity(0.2);

                var bitmap = new Bitmap(image);

                byte[] bytes = bitmap.ToBytes(ImageFormat.Jpeg, true, 96);

                preface.SetImageFormatted(bytes, 0);

                if (preface.GetFaceCount() >= 1)
                {
                    face = preface.GetFace(0);

                    var profileFromFile = File.ReadAllBytes(ProfileFilePath);
                    profile = preface.ReadProfile(profileFromFile, 0);
                    compliance = preface.GetCompliance(face, profile, 1.0, false);
                    // A negative return from ConstructImage is turned into an exception, which the
                    // catch below turns into a null result.
                    int ret = face.ConstructImage(compliance, profile, 1.0);
                    if (ret < 0)
                    {
                        throw new Exception("Construction Failed");
                    }

                    // The constructed face is taken as PNG bytes and turned into a new Bitmap,
                    // which the caller must dispose, as HandleCapture does.
                    byte[] rotatedFaceImage = face.GetImage(Preface.ImageFormat.IMG_FMT_PNG, false);
                    return rotatedFaceImage.ToBitmap();
                }

            }
            catch (Exception e)
            {
                exceptionMessage = e.Message;
            }
            finally
            {
                if (profile != null) profile.Dispose();
                if (face != null) face.Dispose();
                if (preface != null) preface.Dispose();
                if (compliance != null) compliance.Dispose();
            }
            // Reached when no face was detected or an exception was caught.
            return null;
        }
    }
}
