namespace HDPVRBridgeAddin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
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
            Assert.Null(m_addin.Extra.GetLastError());
        }

        [Fact]
        public void ShowMessageBoxReachesMediaCenterDialog()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Assert.True(m_addin.Extra.ShowMessageBox("Hello", "DVBLink", 5));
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
        }
    }
}
