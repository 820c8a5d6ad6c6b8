/*
 * Tests that the CServerSettings copy constructor gives an object that Equals its source, and that
 * changing a port, the station name or a user's alias in the copy makes Equals return false.
 */
using System;
using Xunit;

namespace VelroZa.Tests
{
    /// <summary>
    /// CServerSettingsGUI.HasUnsavedSettings compares the edited settings with such a copy.
    /// </summary>
    public class CServerSettingsTests
    {
        private static CServerSettings NewSettings()
        {
            // Two ports are used so that the test can change index 1 of the copy's port list.
            return new CServerSettings(new ushort[] { 52000, 52001 }, 0, 0, "Station", new string[] { "Camera 1" }, 0, true, new CUserDesc[] { new CUserDesc(1, 1, "100") });
        }

        [Fact]
        public void CopyEqualsItsSource()
        {
            CServerSettings lSettings = NewSettings();

            Assert.True(new CServerSettings(lSettings).Equals(lSettings));
        }

        [Theory]
        [InlineData("port")]
        [InlineData("station")]
        [InlineData("alias")]
        public void ChangedCopyDiffersFromItsSource(string aChange)
        {
            CServerSettings lSettings = NewSettings();
            CServerSettings lCopy = new CServerSettings(lSettings);

            if (aChange == "port")
                lCopy.Ports[1] = 52005;
            else if (aChange == "station")
                lCopy.StationName = "Other";
            else
                lCopy.Users[0].Alias = "200";

            Assert.False(lCopy.Equals(lSettings));
            // Shows that editing the copy's user did not reach the source, so a CUserDesc shared
            // between copy and source fails this test.
            Assert.Equal("100", lSettings.Users[0].Alias);
        }
    }
}
