/*
 * Static helpers for an append-only log file, IPv4 conversion between dotted text and integer, and
 * UDP traffic. Each send creates and disposes its own socket bound to an ephemeral port. keepAlive
 * builds and sends the 90-byte status frame to server port 8206.
 */
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace melteDor
{
    class Base
    {
        static string file = System.AppDomain.CurrentDomain.BaseDirectory + @"\log.txt";
        public static void log(string msg)
        {
            // Opens and closes the file on every call. Each line is prefixed with the local time
            // and ASCII-encoded, so non-ASCII characters are written as '?'.
            System.IO.FileStream writer = new System.IO.FileStream(@file, System.IO.FileMode.Append);
            if (writer == null)
            {
                return;
            }
            byte[] str_bytes = System.Text.Encoding.ASCII.GetBytes(System.DateTime.Now.ToString() + " " + msg + "\r\n");
            writer.Write(str_bytes, 0, str_bytes.Length);
            writer.Close();
        }

        public static long ipToInt(string ip)
        {
            string[] fields = ip.Split('.');
            return (long.Parse(fields[0]) << 24) | (long.Parse(fields[1]) << 16) | (long.Parse(fields[2]) << 8) | long.Parse(fields[3]);
        }

        public static string intToIp(long ip)
        {
            StringBuilder sb = new StringBuilder();
            // Masks each octet back out, the inverse of ipToInt.
            sb.Append((ip >> 24) & 0xff).Append(".");
            sb.Append((ip >> 16) & 0xff).Append(".");
            sb.Append((ip >> 8) & 0xff).Append(".");
            sb.Append(ip & 0xff);
            return sb.ToString();
        }

        /// <summary>
        /// Without an endpoint the socket binds to any interface on an ephemeral port. A bind
        /// failure is printed and returns null.
        /// </summary>
        public static Socket createSocket(EndPoint ep = null)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                if (ep == null)
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                }
                else
                {
                    socket.Bind(ep);
                }
            }
            catch (SocketException e)
            {
                socket.Close();
                System.Console.WriteLine("create socket error:" + e.SocketErrorCode.ToString());
                return null;
            }
            return socket;
        }

        public static void sendMsg(string ip, int port, byte[] msg, int len)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(ip), port);
            using Socket socket = createSocket();
            socket.SendTo(msg, len, SocketFlags.None, remote);
        }

        public static void sendMsg(string ip, int port, DeviceCmd cmd)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(ip), port);
            using Socket socket = createSocket();
            socket.SendTo(cmd.m_cmd, cmd.m_len, SocketFlags.None, remote);
        }

        public static int sendMsgAndGetReturn(DeviceInfo device, DeviceCmd cmd, ref byte[] data)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Parse(device.ip), device.port);
            using Socket socket = createSocket();
            int recv_len = 0;
            socket.SendTo(cmd.m_cmd, cmd.m_len, SocketFlags.None, remote);
            // The 100 ms timeout applies only to the reply. Any receive failure returns 0.
            socket.ReceiveTimeout = 100;
            try
            {
                recv_len = socket.ReceiveFrom(data, SocketFlags.None, ref remote);
            }
            catch
            {
                return recv_len;
            }
            return recv_len;
        }
        /// <summary>
        /// The frame starts with 0x68, 0x55, 0, 0x68, where 0x55 (85) counts bytes 4 through 88. It
        /// then carries 0x81, the ten-byte ID at 5 to 14, the name cut to 32 bytes at 15 to 46,
        /// status at 47 and zeros at 48 to 87.
        /// </summary>
        public static void keepAlive(DeviceInfo device, byte status, string serverIp)
        {
            byte[] msg = new byte[0x100];
            byte sum = 0;
            msg[0] = 0x68;
            msg[1] = 0x55;
            msg[2] = 0;
            msg[3] = 0x68;
            msg[4] = 0x81;
            for (int i = 0; i < 10; i++)
            {
                msg[i + 5] = device.id[i];
            }
            for (int i = 0; i < device.name.Length && i < 32; i++)
            {
                msg[i + 15] = device.name[i];
            }
            msg[47] = status;
            for (int i = 0; i < 40; i++)
            {
                msg[i + 48] = 0;
            }

            // The checksum at byte 88 is the byte sum of bytes 4 to 87, wrapping at 256. Byte 89
            // is set to 3.
            for (int i = 4; i < 88; i++)
            {
                sum += msg[i];
            }
            msg[89] = 3;
            msg[88] = sum;
            try
            {
                using Socket sendSock = createSocket();
                sendSock.SendTo(msg, 90, SocketFlags.None, new IPEndPoint(IPAddress.Parse(serverIp), 8206));
            }
            catch
            {
            }
        }
    }
}
