// The program's client of the local W-Cloud service.
//
// One TCP connection to the service on the loopback address, on the first port from
// SettingsWindow.DEFAUT_PORT to DEFAUT_PORT + PORT_RANGE_SIZE - 1 that answers. Each message is one
// type byte, then its fields in order, written with BinaryWriter and read with BinaryReader
// (integers little-endian, bool one byte, strings UTF-8 with BinaryWriter's length prefix):
//
//   client to service
//     1 GetSettings
//     2 SetSettings     settings
//   service to client
//     3 Settings        settings
//     4 SetSettingsACK
//     5 LogEntry        uint category, uint time stamp, string message, string file, int line
//     6 BandwidthInfo   uint sent B, kB, MB, GB, uint received B, kB, MB, GB, ulong uptime in ms
//
//   settings: int port count, a ushort per port, int selected port index, int default port index,
//             string station name, int stream source count, a string per stream source,
//             int selected stream source index, bool UAC enabled, int user count, and per user
//             byte prefix, uint key, string alias

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;

namespace VelroZa
{
    public class NetworkClient
    {
        public delegate void SettingsReceivedEventHandler(CServerSettings aSettings);

        public delegate void SetSettingsEventHandler();

        public delegate void LogEntryReceivedEventHandler(TLogEntry aEntry);

        public delegate void BandwidthInfoReceivedEventHandler(TServerInfo aInfo);

        private enum EMessageType : byte { GetSettings = 1, SetSettings, Settings, SetSettingsACK, LogEntry, BandwidthInfo }

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event SettingsReceivedEventHandler SettingsReceived;

        public event SetSettingsEventHandler SetSettingsACK;

        public event LogEntryReceivedEventHandler LogEntryReceived;

        public event BandwidthInfoReceivedEventHandler BandwidthInfoReceived;

        private Dispatcher m_Dispatcher;

        private TcpClient m_Client;

        private BinaryWriter m_Writer;

        public NetworkClient()
        {
            // Every event is raised through the dispatcher of the thread that creates the client.
            m_Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public bool IsConnected
        {
            get { return m_Client != null; }
        }

        /// <summary>
        /// Returns false, without throwing, when no port of the range answers.
        /// </summary>
        public bool Connect()
        {
            for (int lPort = SettingsWindow.DEFAUT_PORT; lPort < SettingsWindow.DEFAUT_PORT + SettingsWindow.PORT_RANGE_SIZE; ++lPort)
            {
                TcpClient lClient = new TcpClient();

                try
                {
                    lClient.Connect(IPAddress.Loopback, lPort);
                }
                catch (SocketException)
                {
                    lClient.Close();

                    continue;
                }

                NetworkStream lStream = lClient.GetStream();
                m_Writer = new BinaryWriter(lStream);
                m_Client = lClient;

                Thread lReaderThread = new Thread(() => Read(lClient, new BinaryReader(lStream)));
                lReaderThread.IsBackground = true;
                lReaderThread.Start();

                Raise(() => { if (Connected != null) Connected(this, EventArgs.Empty); });

                return true;
            }

            return false;
        }

        public void Disconnect()
        {
            Close(m_Client);
        }

        public void BeginGetSettings()
        {
            Send(EMessageType.GetSettings, null);
        }

        public void BeginSetSettings(CServerSettings aSettings)
        {
            Send(EMessageType.SetSettings, aSettings);
        }

        private void Send(EMessageType aType, CServerSettings aSettings)
        {
            try
            {
                m_Writer.Write((byte)aType);

                if (aSettings != null)
                {
                    m_Writer.Write(aSettings.Ports.Count);
                    foreach (ushort lPort in aSettings.Ports)
                        m_Writer.Write(lPort);
                    m_Writer.Write(aSettings.SelectedPortIndex);
                    m_Writer.Write(aSettings.DefaultPortIndex);
                    m_Writer.Write(aSettings.StationName);
                    m_Writer.Write(aSettings.StreamSources.Count);
                    foreach (string lSource in aSettings.StreamSources)
                        m_Writer.Write(lSource);
                    m_Writer.Write(aSettings.SelectedStreamSourceIndex);
                    m_Writer.Write(aSettings.UACEnabled);
                    m_Writer.Write(aSettings.Users.Count);
                    foreach (CUserDesc lUser in aSettings.Users)
                    {
                        m_Writer.Write(lUser.Prefix);
                        m_Writer.Write(lUser.Key);
                        m_Writer.Write(lUser.Alias);
                    }
                }

                m_Writer.Flush();
            }
            // A connection lost meanwhile is reported by the reader thread as Disconnected.
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The reader thread of one connection. Values are read here; the events, and each
        /// CServerSettings, are made on the dispatcher's thread.
        /// </summary>
        private void Read(TcpClient aClient, BinaryReader aReader)
        {
            try
            {
                while (true)
                {
                    switch ((EMessageType)aReader.ReadByte())
                    {
                        case EMessageType.Settings:
                            List<ushort> lPorts = new List<ushort>();
                            for (int i = aReader.ReadInt32(); i > 0; --i)
                                lPorts.Add(aReader.ReadUInt16());
                            int lSelectedPortIdx = aReader.ReadInt32();
                            int lDefaultPortIdx = aReader.ReadInt32();
                            string lStationName = aReader.ReadString();
                            List<string> lStreamSources = new List<string>();
                            for (int i = aReader.ReadInt32(); i > 0; --i)
                                lStreamSources.Add(aReader.ReadString());
                            int lSelectedStreamSourceIdx = aReader.ReadInt32();
                            bool lUACEnabled = aReader.ReadBoolean();
                            List<CUserDesc> lUsers = new List<CUserDesc>();
                            for (int i = aReader.ReadInt32(); i > 0; --i)
                                lUsers.Add(new CUserDesc(aReader.ReadByte(), aReader.ReadUInt32(), aReader.ReadString()));

                            Raise(() =>
                            {
                                if (SettingsReceived != null)
                                    SettingsReceived(new CServerSettings(lPorts, lSelectedPortIdx, lDefaultPortIdx, lStationName, lStreamSources, lSelectedStreamSourceIdx, lUACEnabled, lUsers));
                            });
                            break;

                        case EMessageType.SetSettingsACK:
                            Raise(() => { if (SetSettingsACK != null) SetSettingsACK(); });
                            break;

                        case EMessageType.LogEntry:
                            TLogEntry lEntry = new TLogEntry(aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadString(), aReader.ReadString(), aReader.ReadInt32());
                            Raise(() => { if (LogEntryReceived != null) LogEntryReceived(lEntry); });
                            break;

                        case EMessageType.BandwidthInfo:
                            TServerInfo lInfo = new TServerInfo(aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadUInt32(),
                                aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadUInt32(), aReader.ReadUInt64());
                            Raise(() => { if (BandwidthInfoReceived != null) BandwidthInfoReceived(lInfo); });
                            break;

                        default:
                            // The rest of the stream cannot be followed after an unknown type.
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                Close(aClient);
            }
        }

        /// <summary>
        /// Only the first close of a connection, from either side, clears it and raises
        /// Disconnected.
        /// </summary>
        private void Close(TcpClient aClient)
        {
            if (aClient != null && Interlocked.CompareExchange(ref m_Client, null, aClient) == aClient)
            {
                aClient.Close();

                Raise(() => { if (Disconnected != null) Disconnected(this, EventArgs.Empty); });
            }
        }

        private void Raise(Action aRaise)
        {
            m_Dispatcher.BeginInvoke(DispatcherPriority.Normal, aRaise);
        }
    }
}
