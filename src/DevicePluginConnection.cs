/*
 * Serves one accepted TCP client of the device plugin service: it reads length-prefixed request
 * bytes asynchronously, dispatches on the command byte to handlers that drive the plugin container
 * held by DevicePluginServer.GetPluginManager(), and writes back the reply built by
 * PluginServiceMessage.CreateMsg. Start arms the first receive, and OnDataAvailable collects
 * chunks in the StateObject until the announced size has arrived. HandleClientRequest then picks a
 * handler, and Send returns its reply. SafeExecute logs and rethrows handler exceptions, so
 * OnDataAvailable stops the plugin container and answers with a CANCEL/NOK message. START and
 * Document captures run plugin calls on the dispatcher of the window passed to the two-argument
 * constructor.
 */
namespace Calbevex.BELVIZA.DevicePluginService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;    
    using System.Net.Sockets;
    using System.Threading;
    using Calbevex.BELVIZA.DCCI.Core;
    using Calbevex.BELVIZA.DCCI.Device.Api;
    using Language = Calbevex.BELVIZA.Utilities.SR;
    using Log = Calbevex.BELVIZA.Utilities.Log;
    using PluginService = Calbevex.BELVIZA.DevicePluginServiceUtility.DevicePluginServiceUtilty;
    using PluginServiceMessage = Calbevex.BELVIZA.DevicePluginServiceUtility.PluginServiceMessage;

    /// <summary>
    /// Message protocol: 
    /// Message size's length is 4
    /// Command code's length is 1
    /// Status's length is 1
    /// 
    /// Total Length 6
    /// Message size 4:6
    /// Command code 5
    /// Status 6
    /// Data bytes 7..(AbsoluteLength - 7)
    /// </summary>
    public class DevicePluginConnection
    {
        #region Debug
            
        /// <summary>
        /// Static, so it switches DebugOut tracing for every connection at once; errors are logged
        /// through Log.WriteError regardless of this flag.
        /// </summary>
        private static bool _loggingEnabled = true;

        #endregion
    
        #region StateObject
        /// <summary>
        /// Per-connection receive state handed to BeginReceive as the async state: buffer takes one
        /// chunk per receive, and BufferList keeps every chunk appended so a request split over
        /// several receives can be parsed as one array.
        /// </summary>
        public class StateObject
        {
            /// <summary>
            /// Each BeginReceive reads at most this many bytes, so longer requests arrive over
            /// several callbacks.
            /// </summary>
            public const int BufferSize = 1024;
            public Socket workSocket = null;
            public byte[] buffer = new byte[BufferSize];
            private List<byte> _bufferList = new List<byte>();

            public StateObject(Socket socket)
            {
                workSocket = socket;
            }

            /// <summary>
            /// Wraps workSocket; OnDataAvailable reads the field directly, so both names refer to
            /// the same socket, and Stop nulls it through this setter.
            /// </summary>
            public Socket ConnectedSocket
            {
                get
                {
                    return workSocket;
                }
                set
                {
                    workSocket = value;
                }
            }

            public int BuffSize
            {
                get
                {
                    return BufferSize;
                }
            }

            public byte[] Buff
            {
                get
                {
                    return buffer;
                }
                set
                {
                    buffer = value;
                }
            }

            public List<byte> BufferList
            {
                get
                {
                    return _bufferList;
                }
                set
                {
                    _bufferList = value;
                }
            }
        };
        #endregion
    
        #region Members
        /// <summary>
        /// Null after Stop, which makes any later Stop call return early.
        /// </summary>
        private StateObject _stateObject = null;
        /// <summary>
        /// Null when built with the one-argument constructor; HandleStart and Document captures
        /// dereference it.
        /// </summary>
        private MainWindow _mainWindowInstance = null;
        /// <summary>
        /// Bytes received for the current request, including the 4-byte size prefix; reset to zero
        /// after a complete request, when the peer closes and on error.
        /// </summary>
        private int _totalMessageSize = 0;
    
        #endregion

        #region Properties
        #endregion

        #region Public methods
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public DevicePluginConnection(Socket socket)
        {
            _stateObject = new StateObject(socket);
        }

        /// <summary>
        /// Default Constructor 
        /// </summary>
        public DevicePluginConnection(Socket socket, MainWindow mainWindow)
        {
            _stateObject       = new StateObject(socket);
            _mainWindowInstance = mainWindow;
        }

        /// <summary>
        /// Debug out
        /// </summary>
        ///<param name="msg">A message string out to debug stream</param>
        private static void DebugOut(string msg)
        {
            if (_loggingEnabled)
            {
                Log.WriteInformation(msg);
            }
        }

        /// <summary>
        /// Start the plugin service
        /// </summary>
        public void Start()
        {
            DebugOut("Start() - Begin Receieve");
    
            try
            {
                // Arms the first asynchronous receive into the 1024-byte buffer; OnDataAvailable
                // continues from there, and an error while arming is only logged, leaving the
                // connection idle.
                _stateObject.ConnectedSocket.BeginReceive(
                _stateObject.Buff, 0, _stateObject.Buff.Length, 
                SocketFlags.None, new AsyncCallback(OnDataAvailable), _stateObject);

                DebugOut("End Start() - Begin Receieve");
            }
            catch (Exception ex)
            {
                Log.WriteError("Error Start() -" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
    
        /// <summary>
        /// Stop the service
        /// </summary>
        public void Stop()
        {
            DebugOut("Stop() - Stop Connection");

            try
            {
                // Returns quietly when already stopped, since a previous Stop clears the state
                // object.
                if(_stateObject == null || _stateObject.ConnectedSocket == null)
                {
                    return;
                }
                
                if (_stateObject.ConnectedSocket.Connected)
                {
                    // Shutdown and Close failures are ignored so the socket reference below is
                    // still cleared.
                    try
                    {
                        _stateObject.ConnectedSocket.Shutdown(SocketShutdown.Both);
                        _stateObject.ConnectedSocket.Close();
                    }catch (Exception){}
                    _stateObject.ConnectedSocket = null;
                }
                // Dropping the state object turns later Stop calls into no-ops.
                _stateObject = null;

                DebugOut("End Stop() - Stop Connection");
            }
            catch (Exception ex)
            {
                Log.WriteError("Error Stop() -" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace +
                               Environment.NewLine + ex.InnerException);
                if (_stateObject.ConnectedSocket != null)
                {
                    _stateObject.ConnectedSocket = null;
                }
                _stateObject = null;
            }
        }
        #endregion
    
        #region Private methods

        /// <summary>
        /// Callback function for the data receive
        /// </summary>
        ///<param name="ar">Reference to device plugin connection</param>
        private void OnDataAvailable(IAsyncResult ar)
        {
            DebugOut("Begin OnDataAvailable()");

            // Start and the re-armed receive both pass _stateObject as the async state, so so and
            // _stateObject are the same object here.
            StateObject so = (StateObject)ar.AsyncState;
            Socket s = so.workSocket;
            try
            {
                // EndReceive returns this chunk's byte count; zero means the peer closed its side,
                // which the else branch handles.
                int read = s.EndReceive(ar);
                _totalMessageSize += read;
                if (read > 0)
                {
                    // Only the first read bytes of buffer are valid; the rest may still hold data
                    // from an earlier chunk.
                    so.BufferList.AddRange(so.buffer.Take(read));
                    //Check if received total bytes is >= actual msg size
                    if ((_totalMessageSize - 4) >= (PluginService.cmdLength(0, so.BufferList.ToArray())))
                    {
                        // Reached once the bytes past the 4-byte prefix cover the length from
                        // PluginService.cmdLength. If it returns 10, a first chunk of 6 bytes
                        // gives 6 - 4 = 2 < 10, so another receive is armed. A second chunk of 8
                        // brings the total to 14, and 14 - 4 = 10 is enough to handle the request.
                        _totalMessageSize = 0;
                        // The whole accumulated buffer is parsed; an exception rethrown by a
                        // handler lands in the catch below.
                        byte[] reply = HandleClientRequest(so.BufferList.ToArray());
                        // Only the reply is sent on this path; a new BeginReceive is armed only in
                        // the branch for incomplete messages.
                        Send(s, reply);
                    }
                    else
                    {
                        //Continue receiving
                        _stateObject.ConnectedSocket.BeginReceive(_stateObject.Buff, 0, _stateObject.Buff.Length,
                SocketFlags.None, new AsyncCallback(OnDataAvailable), _stateObject);
                    }
                }
                else
                {
                    // Set to zero after considering, 
                    // there is partially recevied message
                    // before successful receive
                    _totalMessageSize = 0;

                    // The peer has closed the connection, so a loaded plugin is stopped; each link
                    // is null-checked because there may be no manager, no container or no plugin.
                    if(DevicePluginServer.GetPluginManager() != null &&
                       DevicePluginServer.GetPluginManager().GetPluginContainer != null &&
                       DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin != null)
                    {
                        DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                    }
                }

                DebugOut("End OnDataAvailable()");
            }
            catch (Exception ex)
            {
                // Reached for receive errors and for handler exceptions rethrown by SafeExecute:
                // the counter is cleared, the plugin stopped and a CANCEL/NOK reply carrying the
                // exception message is sent.
                Log.WriteError("Error OnDataAvailable() -" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + ex.InnerException);
    
                _totalMessageSize = 0;

                if (DevicePluginServer.GetPluginManager() != null &&
                    DevicePluginServer.GetPluginManager().GetPluginContainer != null &&
                    DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin != null)
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                }

                // Send checks Connected first, so this reply is dropped when the socket has
                // already closed.
                Send(s, PluginServiceMessage.CreateMsg(PluginCmd.CANCEL, PluginStatus.NOK, ex.Message));
            }
        }
        
        /// <summary>
        /// Send the connection
        /// </summary>
        ///<param name="handler">Socket representing the communication end</param>
        ///<param name="data">Array of bytes that needs to be transferred</param>
        private void Send(Socket handler, byte[] data)
        {
            try
            {
                // A disconnected socket skips the send silently. BeginSend errors are logged here
                // rather than rethrown, so a failing send cannot escape the catch block of
                // OnDataAvailable.
                if (handler.Connected)
                {
                    // The socket itself is the async state, so SendCallback completes the send
                    // without touching _stateObject.
                    handler.BeginSend(data, 0, data.Length, 0,
                        new AsyncCallback(SendCallback), handler);
                }
            }
            catch (Exception exception)
            {
                Log.WriteError(exception);
            }
        }
    
        /// <summary>
        /// Callback function for the SEND command
        /// </summary>
        ///<param name="ar">Handler communication-end between server & client</param>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
    
                // When the socket disconnected meanwhile, EndSend is skipped and only a warning is
                // logged.
                if(handler.Connected)
                {
                    handler.EndSend(ar);
                }
                else
                {
                    Log.WriteWarning("SendCallback() - Not Connected.");
                }
            }
            catch (Exception exception)
            {
                Log.WriteError(exception);
            }
        }
        
        /// <summary>
        /// Handle the Client side request
        /// </summary>
        ///<param name="clientRequest">Client request</param>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleClientRequest(byte[] clientRequest)
        {
            byte[] serverResponse = null;

            // Parses the raw request; the command is the first byte of Command, and the text
            // payload in Message is read by INITIALIZE, GET_PLUGINS and PROPERTY_RESPONSE.
            var pluginServiceMessage = new PluginServiceMessage(clientRequest);

            DebugOut(string.Format("Begin HandleClientRequest(): {0}",pluginServiceMessage.Command[0].ToString()));

            // PING is answered directly; every other known command goes through SafeExecute, so
            // its exception is logged before OnDataAvailable turns it into a CANCEL/NOK reply.
            switch (pluginServiceMessage.Command[0])
            {
                case PluginCmd.PING:
                    serverResponse = HandlePing();
                    break;

                case PluginCmd.INITIALIZE:
                    serverResponse = SafeExecute(() => HandleInitialize(pluginServiceMessage));
                    break;

                case PluginCmd.START:
                    DebugOut("Starting");
                    serverResponse = SafeExecute(() => HandleStart());
                    break;

                case PluginCmd.VALIDATE:
                    serverResponse = SafeExecute(() => HandlePreview());
                    break;

                case PluginCmd.CAPTURE:
                    serverResponse = SafeExecute(() => HandleCapture());
                    break;

                case PluginCmd.GET_PLUGINS:
                    serverResponse = SafeExecute(() => HandleGetPlugins(pluginServiceMessage));
                    break;

                case PluginCmd.STOP:
                    serverResponse = SafeExecute(() => HandleStop());
                    break;

                case PluginCmd.PROPERTY_REQUEST:
                    serverResponse = SafeExecute(() => HandlePluginPropertyRequest());
                    break;

                case PluginCmd.PROPERTY_RESPONSE:
                    serverResponse = SafeExecute(() => HandlePluginPropertyResponse(pluginServiceMessage));
                    break;

                // Unknown command bytes get CANCEL with NOK and the localized UnknownCMD text
                // instead of an echo of the command.
                default:
                    serverResponse = PluginServiceMessage.CreateMsg(PluginCmd.CANCEL, PluginStatus.NOK,
                        Language.GetString("UnknownCMD"));
                    break;
            }

            DebugOut(string.Format("End HandleClientRequest(): {0}", serverResponse.ToString()));

            return serverResponse;
        }

        /// <summary>
        /// Runs a handler between begin and end trace lines named from func.Method.Name; errors are
        /// logged with this type's name and rethrown by a bare throw, which keeps the original
        /// stack trace.
        /// </summary>
        private T SafeExecute<T>(Func<T> func)
        {
            DebugOut(string.Format("--- Begin: {0}() ---", func.Method.Name));

            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Log.WriteError(GetType() + " - " + ex.Message + Environment.NewLine + ex.StackTrace);
                throw;
            }
            finally
            {
                DebugOut(string.Format("--- End: {0}() ---", func.Method.Name));
            }
        }

        /// <summary>
        /// Handle the Ping command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandlePing()
        {
            try
            {
                DebugOut("Begin HandlePing()");

                // Echoes PING with OK and the localized ACK text; no plugin state is consulted.
                byte[] reply = PluginServiceMessage.CreateMsg(PluginCmd.PING, PluginStatus.OK, Language.GetString("ACK"));

                DebugOut(string.Format("Begin HandlePing():{0}", reply.ToString()));

                return reply;
            }
            catch (Exception ex)
            {
                Log.WriteError("Error HandlePing() -" + Environment.NewLine + ex.Message + Environment.NewLine +
                               ex.StackTrace + Environment.NewLine + ex.InnerException);
                return null;
            }
            finally
            {
                DebugOut("End HandlePing()");
            }
        }
    
        /// <summary>
        /// Handle the Initialize command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleInitialize(PluginServiceMessage pluginServiceMessage)
        {
            DebugOut("Begin HandleInitialize()");

            // The payload must be "deviceType:pluginName". For example, "Photo:CamA" gives msg[0]
            // = "Photo", parsed by Enum.Parse into DevType, and msg[1] = "CamA", matched against
            // plugin names. Parts after a second colon are ignored, and a payload without a colon
            // gets NOK with NoType.
            if (pluginServiceMessage.Message.Contains(':'))
            {
                DebugOut("Begin HandleInitialize(); Message.Contains(':')");
                string[] msg = pluginServiceMessage.Message.Split(':');

                // Make sure the existing plugin container stops first before creating a new one.
                if (DevicePluginServer.GetPluginManager().GetPluginContainer != null)
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                }

                // CaptureDevice replaces the container only when a plugin of that type has exactly
                // this name; a type name that Enum.Parse rejects throws, ending in the CANCEL
                // reply sent by OnDataAvailable.
                DevicePluginServer.GetPluginManager().CaptureDevice(msg[0], msg[1]);
                
                if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                    DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
                {
                    return PluginServiceMessage.CreateMsg(PluginCmd.INITIALIZE, PluginStatus.NOK,
                        Language.GetString("NoPlugin"));
                }

                // The outcome is read from PluginStatus afterwards: any state other than Error
                // counts as success, and on Error its Message is returned with NOK.
                DevicePluginServer.GetPluginManager().GetPluginContainer.Initialize();

                if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
                {
                    return PluginServiceMessage.CreateMsg(PluginCmd.INITIALIZE, PluginStatus.OK);
                }
                return PluginServiceMessage.CreateMsg(PluginCmd.INITIALIZE, PluginStatus.NOK,
                        DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message);
            }
            // Send NOK
            byte[] reply = PluginServiceMessage.CreateMsg(PluginCmd.INITIALIZE, PluginStatus.NOK,
                Language.GetString("NoType"));

            DebugOut(string.Format("End HandleInitialize():{0}", reply));

            return reply;
        }
    
        /// <summary>
        /// Handle the Start command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleStart()
        {
            try
            {
                DebugOut("Begin HandleStart()");

                if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                    DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
                {

                    return PluginServiceMessage.CreateMsg(PluginCmd.START, PluginStatus.NOK,
                        Language.GetString("NoPlugin"));
                }
                // Start runs on the main window's dispatcher thread while this thread blocks on
                // Wait until it finishes, so the state checked below is the one after the start.
                var invoke = _mainWindowInstance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Start();
                }));
                if (invoke.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
                {
                    invoke.Wait();
                }
               
                // Checks the state of plugin
                if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
                {
                    return PluginServiceMessage.CreateMsg(PluginCmd.START, PluginStatus.OK,
                        Language.GetString("PluginStarted"));
                }
                // The message is captured before Stop, so the reply carries the status text from
                // the failed start whatever Stop does to PluginStatus.
                string prevMessage = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
                // Demo applet / plugin is still running
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                return PluginServiceMessage.CreateMsg(PluginCmd.START, PluginStatus.NOK,
                    prevMessage);

            }
            finally
            {
                DebugOut("End HandleStart()");
            }

        }
        
        /// <summary>
        /// Handle the Preview command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandlePreview()
        {
            // Stays empty when the container has no OutputImage, so an OK reply can carry zero
            // image bytes.
            byte[] image = new byte[0];

            if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                    DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.VALIDATE, PluginStatus.NOK, 
                    Language.GetString("NoPlugin"));
            }

            // Preview needs the Started state; any other state gives NOK with PluginNotStarted,
            // without touching the plugin.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Started)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.VALIDATE, PluginStatus.NOK, 
                    Language.GetString("PluginNotStarted"));
            }

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // The frame is encoded as JPEG; MemoryStream.ToArray still returns the data
                    // after Close, so the bytes can be read after closing.
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(ms,
                        System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Close();
                    image = ms.ToArray();
                }
            }

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.VALIDATE, PluginStatus.OK, image);
            }

            // Demo applet / plugin is still running
            string prevMessage = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();

            return PluginServiceMessage.CreateMsg(PluginCmd.VALIDATE, PluginStatus.NOK, 
                prevMessage);
        }
    
        /// <summary>
        /// Handle the Capture command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleCapture()
        {
            // Check plugin exits
            if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                    DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                
                return PluginServiceMessage.CreateMsg(PluginCmd.CAPTURE, PluginStatus.NOK, 
                    Language.GetString("NoPlugin"));
            }

            // For Document plugins, the capture function must be called on the STA thread in order for the 
            // ScanningOption register value properly.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.GetType().Name.Equals("Document"))
            {
                // The container is matched by its class name, so only the Document container goes
                // through the dispatcher; Invoke is synchronous, so the image and status read
                // below are those after the capture.
                _mainWindowInstance.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new ThreadStart(() =>
                    {
                        DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
                    }));
            }
            else
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
            }

            // Empty when no image was produced; otherwise holds the JPEG bytes of OutputImage.
            byte[] image = new byte[0];

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(ms,
                        System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Close();
                    image = ms.ToArray();
                }
            }

            // Success requires the Ready state after capture; the container is stopped on both
            // outcomes, so each capture ends the session begun by START.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State ==
                         DCCI.Device.Api.Status.States.Ready)
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();

                return PluginServiceMessage.CreateMsg(PluginCmd.CAPTURE, PluginStatus.OK, image);
            }

            // Demo applet / plugin is still running
            string prevMessage = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
            DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            
            return PluginServiceMessage.CreateMsg(PluginCmd.CAPTURE, PluginStatus.NOK, 
                prevMessage);

        }

        /// <summary>
        /// Handle the GetPlugins command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleGetPlugins(PluginServiceMessage pluginServiceMessage)
        {
            // The payload is a DevType name parsed by Enum.Parse in the manager, and the names of
            // all plugins of that type are joined with colons.
            var plugins = DevicePluginServer.GetPluginManager().DetectedCaptureDevices(pluginServiceMessage.Message);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach(var plugin in plugins)
            {
                sb.Append(plugin);
                sb.Append(":");
            }

            // Remove last ":"
            if(sb.Length > 1)
            {
                // Example: plugins A and B build "A:B:", which is trimmed to "A:B"; with no
                // plugins the empty string is still sent with OK.
                sb.Remove(sb.Length - 1, 1);
            }
            
            return PluginServiceMessage.CreateMsg(PluginCmd.GET_PLUGINS, PluginStatus.OK, sb.ToString());
        }

        /// <summary>
        /// Handle the Stop command
        /// </summary>
        ///<returns>Returns a reply to be sent to client</returns>
        private byte[] HandleStop()
        {
            // STOP is acknowledged with OK whether or not a container exists, so it can be sent at
            // any point in a session.
            if (DevicePluginServer.GetPluginManager() != null &&
                DevicePluginServer.GetPluginManager().GetPluginContainer != null)
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();

                return PluginServiceMessage.CreateMsg(PluginCmd.STOP, PluginStatus.OK);
            }

            return PluginServiceMessage.CreateMsg(PluginCmd.STOP, PluginStatus.OK);
        }

        /// <summary>
        /// Get the plugin properties
        /// </summary>
        /// <returns>Returns a plugin property, if there is no plugin container return null</returns>
        private byte[] HandlePluginPropertyRequest()
        {
            // Check if plugin container exists, return NOK
            if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_REQUEST, PluginStatus.NOK,
                    Language.GetString("NoPlugin"));
            }

            // Get plugin properties
            string properties = DevicePluginServer.GetPluginManager().GetPluginContainer.getPluginProperties();

            // Check for the current plugin status
            if (properties != null &&
                DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != DCCI.Device.Api.Status.States.Error)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_REQUEST, PluginStatus.OK, properties);
            }

            // Exception occured while doing get or current plugin status is ERROR, then return some custome message with NOK
            return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_REQUEST, PluginStatus.NOK,
                    DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message);
        }

        /// <summary>
        /// Set the plugin properties
        /// </summary>
        /// <returns>Returns a reply to be sent to client</returns>
        private byte[] HandlePluginPropertyResponse(PluginServiceMessage pluginServiceMessage)
        {
            // Check if plugin container exists, return NOK
            if (DevicePluginServer.GetPluginManager().GetPluginContainer == null ||
                DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_RESPONSE, PluginStatus.NOK,
                    Language.GetString("NoPlugin"));
            }

            // Send property to plugin
            DevicePluginServer.GetPluginManager().GetPluginContainer.setPluginProperties(pluginServiceMessage.Message);

            // Check for the current plugin status
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != Status.States.Error)
            {
                // Send the response
                return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_RESPONSE, PluginStatus.OK);
            }
            
            // Exception occured while doing set or current plugin status is ERROR, then return some custome message with NOK
            return PluginServiceMessage.CreateMsg(PluginCmd.PROPERTY_RESPONSE, PluginStatus.NOK,
                    DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message);
        }
        #endregion
    }
}
