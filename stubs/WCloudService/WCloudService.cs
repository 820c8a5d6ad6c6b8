// A stand-in for the W-Cloud service, which cannot be had here. It is the server side of the
// protocol that src/NetworkClient.cs describes at its top, and a Windows service named
// ObrozaServerIXNORIX. Its settings live in a plain text file, one "name=value" a line, with a
// Port, StreamSource and User ("prefix,key,alias") line for each list entry.
//
//   WCloudService.exe [--console] [settings file]
//
// With --console it runs in the foreground until the process is stopped; without, it runs as a
// Windows service. The settings file defaults to WCloudService.settings beside the program.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

namespace WCloud
{
    public class WCloudService : ServiceBase
    {
        private enum EMessageType : byte { GetSettings = 1, SetSettings, Settings, SetSettingsACK, LogEntry, BandwidthInfo }

        private string m_SettingsPath;

        private TcpListener m_Listener;

        private Timer m_BandwidthTimer;

        private Stopwatch m_Uptime;

        private List<TcpClient> m_Clients = new List<TcpClient>();

        /// <summary>
        /// Set under m_Clients' lock, so a client accepted while the server stops is closed too.
        /// </summary>
        private bool m_Stopped;

        private long m_BytesSent;

        private long m_BytesRecv;

        public WCloudService(string aSettingsPath)
        {
            ServiceName = "ObrozaServerIXNORIX";
            m_SettingsPath = aSettingsPath;
        }

        public static void Main(string[] aArgs)
        {
            string lDefaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WCloudService.settings");
            WCloudService lService = new WCloudService(aArgs.Where(aArg => aArg != "--console").DefaultIfEmpty(lDefaultPath).First());

            if (aArgs.Contains("--console"))
            {
                lService.StartServer();
                Thread.Sleep(Timeout.Infinite);
            }
            else
                ServiceBase.Run(lService);
        }

        protected override void OnStart(string[] aArgs)
        {
            StartServer();
        }

        protected override void OnStop()
        {
            StopServer();
        }

        /// <summary>
        /// Listens on the loopback address, on the port that the settings select.
        /// </summary>
        public void StartServer()
        {
            ILookup<string, string> lSettings = ReadSettingsFile();
            ushort lPort = lSettings["Port"].Select(ushort.Parse).ElementAt(int.Parse(lSettings["SelectedPortIndex"].First()));

            m_Uptime = Stopwatch.StartNew();
            m_Stopped = false;
            m_Listener = new TcpListener(IPAddress.Loopback, lPort);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            m_BandwidthTimer = new Timer(aState => SendBandwidthInfo(), null, 1000, 1000);
            Console.WriteLine("Listening on port " + lPort);
        }

