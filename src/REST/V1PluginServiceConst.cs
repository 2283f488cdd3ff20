namespace Calbevex.BELVIZA.DevicePluginService.REST
{
    /// <summary>
    /// Constants used when executing requests and responding to the client.
    /// </summary>
    class PluginServiceConst
    {
        /// <summary>
        /// Ping sent to the server to keepalive the connection. The server will respond with an ACK.
        /// </summary>
        public const string PING = "PING";
        /// <summary>
        /// Command names echoed back in the Command field of each response so clients can match
        /// replies to requests.
        /// </summary>
        public const string START = "START";
        public const string PREVIEW = "PREVIEW";
        public const string CAPTURE = "CAPTURE";
        public const string INITIALIZE = "INITIALIZE";
        public const string GETPLUGINS = "GETPLUGINS";
        public const string STOP = "STOP";
        public const string UNKNOWN = "UNKNOWN";
        public const string GETPLUGINPROPERTIES = "GETPLUGINPROPERTIES";
        public const string SETPLUGINPROPERTIES = "SETPLUGINPROPERTIES";
        public const string STRINGMSG = "STRINGMSG";
        public const string BYTEARRAY = "BYTEARRAY";
        public const string STATUS = "STATUS";
        /// <summary>
        /// Values used in the Status field of responses.
        /// </summary>
        public const string SUCCESS = "SUCCESS";
        public const string FAIL = "FAIL";
        public const string ACK = "ACK";
    }

    /// <summary>
    /// The model that represents an InitializeRequest from the client.
    /// </summary>
    public class InitializeRequestModel
    {
        /// <summary>
        /// Device type as text; it is passed on as a string rather than a DevType value.
        /// </summary>
        public string DeviceType;
        public string PluginName;
    }

    /// <summary>
    /// The model that represents an SetPluginPropertiesRequest from the client.
    /// </summary>
    public class SetPluginPropertiesRequestModel
    {
        /// <summary>
        /// Properties arrive as one string in this request model.
        /// </summary>
        public string Properties;
    }

    /// <summary>
    /// Base response model containing the basic response properties
    /// For the type of request we sent, and the status of that request.
    /// </summary>
    public class ResponseModelV2 : IResponseModel
    {
        /// <summary>
        /// Every version-one reply carries the command it answers, a SUCCESS or FAIL status and a
        /// message.
        /// </summary>
        public string Command { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The model that represents an VersionInfoResponseModel to the client.
    /// </summary>
    class VersionInfoResponseModel
    {
        public string Version;
    }

    /// <summary>
    /// The model that represents a PingResponse to the client.
    /// </summary>
    public class PingResponseModel : ResponseModelV2
    {
        public PingResponseModel()
        {
            // A ping reply is fixed: PING command, SUCCESS status and ACK message.
            Command = PluginServiceConst.PING;
            Status = PluginServiceConst.SUCCESS;
            Message = PluginServiceConst.ACK;
        }
    }

    /// <summary>
    /// The model that represents an InitializeResponse to the client.
    /// </summary>
    public class InitializeResponseModel : ResponseModelV2
    {
        public InitializeResponseModel()
        {
            Command = PluginServiceConst.INITIALIZE;
        }
    }

    /// <summary>
    /// The model that represents a StartResponse to the client.
    /// </summary>
    public class StartResponseModel : ResponseModelV2
    {
        public StartResponseModel()
        {
            Command = PluginServiceConst.START;
        }
    }
    
    /// <summary>
    /// The model that represents a PreviewAwareResponse to the client.
    /// </summary>
    public class PreviewAwareResponseModel : ResponseModelV2
    {
        /// <summary>
        /// IsFace and IsCompliant report analysis results next to the preview image.
        /// </summary>
        public bool IsFace;
        public bool IsCompliant;
        /// <summary>
        /// AwareData is typed as object so any analysis result shape can be serialized.
        /// </summary>
        public object AwareData;
        public string Image;


        public PreviewAwareResponseModel()
        {
            Command = PluginServiceConst.PREVIEW;
        }
    }

    /// <summary>
    /// The model that represents a CaptureAwareResponse to the client.
    /// </summary>
    public class CaptureAwareResponseModel : ResponseModelV2
    {
        public bool IsFace;
        public bool IsCompliant;
        public object Data;
        public object AwareData;
        public string Image;

        public CaptureAwareResponseModel()
        {
            Command = PluginServiceConst.CAPTURE;
        }
    }

    /// <summary>
    /// The model that represents a CaptureResponse to the client.
    /// </summary>
    public class CaptureResponseModel : ResponseModelV2
    {
        public object Data;
        public string Image;

        public CaptureResponseModel()
        {
            Command = PluginServiceConst.CAPTURE;
        }
    }
    
    /// <summary>
    /// The model that represents a GetPluginsResponse to the client.
    /// </summary>
    public class GetPluginsResponseModel : ResponseModelV2
    {
        public object Plugins;

        public GetPluginsResponseModel()
        {
            Command = PluginServiceConst.GETPLUGINS;
        }
    }

    /// <summary>
    /// The model that represents a StopResponse to the client.
    /// </summary>
    public class StopResponseModel : ResponseModelV2
    {
        public StopResponseModel()
        {
            Command = PluginServiceConst.STOP;
        }
    }

    /// <summary>
    /// The model that represents a GetPluginPropertiesResponse to the client.
    /// </summary>
    public class GetPluginPropertiesResponseModel : ResponseModelV2
    {
        public System.Collections.Generic.Dictionary<string, object> Properties;

        public GetPluginPropertiesResponseModel()
        {
            Command = PluginServiceConst.GETPLUGINPROPERTIES;
            // The dictionary starts empty so a reply with no properties serializes as an empty
            // object rather than null.
            Properties = new System.Collections.Generic.Dictionary<string, object>();
        }
    }

    /// <summary>
    /// The model that represents a SetPluginPropertiesResponse to the client.
    /// </summary>
    public class SetPluginPropertiesResponseModel : ResponseModelV2
    {
        public SetPluginPropertiesResponseModel()
        {
            Command = PluginServiceConst.SETPLUGINPROPERTIES;
        }
    }
}
