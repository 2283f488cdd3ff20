/*
 * A static REST client that forwards capture-manager calls to endpoints chosen per device type.
 * The static constructor reads six base URLs from an XML file and builds one Spring.NET
 * RestTemplate per URL, with a timeout taken from app settings. setTemplateType then picks the
 * active template and type, shared by the whole process. Initialize, Start, Preview, Capture, Stop
 * and the two plugin property calls each send a request through that template and read the reply
 * as a string. They deserialize it into a response model, and on any failure they log it and
 * return null. useProxy tells whether the active type points anywhere other than one fixed local
 * URL.
 */
using Spring.Http.Client;
using Spring.Http.Converters;
using Spring.Http.Converters.Json;
using Spring.Rest.Client;
using System;
using Nancy.Json;
using System.Xml;
using Calbevex.BELVIZA.Utilities;
using System.Configuration;
using Calbevex.BELVIZA.DevicePluginService.REST;

namespace Calbevex.BELVIZA.DevicePluginService.Proxy
{
    public class DeviceProxy
    {
        /// <summary>
        /// Here's where were going to use our Spring.NET RestTemplate to 
        /// do the talking.
        /// </summary>
        private static RestTemplate template;
        /// <summary>
        /// Holds the name last passed to setTemplateType; only useProxy reads it.
        /// </summary>
        private static String _type;
        /// <summary>
        /// Base URLs per device type, read once in the static constructor and compared again by
        /// useProxy.
        /// </summary>
        private static String photoURL;
        private static String magstripeURL;
        private static String signatureURL;
        private static String documentURL;
        private static String pinPadURL;
        private static String fingerprintCaptureURL;
        /// <summary>
        /// One template per device type, each with its own base URL and request factory.
        /// </summary>
        private static RestTemplate photoTemplate;
        private static RestTemplate magstripeTemplate;
        private static RestTemplate signatureTemplate;
        private static RestTemplate documentTemplate;
        private static RestTemplate pinPadTemplate;
        private static RestTemplate fingerprintCaptureTemplate;

        /// <summary>
        /// Runs once before first use. A missing config file, node or setting throws here, and
        /// every later access to the type then fails with TypeInitializationException.
        /// </summary>
        static DeviceProxy()
        {
            photoURL = getURLString("Config/DeviceURL/Photo");
            magstripeURL = getURLString("Config/DeviceURL/MagStripe");
            signatureURL = getURLString("Config/DeviceURL/Signature");
            documentURL = getURLString("Config/DeviceURL/Document");
            pinPadURL = getURLString("Config/DeviceURL/PinPad");
            fingerprintCaptureURL = getURLString("Config/DeviceURL/FingerprintCapture");

            photoTemplate = CreateTemplate(photoURL);
            magstripeTemplate = CreateTemplate(magstripeURL);
            signatureTemplate = CreateTemplate(signatureURL);
            documentTemplate = CreateTemplate(documentURL);
            pinPadTemplate = CreateTemplate(pinPadURL);
            fingerprintCaptureTemplate = CreateTemplate(fingerprintCaptureURL);
        }
        
        private static String getURLString(String ConfigKey)
        {
            // The file is loaded again for every key, so the six lookups read it six times. The
            // relative path is resolved against the current working directory.
            XmlDocument docX = new XmlDocument();
            docX.Load("DeviceProxyConfig.xml");
            // ConfigKey is an XPath from the document root; for example, Config/DeviceURL/Photo
            // selects the Photo element under DeviceURL, and its text is the URL. A missing node
            // yields null and throws here.
            return docX.SelectSingleNode(ConfigKey).InnerText;
        }                   
        
        private static RestTemplate CreateTemplate(String typedUrlFromConfig)
        {
            WebClientHttpRequestFactory factory = new WebClientHttpRequestFactory();
            // WorkstationTimeout is in seconds, so a setting of 30 gives a 30000 ms timeout. A
            // missing or non-numeric value makes int.Parse throw.
            factory.Timeout = 1000 * int.Parse(ConfigurationManager.AppSettings["WorkstationTimeout"]);

            // The URL becomes the base address against which the relative CaptureManager paths
            // below are resolved.
            RestTemplate template = new RestTemplate(typedUrlFromConfig);
            template.RequestFactory = factory;

            return template;
        }

