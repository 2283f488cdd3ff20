// Stand-in for the device plugins: a plain device that reads its capture from a file; no real device is rebuilt.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Calbevex.BELVIZA.DCCI.Device.Api;

namespace Calbevex.BELVIZA.DCCI.Device.Demo
{
    /// <summary>
    /// Calls are synchronous; each state is set before the status delegate hears of it.
    /// </summary>
    public abstract class FileDevice : ICaptureDevice
    {
        private readonly Result.DataTypes _dataType;
        private readonly bool _sendsPreview;
        private volatile Status.States _state;
        private statusDelegate _status;
        private previewResultDelegate _preview;
        private capturedResultDelegate _captured;

        protected FileDevice(string name, DevType type, string fileName, Result.DataTypes dataType, bool sendsPreview)
        {
            Name = name;
            DeviceType = type;
            InputFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            _dataType = dataType;
            _sendsPreview = sendsPreview;
            Parameters = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => p.Name, p => (object)p);
        }

        public string Name { get; }

        public DevType DeviceType { get; }

        /// <summary>
        /// Each public property's name to its PropertyInfo; the delegates are explicit so they are not listed.
        /// </summary>
        public Dictionary<string, object> Parameters { get; }

        public Status.States State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string Error { get; set; }

        /// <summary>
        /// The file the device reads: an image, or text for PIN pad and magnetic stripe.
        /// </summary>
        public string InputFile { get; set; }

        statusDelegate ICaptureDevice.StatusDelegate
        {
            get { return _status; }
            set { _status = value; }
        }

        previewResultDelegate ICaptureDevice.PreviewResultDelegate
        {
            get { return _preview; }
            set { _preview = value; }
        }

        capturedResultDelegate ICaptureDevice.CapturedResultDelegate
        {
            get { return _captured; }
            set { _captured = value; }
        }

        /// <summary>
        /// The parameters are this device's own PropertyInfos, so there is nothing to apply.
        /// </summary>
        public void Initialize(Dictionary<string, object> parameters)
        {
            Error = null;
            Report(Status.States.Initialized, null);
        }

        /// <summary>
        /// Image devices send the file as a preview frame first.
        /// </summary>
        public void Start()
        {
            if (_sendsPreview)
            {
                Result frame = Read();
                if (frame == null)
                {
                    return;
                }
                _preview?.Invoke(frame);
            }
            Report(Status.States.Started, null);
        }

        public virtual void Capture(Dictionary<string, object> customState)
        {
            Report(Status.States.Capturing, null);
            Deliver();
        }

        /// <summary>
        /// A started device goes back to Initialized; other states stay (the range relies on the order of States).
        /// </summary>
        public virtual void Stop()
        {
            if (State >= Status.States.Started && State <= Status.States.Ready)
            {
                State = Status.States.Initialized;
            }
        }

        public void Terminate()
        {
            _status = null;
            _preview = null;
            _captured = null;
        }

        /// <summary>
        /// Sends the file as the captured result and reports Ready, or reports Error.
        /// </summary>
        protected void Deliver()
        {
            Result result = Read();
            if (result != null)
            {
                _captured?.Invoke(result);
                Report(Status.States.Ready, null);
            }
        }

        /// <summary>
        /// The file as a result, or null after reporting Error when it cannot be read.
        /// </summary>
        private Result Read()
        {
            try
            {
                if (_dataType == Result.DataTypes.Text)
                {
                    return new Result(_dataType, File.ReadAllText(InputFile));
                }
                // Loaded into memory so the file is not kept locked.
                using (var stream = new MemoryStream(File.ReadAllBytes(InputFile)))
                using (var image = new Bitmap(stream))
                {
                    return new Result(_dataType, new Bitmap(image));
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                Report(Status.States.Error, ex.Message);
                return null;
            }
        }

        protected void Report(Status.States state, string message)
        {
            State = state;
            _status?.Invoke(new Status(state, message, null, state == Status.States.Error ? "FF" : "00"));
        }
    }
}
