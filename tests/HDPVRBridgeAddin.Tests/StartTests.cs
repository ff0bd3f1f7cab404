namespace HDPVRBridgeAddin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using Microsoft.MediaCenter.Hosting;
    using Xunit;

    [Collection("Addin")]
    public class StartTests
    {
        private readonly AddinFixture m_addin;

        public StartTests(AddinFixture addin)
        {
            m_addin = addin;
        }

        [Fact]
        public void StartServesAllThreeObjects()
        {
            Assert.True(m_addin.TvSetup.GetTuners(out var tuners));
            Assert.Equal(3, tuners.Count);
            Assert.True(m_addin.DvbLinkConfig.GetDVBLinkDevicesFromRegistry(out var devices, false));
            Assert.Equal(3, devices.Count);
            // Null means no error has been recorded since the add-in started.
            Assert.Null(m_addin.Extra.GetLastError());

            // Every non-loopback IPv4 address must refuse port 6255, so the remoting channel is
            // reachable only over loopback.
            foreach (IPAddress address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(card => card.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address).Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)))
            {
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, 6255));
            }
        }

        [Fact]
        public void ShowMessageBoxReachesMediaCenterDialog()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The dialog text is written from another thread while this one polls, hence the
            // synchronized writer.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Assert.True(m_addin.Extra.ShowMessageBox("Hello", "DVBLink", 5));
                // ShowMessageBox returns before the text appears, so this waits up to 50 × 100 ms
                // = 5 s.
                for (int wait = 0; wait < 50 && output.ToString().Length == 0; wait++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("DVBLink: Hello", output.ToString());

            GuideToolAddin.Extra extra = new GuideToolAddin.Extra();
            // Clears AddInHost.Current through reflection, so the add-in's dialog call fails. The
            // call still returns true, and the error shows up later in GetLastError.
            typeof(AddInHost).GetProperty("Current").SetValue(null, null);
            try
            {
                Assert.True(extra.ShowMessageBox("Hello", "DVBLink", 5));
                for (int wait = 0; wait < 50 && extra.GetLastError() == null; wait++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // Puts a host back for the other tests that share the fixture.
                new AddInHost();
            }
            Assert.Contains("NullReferenceException", extra.GetLastError());
        }
    }
}
