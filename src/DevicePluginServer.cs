/*
 * Listens on one endpoint with TcpListener and hands each accepted socket to a
 * DevicePluginConnection, together with the main window used for dispatcher calls. The connection
 * table has one slot, so accepting a new client first stops the previous connection, and accepting
 * is re-armed after every callback. The DevicePluginManager is static and reached through
 * GetPluginManager, so every connection drives the same plugin container, and each server
 * constructed replaces it.
 */
namespace Calbevex.BELVIZA.DevicePluginService
{
    using System.Net;
    using System.Net.Sockets;
    using Calbevex.BELVIZA.DCCI.Device.Api;
    using Core = Calbevex.BELVIZA.Core;
    using Log = Calbevex.BELVIZA.Utilities.Log;
    using Language = Calbevex.BELVIZA.Utilities.SR;


    public class DevicePluginServer
    {
        private IPEndPoint _ipEndPoint;
        private TcpListener _listener;
    
        /// <summary>
        /// Slot count; with 1 the index below always wraps back to zero, so at most one connection
        /// is live.
        /// </summary>
        private const int _devicePluginConList = 1;
        private int _devicePluginConnectionCount = 0;
        private DevicePluginConnection[] _devicePluginConnectionList = new DevicePluginConnection[_devicePluginConList];
        private MainWindow _mainWindow;
        /// <summary>
        /// Static and shared with every DevicePluginConnection through GetPluginManager;
        /// constructing another server replaces it along with the container it held.
        /// </summary>
        private static DevicePluginManager _devicePluginManager; 

        
        /// <summary>
        /// Default constructor
        /// </summary>
        ///<param name="toServe">Server End Point</param>
        public DevicePluginServer(IPEndPoint toServe)
        {
            _ipEndPoint = toServe;
            _devicePluginManager = new DevicePluginManager();
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        ///<param name="toServe">Server End Point</param>
        public DevicePluginServer(IPEndPoint toServe, MainWindow mainWindow)
        {
            _ipEndPoint = toServe;
            _mainWindow = mainWindow;
            _devicePluginManager = new DevicePluginManager();
        }

        /// <summary>
        /// Get the Plugin manager
        /// </summary>
        /// <returns>Returns the device plugin manager</returns>
        public static DevicePluginManager GetPluginManager()
        {
            // Null until a DevicePluginServer has been constructed.
            return _devicePluginManager;
        }
        
        /// <summary>
        /// Start the plugin service
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(_ipEndPoint);
            _listener.Start();
            // OnAccept reads _listener directly and never the state argument; the re-armed accept
            // passes null instead.
            _listener.BeginAcceptSocket(OnAccept, _listener);
        }

        /// <summary>
        /// Stop the plugin service
        /// </summary>
        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }

            // Stops every live connection so their sockets are shut down along with the listener.
            for(int deviceCount=0 ; deviceCount < _devicePluginConList ; ++deviceCount)
            {
                if(_devicePluginConnectionList[deviceCount] != null)
                {
                    _devicePluginConnectionList[deviceCount].Stop();
                    _devicePluginConnectionList[deviceCount] = null;
                }
            }
        }

        /// <summary>
        /// Call back function for accepting the client 
        /// </summary>
        ///<param name="res">Reference to the client instance (device plugin connection)</param>
        private void OnAccept(System.IAsyncResult res)
        {
            Log.WriteInformation("Begin OnAccept()");

            try
            {
                // The slot about to be reused is emptied first, so a new client replaces the
                // current one rather than waiting behind it.
                if (_devicePluginConnectionList[_devicePluginConnectionCount] != null)
                {
                    Log.WriteInformation("Begin OnAccept():_devicePluginConnectionList[_devicePluginConnectionCount] != null");
                    _devicePluginConnectionList[_devicePluginConnectionCount].Stop();
                    _devicePluginConnectionList[_devicePluginConnectionCount] = null;
                }
            }
            catch (System.Exception ex)
            {
                Log.WriteError("Error OnAccept() - " + ex.Message + System.Environment.NewLine + ex.StackTrace + System.Environment.NewLine + ex.InnerException);
            }

            try
            {
                // Null after Stop; the callback then neither accepts nor re-arms.
                if (_listener != null)
                {
                    // Accepting is re-armed even when this connection fails, so later clients are
                    // still served; on a stopped listener that throws and is logged below.
                    try
                    {
                        _devicePluginConnectionList[_devicePluginConnectionCount] = new DevicePluginConnection(_listener.EndAcceptSocket(res), _mainWindow);
                        _devicePluginConnectionList[_devicePluginConnectionCount].Start();
                        // Advances round-robin through the slots; with one slot the count goes
                        // from 0 to 1 and wraps straight back to 0.
                        _devicePluginConnectionCount++;
                        if (_devicePluginConnectionCount == _devicePluginConList)
                        {
                            _devicePluginConnectionCount = 0;
                        }
                    }
                    finally
                    {
                        _listener.BeginAcceptSocket(OnAccept, null);
                    }

                }
            }
            catch (System.Exception ex)
            {
                Log.WriteError("Error OnAccept() - " + ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            Log.WriteInformation("End OnAccept()");
        }
    }
}
