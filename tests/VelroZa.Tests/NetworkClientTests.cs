/*
 * Each test gets a new instance, which copies the settings file, and may start a WCloudService on
 * that copy with StartService. The test then drives m_Client and waits in PumpUntil, which runs
 * this thread's dispatcher so that the client's queued events can arrive. Dispose disconnects the
 * client, stops the service if one was started, and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using WCloud;
using Xunit;

namespace VelroZa.Tests
{
    /// <summary>
    /// NetworkClient against the W-Cloud service's stand-in, run in this process on a temporary
    /// copy of its settings file. The events come through this thread's Dispatcher, so each wait
    /// pumps it.
    /// </summary>
    public class NetworkClientTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName already creates an empty file, so the constructor's File.Copy passes
        /// true to overwrite it.
        /// </summary>
        private string m_SettingsPath = Path.GetTempFileName();

        private WCloudService m_Service;

        /// <summary>
        /// NetworkClient takes Dispatcher.CurrentDispatcher in its constructor, so its events reach
        /// a test only while PumpUntil pumps that same thread's dispatcher.
        /// </summary>
        private NetworkClient m_Client = new NetworkClient();

        public NetworkClientTests()
        {
            // A copy is used because SetSettings makes the service rewrite its file, and each test
            // should start from the same values.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WCloudService.settings"), m_SettingsPath, true);
        }

        /// <summary>
        /// m_Service stays null in tests that never start it, and Disconnect on a client that never
        /// connected does nothing, because NetworkClient.Close ignores a null client.
        /// </summary>
        public void Dispose()
        {
            m_Client.Disconnect();
            if (m_Service != null)
                m_Service.StopServer();
            File.Delete(m_SettingsPath);
        }

        private void StartService()
        {
            m_Service = new WCloudService(m_SettingsPath);
            m_Service.StartServer();
        }

        /// <summary>
        /// A nested dispatcher frame runs until a 10 ms timer finds the condition true or the
        /// deadline passed. With aSeconds = 1 that is about 100 checks.
        /// </summary>
        private static bool PumpUntil(Func<bool> aCondition, double aSeconds = 10)
        {
            DispatcherFrame lFrame = new DispatcherFrame();
            DateTime lDeadline = DateTime.Now.AddSeconds(aSeconds);
            DispatcherTimer lTimer = new DispatcherTimer();
            lTimer.Interval = TimeSpan.FromMilliseconds(10);
            // The condition runs on this thread, as the client's event handlers do, so the locals
            // that the tests share with those handlers need no locking.
            lTimer.Tick += (o, e) => { if (aCondition() || DateTime.Now > lDeadline) lFrame.Continue = false; };
            lTimer.Start();
            Dispatcher.PushFrame(lFrame);
            lTimer.Stop();
            // The condition is checked once more, so a timeout returns false.
            return aCondition();
        }

        /// <summary>
        /// The handlers stay attached to aClient after this returns.
        /// </summary>
        private static CServerSettings GetSettings(NetworkClient aClient)
        {
            CServerSettings lSettings = null;
            bool lConnected = false;
            aClient.Connected += (o, e) => lConnected = true;
            aClient.SettingsReceived += aSettings => lSettings = aSettings;

            Assert.True(aClient.Connect());
            Assert.True(PumpUntil(() => lConnected));
            // The request goes out only after Connected has been seen, and the reply comes back as
            // SettingsReceived.
            aClient.BeginGetSettings();
            Assert.True(PumpUntil(() => lSettings != null));
            return lSettings;
        }

        [Fact]
        public void ConnectFailsWhenNoServiceListens()
        {
            // No service is started in this test, so Connect is expected to find no listener and
            // leave the client unconnected.
            Assert.False(m_Client.Connect());
            Assert.False(m_Client.IsConnected);
        }

        [Fact]
        public void GetSettingsReadsTheServiceSettingsFile()
        {
            StartService();

            CServerSettings lSettings = GetSettings(m_Client);

            Assert.True(m_Client.IsConnected);
            // These are the values of the copied WCloudService.settings, as the service's
            // WriteSettings sends them.
            Assert.Equal(Enumerable.Range(52000, 10).Select(aPort => (ushort)aPort), lSettings.Ports);
            Assert.Equal(0, lSettings.SelectedPortIndex);
            Assert.Equal(0, lSettings.DefaultPortIndex);
            Assert.Equal("W-Cloud Station", lSettings.StationName);
            Assert.Equal(new string[] { "Camera 1", "Camera 2" }, lSettings.StreamSources);
            Assert.Equal(0, lSettings.SelectedStreamSourceIndex);
            Assert.False(lSettings.UACEnabled);
            Assert.Empty(lSettings.Users);
        }

        [Fact]
        public void SetSettingsIsAcknowledgedAndSurvivesARestart()
        {
            StartService();
            CServerSettings lSettings = GetSettings(m_Client);
            // With the file's ports 52000 to 52009, index 2 makes the restarted service listen on
            // 52002, so the second client must find it through Connect's port scan.
            lSettings.SelectedPortIndex = 2;
            lSettings.StationName = "Roof";
            lSettings.SelectedStreamSourceIndex = 1;
            lSettings.UACEnabled = true;
            lSettings.Users.Add(new CUserDesc(1, 1, "1234"));
            lSettings.Users.Add(new CUserDesc(1, 2, "99"));
            bool lAcknowledged = false;
            m_Client.SetSettingsACK += () => lAcknowledged = true;

            m_Client.BeginSetSettings(lSettings);

            Assert.True(PumpUntil(() => lAcknowledged));
            // Stopping the service closes its listener and clients before a new instance reads the
            // saved file.
            m_Client.Disconnect();
            m_Service.StopServer();
            StartService();
            // A second client is used, and it is disconnected here because Dispose only
            // disconnects m_Client.
            NetworkClient lClient = new NetworkClient();
            CServerSettings lSaved = GetSettings(lClient);
            lClient.Disconnect();
            Assert.True(lSaved.Equals(lSettings));
        }

        [Fact]
        public void LogEntriesAndGrowingBandwidthInfoArrive()
        {
            StartService();
            List<TLogEntry> lEntries = new List<TLogEntry>();
            List<TServerInfo> lInfos = new List<TServerInfo>();
            m_Client.LogEntryReceived += aEntry => lEntries.Add(aEntry);
            m_Client.BandwidthInfoReceived += aInfo => lInfos.Add(aInfo);

            Assert.True(m_Client.Connect());

            // The service sends bandwidth every second, so this waits about two seconds. The
            // service logs "Client connected." after adding the client to its list, so that entry
            // comes first.
            Assert.True(PumpUntil(() => lEntries.Count > 0 && lInfos.Count > 1));
            Assert.Equal("Client connected.", lEntries[0].Message);
            // The service's Log takes the file path from CallerFilePath, so it names the stub's
            // source file.
            Assert.EndsWith("WCloudService.cs", lEntries[0].File);
            Assert.True(lEntries[0].Line > 0);
            // The service adds each broadcast's length to its sent total, so the first report's
            // own bytes make the next report larger.
            Assert.True(lInfos[1].VolumeSent > lInfos[0].VolumeSent);
            Assert.True(lInfos[1].Uptime > lInfos[0].Uptime);
        }

        [Fact]
        public void StoppingTheServiceDisconnects()
        {
            StartService();
            int lDisconnects = 0;
            m_Client.Disconnected += (o, e) => ++lDisconnects;
            Assert.True(m_Client.Connect());

            // StopServer closes the client's socket. The client's reader then fails with an
            // IOException, such as an end of stream, and its finally raises Disconnected.
            m_Service.StopServer();

            Assert.True(PumpUntil(() => lDisconnects > 0));
            Assert.False(m_Client.IsConnected);
        }

        [Fact]
        public void DisconnectRaisesDisconnectedOnce()
        {
            StartService();
            int lDisconnects = 0;
            m_Client.Disconnected += (o, e) => ++lDisconnects;
            Assert.True(m_Client.Connect());

            // Disconnect clears m_Client at once, so IsConnected is false before any pumping. When
            // the reader thread later calls Close, m_Client no longer matches, so it raises no
            // second event.
            m_Client.Disconnect();

            Assert.False(m_Client.IsConnected);
            // This waits up to one second for a second Disconnected that should never come, which
            // gives the reader thread's Close time to run.
            PumpUntil(() => lDisconnects > 1, 1);
            Assert.Equal(1, lDisconnects);
        }
    }
}
