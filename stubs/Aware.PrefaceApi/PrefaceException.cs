// Stand-in for the face analysis SDK's errors: the error codes the stand-in raises.
using System;

namespace Aware.PrefaceApi
{
    public class ErrorInfo
    {
        public enum errorCode
        {
            ALREADY_INITIALIZED,
            FACE_NOT_FOUND
        }
    }

    public class PrefaceException : Exception
    {
        public PrefaceException(ErrorInfo.errorCode code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorInfo.errorCode Code { get; }
    }
}
