/*
 * Tests the Adapter end to end. A Python script serves the schema and sample rows as the database,
 * and local sockets play the two devices and the server. Hosts starts the script, waits for its
 * first output line, then starts one Adapter that xUnit shares across the tests in AdapterTests.
 * The tests check the device list read from the database, the keep-alives sent to the server after
 * device polls, the commands sent to devices for frames posted to port 8205, and that the program
 * exits on Enter. Connection and socket counts are read from /proc, so the tests need Linux.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace melteDor.Tests
{
    // The database stand-in on the shipped schema and sample rows, the sockets on which the tests
    // play the devices (127.0.0.2, 127.0.0.3 port 4001) and the server (127.0.0.1 port 8206), and one
    // Adapter made as Program makes it, shared by the tests.
    public class Hosts : IDisposable
    {
        public Socket server = Base.createSocket(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 8206));
        public Socket hall = Base.createSocket(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 4001));
        public Socket stage = Base.createSocket(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 4001));
        Process database;
        Adapter adapter;

        public Hosts()
        {
            ProcessStartInfo start = new ProcessStartInfo("python3", "stubs/mssql.py src/MCCS.sql stubs/sample.sql");
            start.WorkingDirectory = findRoot(AppContext.BaseDirectory);
            start.RedirectStandardOutput = true;
            database = Process.Start(start);
            // Blocks until the script writes its first line, so the Adapter does not start before
            // the database has printed anything.
            database.StandardOutput.ReadLine();
            adapter = new Adapter(ConfigurationManager.AppSettings["serverIp"]);
            adapter.start();
            // Gives the started Adapter half a second before the first test runs.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            // The Adapter is stopped first, while the database process is still alive.
            adapter.stop();
            database.Kill();
        }

        /// <summary>
        /// Walks up parent directories until one holds stubs/mssql.py. TrimEnd is needed because
        /// GetDirectoryName on a path ending in a separator returns the same directory. If no such
        /// directory exists, the walk reaches null and Path.Combine throws.
        /// </summary>
        static string findRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "stubs", "mssql.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }

    /// <summary>
    /// As an xUnit class fixture, one Hosts is built before the first test here and disposed after
    /// the last.
    /// </summary>
    public class AdapterTests : IClassFixture<Hosts>
    {
        static readonly byte[] openCmd = command(0x52, 0x01, 0x6c);
        static readonly byte[] closeCmd = command(0x53, 0x01, 0x6d);
        Hosts hosts;

        public AdapterTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        [Fact]
        public void programRunsUntilEnterThenStops()
        {
            // Runs the built assembly as a separate process, so Main reads its own redirected
            // stdin.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(Adapter).Assembly.Location + "\"");
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process program = Process.Start(start))
            {
                // The empty line lets Main's ReadLine return, which leads to adapter.stop.
                program.StandardInput.WriteLine();
                bool exited = program.WaitForExit(20000);
                if (!exited)
                {
                    // Killing on timeout keeps a hung program from outliving the test run.
                    program.Kill();
                }
                Assert.True(exited);
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void loadsOnlyTypeTwoDevices()
        {
            // Taken before two loads, so a connection kept open by either load would raise the
            // later count.
            int connections = openConnections();
            ArrayList devices = Adapter.getDeviceList();
            Adapter.getDeviceList();

            // each load hands its connection back to the pool, so the next one reuses it
            Assert.Equal(connections, openConnections());

            Assert.Equal(new[] { "127.0.0.2:4001 7130706434 Hall light", "127.0.0.3:4001 7130706435 Stage light" },
                devices.Cast<DeviceInfo>().Select(d => d.ip + ":" + d.port + " " + Encoding.ASCII.GetString(d.id) + " " + Encoding.UTF8.GetString(d.name)));
            Assert.Contains("init: device ip(127.0.0.2),device id(7130706434),device name(Hall light)",
                File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"\log.txt"));
        }

        [Fact]
        public void reportsAnsweringDeviceAndSkipsWrongChecksum()
        {
            List<byte[]> keepAlives = new List<byte[]>();
            byte[] buf = new byte[256];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int sockets = openSockets();
            // Each Poll waits at most 10000 microseconds (10 ms), so each pass services hall,
            // stage and server in turn for three seconds.
            for (DateTime end = DateTime.Now.AddSeconds(3); DateTime.Now < end; )
            {
                if (hosts.hall.Poll(10000, SelectMode.SelectRead))
                {
                    hosts.hall.ReceiveFrom(buf, ref from);
                    // The two replies differ only in the byte before 0xff. Only the hall's reply
                    // is expected back at the server.
                    hosts.hall.SendTo(new byte[] { 0xfe, 0x14, 0x05, 0x0a, 0x01, 0x24, 0xff }, from);
                }
                if (hosts.stage.Poll(10000, SelectMode.SelectRead))
                {
                    hosts.stage.ReceiveFrom(buf, ref from);
                    hosts.stage.SendTo(new byte[] { 0xfe, 0x14, 0x05, 0x0a, 0x01, 0x25, 0xff }, from);
                }
                if (hosts.server.Poll(10000, SelectMode.SelectRead))
                {
                    // Take trims the shared 256-byte buffer to the length ReceiveFrom reported.
                    keepAlives.Add(buf.Take(hosts.server.ReceiveFrom(buf, ref from)).ToArray());
                }
            }

            Assert.NotEmpty(keepAlives);
            // every poll and keep-alive closes its socket
            Assert.InRange(openSockets(), 0, sockets + 2);
            foreach (byte[] msg in keepAlives)
            {
                // Layout checked below: 5 header bytes, 10 ASCII id bytes at 5, a name zero-padded
                // to 32 bytes at 15, then bytes 47, 88 and 89.
                Assert.Equal(90, msg.Length);
                Assert.Equal(new byte[] { 0x68, 0x55, 0x00, 0x68, 0x81 }, msg.Take(5));
                Assert.Equal("7130706434", Encoding.ASCII.GetString(msg, 5, 10));
                Assert.Equal("Hall light", Encoding.ASCII.GetString(msg, 15, 32).TrimEnd('\0'));
                Assert.Equal(1, msg[47]);
                // Byte 88 is the low byte of the sum of bytes 4 to 87. For example, a sum of
                // 0x1234 gives 0x34.
                Assert.Equal((byte)msg.Skip(4).Take(84).Sum(b => b), msg[88]);
                Assert.Equal(3, msg[89]);
            }
        }

        [Fact]
        public void switchesTheDeviceTheServerNames()
        {
            Assert.Equal(openCmd, commandTo(hosts.hall, frame("7130706434", 1)));
            Assert.Equal(closeCmd, commandTo(hosts.stage, frame("7130706435", 0)));
            // an id whose first digit is below 5, or that holds a non-digit, is ignored: the next frame's command comes first
            Assert.Equal(closeCmd, commandTo(hosts.hall, frame("4130706434", 1), frame("5x30706434", 1), frame("7130706434", 0)));
        }

        static byte[] commandTo(Socket device, params byte[][] frames)
        {
            foreach (byte[] f in frames)
            {
                Base.sendMsg("127.0.0.1", 8205, f, f.Length);
            }
            byte[] buf = new byte[256];
            device.ReceiveTimeout = 3000;
            while (true)
            {
                int len = device.Receive(buf);
                if (buf[10] != 0x0a)
                {
                    return buf.Take(len).ToArray();
                }
            }
        }

        // established TCP connections to the database stand-in, 127.0.0.1:1433
        static int openConnections()
        {
            return File.ReadLines("/proc/net/tcp").Count(line => line.Contains(" 0100007F:0599 01 "));
        }

        static int openSockets()
        {
            // Counts this process's file descriptors that link to a socket. Non-links have a null
            // LinkTarget, treated as empty.
            return Directory.GetFiles("/proc/self/fd").Count(fd => (new FileInfo(fd).LinkTarget ?? "").StartsWith("socket:"));
        }

        static byte[] frame(string id, byte value)
        {
            // Builds 16 bytes: a 5-byte header, the 10 ASCII id characters, then the value.
            return new byte[] { 0x68, 0x0d, 0x00, 0x68, 0x30 }.Concat(Encoding.ASCII.GetBytes(id)).Concat(new[] { value }).ToArray();
        }

        static byte[] command(byte code, byte value, byte sum)
        {
            // The expected 14-byte command: "Lighton" followed by 7 bytes carrying the code, value
            // and sum.
            return Encoding.ASCII.GetBytes("Lighton").Concat(new byte[] { 0xfe, 0x05, 0x14, code, value, sum, 0xff }).ToArray();
        }
    }
}
