/*
 * Describes one device: its IP, port and name bytes in the system default encoding. It also holds
 * an ID of ASCII digits built from the IP, and the constructor logs each new device.
 */
using System.Text;

namespace melteDor
{
    class DeviceInfo
    {
        public DeviceInfo(string t_ip, string t_name, int t_port)
        {
            ip = t_ip;
            name = System.Text.Encoding.Default.GetBytes(t_name);
            port = t_port;
            // IPv4 values are 0 to 4294967295, so num falls between 5000000000 and 9294967295. It
            // is always ten digits starting with 5 to 9, which is the form keepAlive copies and
            // procServerMsg decodes.
            long num = Base.ipToInt(ip) + 5000000000;
            id = System.Text.Encoding.Default.GetBytes(num.ToString());
            Base.log("init: device ip(" + ip + "),device id(" + num.ToString() + "),device name(" + t_name + ")");
        }

        public string ip;
        public byte[] name;
        public int port;
        public byte[] id;
    }
}
