// Stand-in for the plugin service's TCP message format: a 4-byte size (big-endian, network order) counting
// the bytes after it, one command byte, one status byte, then the data (text as UTF-8).
using System;
using System.Text;

namespace Calbevex.BELVIZA.DevicePluginServiceUtility
{
    public class PluginServiceMessage
    {
        private const int HeaderLength = 6;

        /// <summary>
        /// Parses a whole received message; bytes past its size are ignored.
        /// </summary>
        public PluginServiceMessage(byte[] message)
        {
            int size = DevicePluginServiceUtilty.cmdLength(0, message);
            Command = new[] { message[4] };
            Message = Encoding.UTF8.GetString(message, HeaderLength, size - 2);
        }

        /// <summary>
        /// The command byte, as a one-byte array.
        /// </summary>
        public byte[] Command { get; }

        /// <summary>
        /// The data as UTF-8 text.
        /// </summary>
        public string Message { get; }

        public static byte[] CreateMsg(byte command, byte status)
        {
            return CreateMsg(command, status, new byte[0]);
        }

        /// <summary>
        /// A null text is sent as no data.
        /// </summary>
        public static byte[] CreateMsg(byte command, byte status, string data)
        {
            return CreateMsg(command, status, Encoding.UTF8.GetBytes(data ?? ""));
        }

        public static byte[] CreateMsg(byte command, byte status, byte[] data)
        {
            byte[] message = new byte[HeaderLength + data.Length];
            int size = 2 + data.Length;
            message[0] = (byte)(size >> 24);
            message[1] = (byte)(size >> 16);
            message[2] = (byte)(size >> 8);
            message[3] = (byte)size;
            message[4] = command;
            message[5] = status;
            Buffer.BlockCopy(data, 0, message, HeaderLength, data.Length);
            return message;
        }
    }

    public static class DevicePluginServiceUtilty
    {
        /// <summary>
        /// The big-endian size field at offset: the number of bytes of the message after it.
        /// </summary>
        public static int cmdLength(int offset, byte[] buffer)
        {
            return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
        }
    }
}
