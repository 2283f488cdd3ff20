// Stand-in for the command and status codes of the plugin service's TCP messages (values chosen here).
namespace Calbevex.BELVIZA.DCCI.Core
{
    public static class PluginCmd
    {
        public const byte PING = 0x01;
        public const byte INITIALIZE = 0x02;
        public const byte START = 0x03;
        public const byte VALIDATE = 0x04;
        public const byte CAPTURE = 0x05;
        public const byte GET_PLUGINS = 0x06;
        public const byte STOP = 0x07;
        public const byte PROPERTY_REQUEST = 0x08;
        public const byte PROPERTY_RESPONSE = 0x09;
        public const byte CANCEL = 0x0A;
    }

    public static class PluginStatus
    {
        public const byte OK = 0x00;
        public const byte NOK = 0x01;
    }
}
