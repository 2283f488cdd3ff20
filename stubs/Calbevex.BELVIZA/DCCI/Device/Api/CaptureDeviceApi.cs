// Stand-in for the capture device plugin API: device types, status, results, callbacks and the plugin interface.
using System.Collections.Generic;

namespace Calbevex.BELVIZA.DCCI.Device.Api
{
    /// <summary>
    /// Kinds of capture device; the names are also container class names and device keys.
    /// </summary>
    public enum DevType
    {
        Photo,
        Document,
        Signature,
        MagStripe,
        PinPad,
        FingerprintCapture
    }

    public class Status
    {
        public enum States
        {
            Initializing,
            StartInitialization,
            Initialized,
            /// <summary>Previewing: the device is ready for a capture.</summary>
            Started,
            Capturing,
            REC,
            StandBy,
            /// <summary>A capture has finished and its result was delivered.</summary>
            Ready,
            Error
        }

        public Status(States state, string message, string details, string code)
        {
            State = state;
            Message = message;
            Details = details;
            Code = code;
        }

        public States State { get; }
        public string Message { get; }
        public string Details { get; }
        public string Code { get; }
    }

    public class Result
    {
        public enum DataTypes
        {
            Image,
            Text,
            Xml,
            DeviceImageInfo,
            DeviceCapturedData
        }

        public Result(DataTypes type, object data)
        {
            TypeElement = type;
            DataElement = data;
        }

        public DataTypes TypeElement { get; }
        public object DataElement { get; }

        /// <summary>
        /// An extra result set a plugin may attach.
        /// </summary>
        public object Results { get; set; }
    }

    public delegate void statusDelegate(Status status);

    public delegate void previewResultDelegate(Result result);

    public delegate void capturedResultDelegate(Result result);

    public interface ICaptureDevice
    {
        string Name { get; }
        DevType DeviceType { get; }

        /// <summary>
        /// Property name to its PropertyInfo on the plugin.
        /// </summary>
        Dictionary<string, object> Parameters { get; }

        Status.States State { get; set; }
        string Error { get; set; }
        statusDelegate StatusDelegate { get; set; }
        previewResultDelegate PreviewResultDelegate { get; set; }
        capturedResultDelegate CapturedResultDelegate { get; set; }

        void Initialize(Dictionary<string, object> parameters);
        void Start();
        void Capture(Dictionary<string, object> customState);
        void Stop();
        void Terminate();
    }
}