        public void StopServer()
        {
            m_BandwidthTimer.Dispose();
            m_Listener.Stop();
            lock (m_Clients)
            {
                m_Stopped = true;
                foreach (TcpClient lClient in m_Clients)
                    lClient.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient lClient = m_Listener.AcceptTcpClient();
                    BinaryReader lReader = new BinaryReader(new CountingStream(lClient.GetStream(), aCount => Interlocked.Add(ref m_BytesRecv, aCount)));
                    lock (m_Clients)
                    {
                        m_Clients.Add(lClient);
                        if (m_Stopped)
                            lClient.Close();
                    }
                    new Thread(() => Serve(lClient, lReader)) { IsBackground = true }.Start();
                    Log("Client connected.");
                }
            }
            // The listener was stopped.
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void Serve(TcpClient aClient, BinaryReader aReader)
        {
            try
            {
                while (true)
                {
                    switch ((EMessageType)aReader.ReadByte())
                    {
                        case EMessageType.GetSettings:
                            Send(aClient, Message(EMessageType.Settings, WriteSettings));
                            break;

                        case EMessageType.SetSettings:
                            ReadSettings(aReader);
                            Send(aClient, Message(EMessageType.SetSettingsACK, aWriter => { }));
                            Log("Settings saved.");
                            break;

                        default:
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (m_Clients)
                    m_Clients.Remove(aClient);
                aClient.Close();
            }
        }

        private ILookup<string, string> ReadSettingsFile()
        {
            return File.ReadAllLines(m_SettingsPath).Select(aLine => aLine.Split(new char[] { '=' }, 2)).ToLookup(aPair => aPair[0], aPair => aPair[1]);
        }

        /// <summary>
        /// Writes the settings file's values in the protocol's order.
        /// </summary>
        private void WriteSettings(BinaryWriter aWriter)
        {
            ILookup<string, string> lSettings = ReadSettingsFile();

            aWriter.Write(lSettings["Port"].Count());
            foreach (string lPort in lSettings["Port"])
                aWriter.Write(ushort.Parse(lPort));
            aWriter.Write(int.Parse(lSettings["SelectedPortIndex"].First()));
            aWriter.Write(int.Parse(lSettings["DefaultPortIndex"].First()));
            aWriter.Write(lSettings["StationName"].First());
            aWriter.Write(lSettings["StreamSource"].Count());
            foreach (string lSource in lSettings["StreamSource"])
                aWriter.Write(lSource);
            aWriter.Write(int.Parse(lSettings["SelectedStreamSourceIndex"].First()));
            aWriter.Write(bool.Parse(lSettings["UACEnabled"].First()));
            aWriter.Write(lSettings["User"].Count());
            foreach (string lUser in lSettings["User"])
            {
                string[] lFields = lUser.Split(new char[] { ',' }, 3);
                aWriter.Write(byte.Parse(lFields[0]));
                aWriter.Write(uint.Parse(lFields[1]));
                aWriter.Write(lFields[2]);
            }
        }

        /// <summary>
        /// Reads settings in the protocol's order into the settings file.
        /// </summary>
        private void ReadSettings(BinaryReader aReader)
        {
            List<string> lLines = new List<string>();

            for (int i = aReader.ReadInt32(); i > 0; --i)
                lLines.Add("Port=" + aReader.ReadUInt16());
            lLines.Add("SelectedPortIndex=" + aReader.ReadInt32());
            lLines.Add("DefaultPortIndex=" + aReader.ReadInt32());
            lLines.Add("StationName=" + aReader.ReadString());
            for (int i = aReader.ReadInt32(); i > 0; --i)
                lLines.Add("StreamSource=" + aReader.ReadString());
            lLines.Add("SelectedStreamSourceIndex=" + aReader.ReadInt32());
            lLines.Add("UACEnabled=" + aReader.ReadBoolean());
            for (int i = aReader.ReadInt32(); i > 0; --i)
                lLines.Add("User=" + aReader.ReadByte() + "," + aReader.ReadUInt32() + "," + aReader.ReadString());

            File.WriteAllLines(m_SettingsPath, lLines);
        }

        /// <summary>
        /// Sends every client what this service has really done, with the file and line of the
        /// call.
        /// </summary>
        private void Log(string aMessage, [CallerFilePath] string aFile = "", [CallerLineNumber] int aLine = 0)
        {
            Console.WriteLine(aMessage);

            uint lTimeStamp = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Broadcast(Message(EMessageType.LogEntry, aWriter =>
            {
                aWriter.Write(0u);
                aWriter.Write(lTimeStamp);
                aWriter.Write(aMessage);
                aWriter.Write(aFile);
                aWriter.Write(aLine);
            }));
        }

        /// <summary>
        /// The bytes sent and received in all, each split into B, kB, MB and GB, then the uptime.
        /// </summary>
        private void SendBandwidthInfo()
        {
            long lSent = Interlocked.Read(ref m_BytesSent);
            long lRecv = Interlocked.Read(ref m_BytesRecv);

            Broadcast(Message(EMessageType.BandwidthInfo, aWriter =>
            {
                foreach (long lTotal in new long[] { lSent, lRecv })
                {
                    aWriter.Write((uint)(lTotal % 1000));
                    aWriter.Write((uint)(lTotal / 1000 % 1000));
                    aWriter.Write((uint)(lTotal / 1000000 % 1000));
                    aWriter.Write((uint)(lTotal / 1000000000));
                }
                aWriter.Write((ulong)m_Uptime.ElapsedMilliseconds);
            }));
        }

        private static byte[] Message(EMessageType aType, Action<BinaryWriter> aWriteFields)
        {
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write((byte)aType);
            aWriteFields(lWriter);
            lWriter.Flush();
            return lStream.ToArray();
        }

        private void Broadcast(byte[] aMessage)
        {
            TcpClient[] lClients;
            lock (m_Clients)
                lClients = m_Clients.ToArray();
            foreach (TcpClient lClient in lClients)
                Send(lClient, aMessage);
        }

        private void Send(TcpClient aClient, byte[] aMessage)
        {
            try
            {
                lock (aClient)
                    aClient.GetStream().Write(aMessage, 0, aMessage.Length);
                Interlocked.Add(ref m_BytesSent, aMessage.Length);
            }
            // A client that went away is dropped by its own Serve thread.
            catch (IOException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Counts the bytes that a client's connection delivers.
        /// </summary>
        private class CountingStream : Stream
        {
            private Stream m_Inner;

            private Action<int> m_Count;

            public CountingStream(Stream aInner, Action<int> aCount)
            {
                m_Inner = aInner;
                m_Count = aCount;
            }

            public override int Read(byte[] aBuffer, int aOffset, int aCount)
            {
                int lRead = m_Inner.Read(aBuffer, aOffset, aCount);
                m_Count(lRead);
                return lRead;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long aOffset, SeekOrigin aOrigin) { throw new NotSupportedException(); }
            public override void SetLength(long aValue) { throw new NotSupportedException(); }
            public override void Write(byte[] aBuffer, int aOffset, int aCount) { throw new NotSupportedException(); }
        }
    }
}
