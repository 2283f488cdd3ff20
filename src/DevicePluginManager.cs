namespace Calbevex.BELVIZA.DevicePluginService
{
    using System.Collections.Generic;
    using Calbevex.BELVIZA.DCCI.Device.Api;
    using Core = Calbevex.BELVIZA.Core;
    using Log = Calbevex.BELVIZA.Utilities.Log;
    using Language = Calbevex.BELVIZA.Utilities.SR;
    using System.Reflection;
    using System.Linq;
    using System;
    using DevicePluginService.REST.Models;

    /// <summary>
    /// Holds at most one plugin container at a time. CaptureDevice replaces it.
    /// </summary>
    public class DevicePluginManager
    {
        private DevicePluginContainer _pluginContainer = null;
        private MainWindow _mainWindowInstance;

        /// <summary>
        /// Default constructor
        /// </summary>
        public DevicePluginManager()
        {
            
        }

        /// <summary>
        /// constructor with a parameter
        /// </summary>
        /// <param name="mainWindowInstance">reference to the parent window of this plugin</param>
        public DevicePluginManager(MainWindow mainWindowInstance)
        {
            _mainWindowInstance = mainWindowInstance;
        }

        /// <summary>
        /// Get/Set data members of this class
        /// </summary>
        public DevicePluginContainer GetPluginContainer
        {
            get { return _pluginContainer; }
            set { _pluginContainer = value; }
        }

        public MainWindow GetMainWindowInstance
        {
            get { return _mainWindowInstance; }
        }

        /// <summary>
        /// Capture the device for the given type
        /// </summary>
        ///<param name="aType">Device type</param>
        public void CaptureDevice(string aType , string pluginName)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
            // DevType.
            var type = (DevType)Enum.Parse(typeof(DevType), aType);
           
            CaptureDevice(type, pluginName);
        }

        /// <summary>
        /// Capture the device for the given type
        /// </summary>
        ///<param name="type">Device type</param> 
        public void CaptureDevice(DevType type , string pluginName)
        {
            // The plugin list is fetched anew on every call.
            var Captures = BELVIZA.Core.Plugins.GetDevicePluginsWOCaching(type);

            foreach (var capture in Captures)
            {

                // The name match is exact and case-sensitive, and the first match wins. Without a
                // match, _pluginContainer keeps its previous value.
                if (capture.Name == pluginName)
                {
                    switch (type)
                    {
                        case DevType.Photo:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.Photo(capture);
                            break;

                        case DevType.Document:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.Document(capture);
                            break;

                        case DevType.Signature:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.Signature(capture);
                            break;

                        case DevType.MagStripe:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.MagStripe(capture);
                            break;

                        case DevType.PinPad:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.PinPad(capture);
                            break;

                        case DevType.FingerprintCapture:
                            _pluginContainer = new Calbevex.BELVIZA.DevicePluginService.FingerprintCapture(capture);
                            break;


                        // An unhandled type is logged, and the current container is left
                        // unchanged.
                        default:
                            Log.WriteError(string.Format(Language.GetString("UnknownPluginType"), type.ToString()));
                            break;
                    }//Switch
                    break;
                }//If
            }//Foreach
        }

        /// <summary>
        /// Check Device available for the respective device type
        /// </summary>
        ///<param name="aType"> Device type</param>
        ///<returns>Returns number of available plugins</returns>
        public List<string> DetectedCaptureDevices(string aType)
        {
            // This throws for an unknown type name, the same as CaptureDevice.
            var type = (DevType)Enum.Parse(typeof(DevType), aType);

            return DetectedCaptureDevices(type);
        }
        
        /// <summary>
        /// Check Device available for the respective device type
        /// </summary>
        ///<param name="type"> Device type</param>
        ///<returns>Returns number of available plugins</returns>
        public List<string> DetectedCaptureDevices(DevType type)
        {
            var devices = Core.Plugins.GetDevicePluginsWOCaching(type);

            List<string> pluginNames = new List<string>();

            foreach (var capture in devices)
            {
                pluginNames.Add(capture.Name);
            }

            return pluginNames;
        }

        /// <summary>
        /// Return the list for the whole plugins using filter function
        /// </summary>
        /// <param name="type">Enum of device type or null</param>
        /// <param name="name">Filter the plugin list by name</param>
        /// <returns>List of plugin for perticular type</returns>
        public List<PluginModel> DetectedCaptureDevices(DevType? type, string name)
        {
            ICaptureDevice[] devices;

            // A null type lists the plugins of every type.
            if (!type.HasValue)
            {
                devices = Core.Plugins.GetDevicePluginsWOCaching();
            }
            else
            {
                devices = Core.Plugins.GetDevicePluginsWOCaching(type.Value);
            }

            // FIlter the plugin list by name
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name filter ignores case.
                devices = devices.Where(x => x.Name.ToLower() == name.ToLower()).ToArray();
            }

            List<PluginModel> plugins = new List<PluginModel>();

            foreach (var device in devices)
            {
                Dictionary<string, object> properties = null;

                // A plugin whose properties cannot be read is logged and left out, so one faulty
                // plugin does not fail the whole list.
                try
                {
                    properties = GetPluginProperties(device, device.Parameters);
                }
                catch(Exception ex)
                {
                    Log.WriteError(ex);
                }

                if(properties != null)
                {
                    plugins.Add(PluginModel.Builder()
                                .DeviceType(device.DeviceType)
                                .Name(device.Name)
                                .Properties(properties)
                                .Build()
                            );
                }
                
            }
            return plugins;
        }

        private Dictionary<string, object> GetPluginProperties(ICaptureDevice plugin, Dictionary<string, object> pluginProperties)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();

            // The dictionary key is not used. Each entry is named after its PropertyInfo.
            foreach (var parameter in pluginProperties)
            {
                // A value that is not a PropertyInfo throws here. The caller catches it and omits
                // this plugin.
                var p = (PropertyInfo)parameter.Value;

                // Get only propertie with get and set methods
                // Exclude admin only properties
                // Only for getter - Title
                // Only for setter -Error, State, ...
                if (p != null && p.GetSetMethod() != null && p.GetGetMethod() != null &&
                    p.Name != "Title" &&
                    p.Name != "Error" &&
                    p.Name != "State")
                {
                    // Only properties with public get and set accessors reach here, because
                    // GetSetMethod() and GetGetMethod() without arguments return null for
                    // non-public accessors.
                    var val = p.GetValue(plugin, null);

                    // Values are sent as strings, with null becoming "". A duplicate property name
                    // makes Add throw, which drops the plugin.
                    properties.Add(p.Name, val == null ? "" : val.ToString());
                }
            }

            return properties;
       }
    }
}