        public static RestTemplate GetTypedTemplate(String type)
        {
            try
            {
                // Matching is exact and case-sensitive. An unknown name, or null, falls to default
                // and yields null.
                switch (type)
                {
                    case "Photo":
                        return photoTemplate;
                    case "MagStripe":
                        return magstripeTemplate;
                    case "Signature":
                        return signatureTemplate;
                    case "Document":
                        return documentTemplate;
                    case "PinPad":
                        return pinPadTemplate;
                    case "FingerprintCapture":
                        return fingerprintCaptureTemplate;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
                return null;
            }
        }

        public static void setTemplateType(String type)
        {
            try
            {
                // Every request method below sends through this static field, so this must be
                // called first. The choice applies to all callers until the next call, and an
                // unknown type stores null.
                template = GetTypedTemplate(type);
                _type = type;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        public static InitializeResponseModel Initialize(String type, string pluginName)
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // Placeholders are filled in order from the array, not by name. The route is a POST
                // that also binds from the query.
                String s = template.PostForObject<String>("CaptureManager/Initialize?deviceType={type}&pluginName={name}", null, new Object[] { type, pluginName});

                // The reply is parsed from a raw string with no type resolver and Int32.MaxValue
                // as the maximum JSON length. The recursion limit and the casing and ISO 8601 date
                // options come from JsonSettings.
                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<InitializeResponseModel>(s);
            }
            catch (Exception e)
            {
                // Any failure is logged and returned as null, so callers must check the result.
                // This includes a null template when no known type was selected.
                Log.WriteError(e);
                return null;
            }
        }
        
        public static StartResponseModel Start()
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // A GET with no parameters; the device is identified only by the selected
                // template's base URL.
                String s = template.GetForObject<String>("CaptureManager/Start");

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<StartResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static PreviewAwareResponseModel Preview(Boolean analyzePhoto)
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // The single value fills the {type} placeholder by position, and bool.ToString
                // sends True or False.
                String s = template.GetForObject<String>("CaptureManager/Preview?analyzePhoto={type}", new Object[] { analyzePhoto.ToString() });

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<PreviewAwareResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static CaptureResponseModel Capture(Boolean autoCrop)
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // autoCrop is sent the same way, so the query reads autoCrop=True or
                // autoCrop=False.
                String s = template.GetForObject<String>("CaptureManager/Capture?autoCrop={type}", new Object[] { autoCrop.ToString() });

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<CaptureResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static StopResponseModel Stop()
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // Uses the same shared template, so after setTemplateType changes the type, Stop
                // targets the new type's endpoint.
                String s = template.GetForObject<String>("CaptureManager/Stop");

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<StopResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static SetPluginPropertiesResponseModel SetPluginProperties(String properties)
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // A POST with no body; the whole properties string is sent as the Properties query
                // value.
                String s = template.PostForObject<String>("CaptureManager/SetPluginProperties?Properties={properties}", null, new Object[] { properties });

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<SetPluginPropertiesResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static GetPluginPropertiesResponseModel GetPluginProperties()
        {
            try
            {
                template.MessageConverters.Add(new DataContractJsonHttpMessageConverter());

                // A GET with no parameters; the reply is parsed into the property model below.
                String s = template.GetForObject<String>("CaptureManager/GetPluginProperties");

                JavaScriptSerializer serializer = new JavaScriptSerializer(null, false, Int32.MaxValue, JsonSettings.MaxRecursions, JsonSettings.RetainCasing, JsonSettings.ISO8601DateFormat);

                return serializer.Deserialize<GetPluginPropertiesResponseModel>(s);
            }
            catch (Exception e)
            {
                Log.WriteError(e);
                return null;
            }
        }

        public static Boolean useProxy()
        {
            try
            {
                // A null _type, as before any setTemplateType call, takes the default branch and
                // returns false.
                switch (_type)
                {
                    case "Photo":
                        // The comparison is an exact string match. The same location written with
                        // a trailing slash or a host name counts as different, so true is
                        // returned.
                        return !photoURL.Equals("http://127.0.0.1:9910");
                    case "MagStripe":
                        return !magstripeURL.Equals("http://127.0.0.1:9910");
                    case "Signature":
                        return !signatureURL.Equals("http://127.0.0.1:9910");
                    case "Document":
                        return !documentURL.Equals("http://127.0.0.1:9910");
                    case "PinPad":
                        return !pinPadURL.Equals("http://127.0.0.1:9910");
                    case "FingerprintCapture":
                        return !fingerprintCaptureURL.Equals("http://127.0.0.1:9910");
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
                return false;
            }
        }
    }
}
