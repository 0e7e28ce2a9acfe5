/*
 * Relays commands between a server and UDP-controlled devices. The constructor reads the device
 * list from a SQL table and builds the fixed command frames. After start, one thread polls each
 * device's status and reports it to the server through Base.keepAlive. A second thread listens on
 * UDP port 8205 for switch commands and forwards open or close frames to port 4001 on the target
 * device. Devices are named to the server by the ID built in DeviceInfo, and the listener reverses
 * that ID to recover the IP. stop clears runFlag and waits until both threads have decremented
 * threadCnt.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;

namespace melteDor
{
    class Adapter
    {
        public Adapter(string serverIp)
        {
            m_serverIp = serverIp;
            // Each frame is copied into a 14-byte DeviceCmd. The three frames differ only at bytes
            // 10 to 12.
            openCmd = new DeviceCmd(new byte[] { 0x4c, 0x69, 0x67, 0x68, 0x74, 0x6f, 0x6e, 0xfe, 0x05, 0x14, 0x52, 0x01, 0x6c, 0xff }, 14);
            closeCmd = new DeviceCmd(new byte[] { 0x4c, 0x69, 0x67, 0x68, 0x74, 0x6f, 0x6e, 0xfe, 0x05, 0x14, 0x53, 0x01, 0x6d, 0xff }, 14);
            fetchStatusCmd = new DeviceCmd(new byte[] { 0x4c, 0x69, 0x67, 0x68, 0x74, 0x6f, 0x6e, 0xfe, 0x05, 0x14, 0x0a, 0x00, 0x23, 0xff }, 14);

            // The constructor blocks until getDeviceList returns at least one device.
            devices = getDeviceList();
        }

        /// <summary>
        /// Retries once a second, with no limit, until the query yields at least one usable row. On
        /// an exception the partial list is cleared, so a retry does not add the same rows twice.
        /// </summary>
        public static ArrayList getDeviceList()
        {
            ArrayList devices = new ArrayList();
            while (true)
            {
                try
                {
                    string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MCCS"].ConnectionString;
                    string query = @"select MonitorName, CTRIP, CTRPort from LC_Monitor where MonitorType = 2; ";

                    using SqlConnection con = new SqlConnection(connectionString);
                    SqlCommand cmd = new SqlCommand(query, con);
                    con.Open();
                    using SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        string ip = dr["CTRIP"].ToString();
                        string name = dr["MonitorName"].ToString();
                        int port;
                        // Rows whose CTRPort is not an integer are skipped and never become
                        // devices.
                        if (!int.TryParse(dr["CTRPort"].ToString(), out port))
                        {
                            continue;
                        }
                        DeviceInfo device = new DeviceInfo(ip, name, port);
                        devices.Add(device);
                    }
                    if (devices.Count > 0)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                catch
                {
                    devices.Clear();
                    Thread.Sleep(1000);
                    continue;
                }
            }
            return devices;
        }

        /// <summary>
        /// A valid frame has 0x68 at bytes 0 and 3, 0x30 at byte 4 and 13 as the little-endian
        /// length in bytes 1 and 2. Bytes 5 to 14 hold a ten-digit ASCII ID and byte 15 holds the
        /// switch value.
        /// </summary>
        void procServerMsg(byte[] data, int len)
        {
            byte[] id = new byte[11];
            if (data[0] != data[3] || data[0] != 0x68)
            {
                return;
            }
            if (data[4] != 0x30)
            {
                return;
            }

            if (data[1] + (data[2] << 8) != 13)
            {
                return;
            }
            id[10] = 0;
            byte value = data[15];

            for (int i = 0; i < 10; i++)
            {
                id[i] = data[5 + i];
            }
            // The first digit must be 5 to 9. Subtracting 5 undoes the 5000000000 that DeviceInfo
            // adds. For example, 8232235786 becomes 3232235786, which is 192.168.1.10.
            if (id[0] > '9' || id[0] < '5')
            {
                return;
            }
            id[0] -= 5;
            long num;
            if (!long.TryParse(System.Text.Encoding.Default.GetString(id), out num))
            {
                return;
            }
            string ip = Base.intToIp(num);
            // 0 sends the close frame and 1 sends the open frame. Any other value is ignored.
            if (value == 0)
            {
                Base.sendMsg(ip, 4001, closeCmd);
                Console.WriteLine("控制设备状态: device ip(" + ip + "), command(关机)");
            }
            else if (value == 1)
            {
                Base.sendMsg(ip, 4001, openCmd);
                Console.WriteLine("控制设备状态: device ip(" + ip + "), command(开机)");
            }
        }

        void listenServerMsg()
        {
            int len = 0;
            byte[] data = new byte[4096];
            EndPoint anyEp = new IPEndPoint(IPAddress.Any, 0);
            EndPoint ep = new IPEndPoint(IPAddress.Any, 8205);
            Socket sock = null;
            while (runFlag)
            {
                try
                {
                    if (sock == null)
                    {
                        sock = Base.createSocket(ep);
                    }
                    if (sock == null)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    // The one-second timeout returns control to the loop, so a cleared runFlag is
                    // noticed within about a second.
                    sock.ReceiveTimeout = 1000;
                    len = sock.ReceiveFrom(data, 0, data.Length, SocketFlags.None, ref anyEp);
                    if (len > 0)
                    {
                        procServerMsg(data, len);
                    }
                }
                catch (SocketException e)
                {
                    // Timeouts and oversized datagrams keep the socket. Any other socket error
                    // closes it, and the next pass rebinds it after a 100 ms pause.
                    if (e.SocketErrorCode != SocketError.TimedOut && e.SocketErrorCode != SocketError.MessageSize)
                    {
                        Thread.Sleep(100);
                        sock.Close();
                        sock = null;
                    }
                }
            }
            if (sock != null)
            {
                sock.Close();
            }
            // The decrement is what lets stop return.
            Interlocked.Decrement(ref this.threadCnt);
        }

        void pushStatus(byte[] status, int len, DeviceInfo device)
        {
            // Only a 7-byte reply framed by 0xfe and 0xff is accepted. A failed poll gives a
            // length of 0 and is dropped here.
            if (len != 7 || status[0] != 0xfe || status[6] != 0xff)
            {
                return;
            }

            // The checksum is the byte sum of bytes 1 to 4, wrapping at 256.
            byte sum = status[1];
            for (int i = 2; i < 5; i++)
            {
                sum += status[i];
            }
            if (sum != status[5])
            {
                return;
            }
            if (status[1] != 0x14 || status[2] != 0x05 || status[3] != 0x0a)
            {
                return;
            }

            // Only the low nibble of byte 4 decides the state. For example, 0x20 reports 0 and
            // 0x21 reports 1.
            if ((status[4] & 0x0f) == 0)
            {
                Base.keepAlive(device, 0, this.m_serverIp);
            }
            else
            {
                Base.keepAlive(device, 1, this.m_serverIp);
            }
        }

        void fetchDeviceStatus()
        {
            int len = 0;
            byte[] data = new byte[0x100];
            while (this.runFlag)
            {
                // With fewer than 10 devices, each round first pauses for (10 - count) * 100 ms,
                // so 3 devices wait 700 ms. With 10 or more, only each device's 100 ms receive
                // timeout paces the loop.
                if (this.devices.Count < 10)
                {
                    Thread.Sleep((10 - this.devices.Count) * 100);
                }
                foreach (DeviceInfo device in this.devices)
                {
                    // The same buffer is reused for every device, and pushStatus checks the
                    // returned length before reading it.
                    len = Base.sendMsgAndGetReturn(device, this.fetchStatusCmd, ref data);
                    pushStatus(data, len, device);
                }
            }
            Interlocked.Decrement(ref this.threadCnt);
        }

        /// <summary>
        /// threadCnt is raised after each thread starts, so stop waits only for threads that are
        /// actually running. Start failures are swallowed.
        /// </summary>
        public void start()
        {
            this.runFlag = true;
            this.threadCnt = 0;
            try
            {
                this.fetchThread = new Thread(new ThreadStart(this.fetchDeviceStatus));
                this.fetchThread.Start();
                this.threadCnt++;
                this.listenThread = new Thread(new ThreadStart(this.listenServerMsg));
                this.listenThread.Start();
                this.threadCnt++;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Busy-waits in 100 ms steps. This can take about a second for the listener or a full
        /// polling round for the fetcher.
        /// </summary>
        public void stop()
        {
            this.runFlag = false;
            while (this.threadCnt != 0)
            {
                Thread.Sleep(100);
            }
        }

        string m_serverIp;
        ArrayList devices;
        DeviceCmd openCmd;
        DeviceCmd closeCmd;
        DeviceCmd fetchStatusCmd;
        Thread listenThread;
        Thread fetchThread;
        /// <summary>
        /// Both worker loops read this flag to decide when to exit.
        /// </summary>
        bool runFlag;
        int threadCnt;
    }
}
