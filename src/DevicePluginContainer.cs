/*
 * Wraps a capture plugin and holds what it produces, for subclasses that drive the device through
 * Initialize, Start, Capture and Stop. Status and the output result are each guarded by their own
 * lock. OutputImage and OutputData are typed views over the single stored Result, so setting one
 * replaces the other. Plugin settings are read and written by reflection: the plugin's Parameters
 * map names to PropertyInfo objects, and the get and set methods convert them to and from strings.
 * Errors while properties are read or applied are logged and reported through PluginStatus, and
 * the getters then return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calbevex.BELVIZA.DCCI.Device.Api;
using System.Reflection;
using Calbevex.BELVIZA.Utilities;
using System.Drawing;
using Calbevex.BELVIZA.i10n;

namespace Calbevex.BELVIZA.DevicePluginService
{
    public abstract class DevicePluginContainer
    {
        private ICaptureDevice _capturePlugin;
        private Status _pluginStatus;
        private Result _result;
        private Object _outputImages;
        /// <summary>
        /// Separate locks for status and result, so a status update never waits on an output read.
        /// </summary>
        private Object _statusLockObject = new Object();
        private Object _resultLockObject = new Object();

        /// <summary>
        /// The setter swaps the plugin without locking; the property methods read _capturePlugin
        /// directly.
        /// </summary>
        public ICaptureDevice GetPlugin
        {
            get { return _capturePlugin; }
            set { _capturePlugin = value; }
        }

        /// <summary>
        /// The lock makes each read and write of the reference visible across threads; it does not
        /// guard the Status object itself.
        /// </summary>
        public Status PluginStatus
        {
            get
            {
                lock (_statusLockObject)
                {
                    return _pluginStatus;
                }
            }
            set
            {
                lock (_statusLockObject)
                {
                    _pluginStatus = value;
                }
            }
        }

        public Image OutputImage
        {
            get
            {
                // The getter returns a clone, so each caller owns and must dispose its copy while
                // the stored result stays intact. The result is read once, so a result set by
                // another thread meanwhile is not mixed with this one.
                Result result = OutputResult;
                if (result != null)
                    if (result.DataElement != null)
                        if (result.TypeElement.Equals(Result.DataTypes.Image))
                        {
                            // The stored element must be a Bitmap; any other Image subtype makes
                            // this cast throw.
                            System.Drawing.Bitmap image = (System.Drawing.Bitmap)result.DataElement;
                            return (System.Drawing.Bitmap)image.Clone();
                        }
                return null;
            }
            // Replaces whatever Result is stored, including Text or Xml data set through
            // OutputData.
            set
            {
                OutputResult = new Result(Result.DataTypes.Image, value);
            }

        }
        
        /// <summary>
        /// Filled only by the OutputData setter for the Snapshell plugin; unlike the result, it is
        /// not locked.
        /// </summary>
        public Object OutputImages
        {
            set
            {
                _outputImages = value;
            }
            get
            {
                return _outputImages;
            }
        }

        /// <summary>
        /// Returns the element only for Text or Xml results, so an image result reads as null here.
        /// </summary>
        public Object OutputData
        {
            get
            {
                Result result = OutputResult;
                if (result != null)
                    if (result.DataElement != null)
                        if (result.TypeElement.Equals(Result.DataTypes.Text) ||
                            result.TypeElement.Equals(Result.DataTypes.Xml))
                            return result.DataElement;
                return null;
            }
            set
            {
                // Plugins other than Snapshell store the value as Xml. For Snapshell the value
                // must be a Dictionary<Object,Object> with the keys "Images" and "Generals". A
                // wrong type or a missing key throws and reaches the caller; if only "Generals" is
                // missing, OutputImages has already been replaced.
                if (GetPlugin.Name != "Snapshell")
                    OutputResult = new Result(Result.DataTypes.Xml, value);
                else
                {
                    try
                    {
                        System.Collections.Generic.Dictionary<Object, Object> dict = (Dictionary<Object, Object>)value;
                        OutputImages = dict["Images"];
                        OutputResult = new Result(Result.DataTypes.Xml, dict["Generals"]);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Every other output accessor goes through this property and reads the reference once
        /// under the lock.
        /// </summary>
        public Result OutputResult
        {

            get
            {
                lock (_resultLockObject)
                {
                    return _result;
                }
            }
            set
            {
                lock (_resultLockObject)
                {
                    _result = value;
                }
            }
        }

        /// <summary>
        /// The device lifecycle is left to subclasses; nothing in this class calls these methods.
        /// </summary>
        public abstract void Initialize();

        public abstract void Start();

        public abstract void Capture();

        public abstract void Stop();

        
        public DevicePluginContainer(ICaptureDevice plugin)
        {
            _capturePlugin = plugin;
        }

        /// <summary>
        /// Builds a comma-joined "Name:Value" list, for example "Exposure:10,Flash:True", in the
        /// format setPluginProperties parses. Only parameters whose PropertyInfo has public get and
        /// set methods are included, and Title, Error and State are left out. A null value gives an
        /// empty string after the colon. On error the status is set and null is returned.
        /// </summary>
        public string getPluginProperties()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                if (_capturePlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("GetPropError"), null, "FF");
                    return null;
                }

                Dictionary<string, Object> parameters = _capturePlugin.Parameters;

                foreach (KeyValuePair<string, Object> item in parameters)
                {

                    // Any entry that is not a PropertyInfo makes this cast throw, which ends the
                    // whole call in the catch below.
                    PropertyInfo property = (PropertyInfo)item.Value;
                    if (property != null)
                        if (property.GetSetMethod() != null)
                            if (property.GetGetMethod() != null)
                                if (property.Name != "Title")
                                    if (property.Name != "Error")
                                        if (property.Name != "State")
                                        {
                                            if (sb.Length > 0)
                                                sb.Append(",");
                                            sb.Append(property.Name);
                                            sb.Append(":");
                                            object o = property.GetValue(_capturePlugin, null);
                                            sb.Append(o == null ? "" : o.ToString());
                                        }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                PluginStatus = new Status(Status.States.Error, string.Format(Strings.UnexpectedGetPropsError, ex.Message), ex.StackTrace, "FF");
                Log.WriteError(ex);
            }
            return null;
        }

        /// <summary>
        /// Values from GetPluginProperties are always strings, so the cast to string does not fail.
        /// </summary>
        public List<Calbevex.BELVIZA.DevicePluginService.REST.Models.PropertyModel> GetPluginPropertyModel()
        {
            List < Calbevex.BELVIZA.DevicePluginService.REST.Models.PropertyModel > list = new List<Calbevex.BELVIZA.DevicePluginService.REST.Models.PropertyModel>();

            // A null result from GetPluginProperties is passed on as null; the failure itself is
            // reported through PluginStatus.
            var propDict = GetPluginProperties();
            if (propDict == null)
                return null;

            foreach (KeyValuePair<string, Object> item in propDict)
            {
                list.Add(Calbevex.BELVIZA.DevicePluginService.REST.Models.PropertyModel.Builder().Name(item.Key).Value((string)item.Value).Build());
            }

            return list;
        }

        /// <summary>
        /// Uses the same filter as getPluginProperties but returns a dictionary keyed by property
        /// name. Parameters is copied first, so the loop enumerates a snapshot. Two entries whose
        /// properties share a name make Add throw, and the call then returns null.
        /// </summary>
        public Dictionary<string, Object> GetPluginProperties()
        {
            Dictionary<string, Object> list = new Dictionary<string, Object>();


            try
            {
                if (_capturePlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("GetPropError"), null, "FF");
                    return null;
                }

                Dictionary<string, Object> parameters = new Dictionary<string, Object>(_capturePlugin.Parameters);

                foreach (KeyValuePair<string, Object> item in parameters)
                {
                    PropertyInfo property = (PropertyInfo)item.Value;

                    if (property != null)
                        if (property.GetSetMethod() != null)
                            if (property.GetGetMethod() != null)
                                if (property.Name != "Title")
                                    if (property.Name != "Error")
                                        if (property.Name != "State")

                            {
                                
                                object o = property.GetValue(_capturePlugin, null);
                                list.Add(property.Name, o == null ? "" : o.ToString());
                            }
                }
                return list;
            }
            catch (Exception ex)
            {

                PluginStatus = new Status(Status.States.Error, string.Format(Strings.UnexpectedGetPropsError, ex.Message), ex.StackTrace, "FF");
                Log.WriteError(ex);
            }
            return null;
        }

        /**
         * Reads the device plugin properties from the received string swaps them with the existing device plugin properties
         * @param args properties in a string
         */
        public void setPluginProperties(string pluginPropertiesString)
        {
            try
            {
                // Get user properties
                Dictionary<string, string> user = new Dictionary<string, string>();

                // Example: "Exposure:10,Flash:true" becomes two pairs. A pair without a colon, or
                // a repeated name, throws here before any property is touched, and the call ends
                // as an error. A value containing a colon keeps only the text before that colon.
                string[] pluginProperties = pluginPropertiesString.Split(',');

                foreach (string prop in pluginProperties)
                {
                    string[] propPair = prop.Split(':');
                    user.Add(propPair[0], propPair[1]);
                }

                // Get device plugin properties
                if (_capturePlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("SetPropError"), null, "FF");
                    return;
                }

                Dictionary<string, Object> parameters = _capturePlugin.Parameters;

                foreach (KeyValuePair<string, string> item in user)
                {
                    // Unknown names are skipped; properties of types other than string, bool, int
                    // and long are left unchanged. Properties are set one at a time, so a parse
                    // failure such as "Flash:yes" leaves earlier ones already applied.
                    if (parameters.ContainsKey(item.Key))
                    {
                        PropertyInfo property = (PropertyInfo)parameters[item.Key];
                        if (property.PropertyType == typeof(string))
                            property.SetValue(_capturePlugin, item.Value, null);
                        else if (property.PropertyType == typeof(bool))
                            property.SetValue(_capturePlugin, bool.Parse(item.Value), null);
                        else if (property.PropertyType == typeof(int))
                            property.SetValue(_capturePlugin, Int32.Parse(item.Value), null);
                        else if (property.PropertyType == typeof(long))
                            property.SetValue(_capturePlugin, Int64.Parse(item.Value), null);
                    }
                    else
                        continue; // skip this property if not valid
                }
            }
            catch (Exception ex)
            {
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedSetPropsError"), ex.Message), ex.StackTrace, "FF");
                Log.WriteError(ex);
            }

        }


        /// <summary>
        /// A duplicate name makes Add throw outside any try, so that error reaches the caller
        /// instead of PluginStatus.
        /// </summary>
        public void SetPluginProperties(List<Calbevex.BELVIZA.DevicePluginService.REST.Models.PropertyModel> properties)
        {
            Dictionary<string, string> propertyPairs = new Dictionary<string, string>();

            foreach (var prop in properties)
            {
                propertyPairs.Add(prop.Name, prop.Value);
            }

            SetPluginProperties(propertyPairs);
        }

        /**
         * Sets the Device plugin properties
         * @param propertyPair A mandatory Dict that replaces the existing device plugin properties
         */
        public void SetPluginProperties(Dictionary<string, string> propertyPair)
        {
            
            try
            {
                // Get device plugin properties
                if (_capturePlugin == null)
                {
                    PluginStatus = new Status(Status.States.Error, SR.GetString("SetPropError"), null, "FF");
                    return;
                }

                // The copy uses a case-insensitive comparer, so "exposure" finds "Exposure". If
                // the plugin has two names that differ only by case, the copy itself throws and
                // the call ends in the catch.
                Dictionary<string, Object> parameters = new Dictionary<string, Object>(_capturePlugin.Parameters, StringComparer.InvariantCultureIgnoreCase);

                foreach (KeyValuePair<string, string> item in propertyPair)
                {
                    // Unlike setPluginProperties, an unknown name is an error here: it throws
                    // after any earlier pairs in enumeration order have been applied. Int16 is
                    // also supported.
                    if (parameters.ContainsKey(item.Key))
                    {
                        PropertyInfo property = (PropertyInfo)parameters[item.Key];
                        if (property.PropertyType == typeof(string))
                            property.SetValue(_capturePlugin, item.Value, null);
                        else if (property.PropertyType == typeof(bool))
                            property.SetValue(_capturePlugin, bool.Parse(item.Value), null);
                        else if (property.PropertyType == typeof(Int16))
                            property.SetValue(_capturePlugin, Int16.Parse(item.Value), null);
                        else if (property.PropertyType == typeof(Int32))
                            property.SetValue(_capturePlugin, Int32.Parse(item.Value), null);
                        else if (property.PropertyType == typeof(Int64))
                            property.SetValue(_capturePlugin, Int64.Parse(item.Value), null);
                    }
                    else
                    {
                        throw new Exception(string.Format("Property `{0}` is not valid.", item.Key));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error and its stack trace go to PluginStatus and the log; nothing is
                // rethrown.
                PluginStatus = new Status(Status.States.Error, string.Format(SR.GetString("UnexpectedSetPropsError"), ex.Message), ex.StackTrace, "FF");
                Log.WriteError(ex);
                
            }
        }
    }
}
