namespace HDPVRBridgeAddin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using GuideToolAddin;
    using GuideToolAddin.Proxy;
    using Microsoft.Win32;
    using Xunit;
    using static GuideToolAddin.Proxy.TvSetupBase;

    [Collection("Addin")]
    public class DvbLinkConfigTests
    {
        private const string DvbLinkKey = @"SOFTWARE\DVBLogic\DVBLink2";
        private const string InstallPath = "Install Path";

        private readonly AddinFixture m_addin;
        private readonly DvbLinkConfigBase m_dvbLink;

        public DvbLinkConfigTests(AddinFixture addin)
        {
            m_addin = addin;
            m_dvbLink = addin.DvbLinkConfig;
            // Runs for every test, because a test may leave the library cleaned up and later tests
            // in the shared collection need it loaded.
            Assert.True(m_dvbLink.Initialize());
        }

        /// Runs the action with the data file setting changed, then restores it.
        private static void WithDataFile(string path, Action action)
        {
            // The previous value is restored in the finally block. A null value removes the
            // variable.
            string dataFile = Environment.GetEnvironmentVariable("DVBLINK_DATA_FILE");
            Environment.SetEnvironmentVariable("DVBLINK_DATA_FILE", path);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("DVBLINK_DATA_FILE", dataFile);
            }
        }

        [Fact]
        public void InitializeFailsWithoutInstallationOrServer()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(DvbLinkKey, true);
            string installPath = (string)key.GetValue(InstallPath);
            try
            {
                // CleanupSystem comes first, so that Initialize looks up the registry again
                // instead of keeping the loaded library.
                m_dvbLink.CleanupSystem();
                key.DeleteValue(InstallPath);
                Assert.False(m_dvbLink.Initialize());
                Assert.Equal("DVBLink installation path was not found in registry", m_dvbLink.GetLastError());

                // A fresh, empty folder, so the library file is missing from it.
                string emptyFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
                key.SetValue(InstallPath, emptyFolder);
                Assert.False(m_dvbLink.Initialize());
                Assert.StartsWith("Library file '" + emptyFolder, m_dvbLink.GetLastError());
                Assert.EndsWith("MCConfigProvider.dll' was not found. Please verify your DVBLink installation.", m_dvbLink.GetLastError());
            }
            finally
            {
                // Restores the install path so later tests sharing the fixture still find the
                // installation.
                key.SetValue(InstallPath, installPath);
            }

            m_dvbLink.CleanupSystem();
            // With the data file variable removed, Initialize reports that the server is not
            // running.
            WithDataFile(null, () =>
            {
                Assert.False(m_dvbLink.Initialize());
                Assert.Equal("DVBLink server is not running", m_dvbLink.GetLastError());
            });
            // Leaves the library loaded for the other tests in the collection.
            Assert.True(m_dvbLink.Initialize());
        }

        [Fact]
        public void CleanupSystemFreesTheLibraryAndInitializeLoadsItAgain()
        {
            m_dvbLink.CleanupSystem();
            Assert.True(m_dvbLink.Initialize());
            Assert.True(m_dvbLink.GetDVBLinkActiveDeviceNames(out var names));
            Assert.Equal(2, names.Count);
        }

        [Fact]
        public void GetDVBLinkDevicesAllOrAliveAndNoneFails()
        {
            // false lists every device. true keeps only the two alive tuners and drops the
            // skystar, which has no source.
            Assert.True(m_dvbLink.GetDVBLinkDevices(out var devices, false));
            Assert.Equal(
                new[] { "tbs 6981 tuner 1/Astra 19.2E/source1", "tbs 6981 tuner 2/Hotbird 13.0E/source2", "skystar usb hd/Astra 28.2E/" },
                devices.Select(device => device.DeviceName + "/" + device.SatelliteName + "/" + device.SourceName));
            Assert.True(m_dvbLink.GetDVBLinkDevices(out devices, true));
            Assert.Equal(new[] { "tbs 6981 tuner 1", "tbs 6981 tuner 2" }, devices.Select(device => device.DeviceName));

            string empty = Path.GetTempFileName();
            // An empty data file makes the call fail with an error, not succeed with an empty
            // list.
            WithDataFile(empty, () =>
            {
                Assert.False(m_dvbLink.GetDVBLinkDevices(out devices, false));
                Assert.Equal("No DVBLink devices are installed", m_dvbLink.GetLastError());
            });
            File.Delete(empty);
        }

        [Fact]
        public void GetDVBLinkActiveDeviceNamesGivesAliveTuners()
        {
            Assert.True(m_dvbLink.GetDVBLinkActiveDeviceNames(out var names));
            Assert.Equal(new[] { "tbs 6981 tuner 1", "tbs 6981 tuner 2" }, names);
        }

        [Fact]
        public void GetDVBLinkChannelsOfAliveAndDeadTuner()
        {
            Assert.True(m_dvbLink.GetDVBLinkChannels(new DVBLinkDevice { DeviceName = "tbs 6981 tuner 2" }, out var channels));
            Assert.Equal(
                new[] { "Rai 1/1/1/11766000", "Rai 2/2/1/11778000", "TV5Monde/3/1/12597000" },
                channels.Select(channel => channel.Name + "/" + channel.Number + "/" + channel.Type + "/" + channel.Frequency));

            // A tuner that is not alive still succeeds, but with no channels.
            Assert.True(m_dvbLink.GetDVBLinkChannels(new DVBLinkDevice { DeviceName = "skystar usb hd" }, out channels));
            Assert.Empty(channels);
        }

        [Fact]
        public void GetDVBLinkDevicesFromRegistryAllOrWithSource()
        {
            // Registry order differs from the data file order, so the names are sorted before
            // comparing. With true, only devices that have a source are kept.
            Assert.True(m_dvbLink.GetDVBLinkDevicesFromRegistry(out var devices, false));
            Assert.Equal(
                new[] { "skystar usb hd/Astra 28.2E/", "tbs 6981 tuner 1/Astra 19.2E/source1", "tbs 6981 tuner 2/Hotbird 13.0E/source2" },
                devices.Select(device => device.DeviceName + "/" + device.SatelliteName + "/" + device.SourceName).OrderBy(text => text));
            Assert.True(m_dvbLink.GetDVBLinkDevicesFromRegistry(out devices, true));
            Assert.Equal(2, devices.Count);
            Assert.DoesNotContain(devices, device => device.DeviceName == "skystar usb hd");
        }

        [Fact]
        public void DefaultRecorderFlagIsKept()
        {
            // The flag reads back inverted: setting 0 gives 1 and setting 1 gives 0. These are
            // static calls, not calls through the remote proxy.
            DvbLinkConfig.SetDefaultRecorder(0);
            Assert.Equal(1, DvbLinkConfig.IsDefaultRecorder());
            DvbLinkConfig.SetDefaultRecorder(1);
            Assert.Equal(0, DvbLinkConfig.IsDefaultRecorder());
        }

        [Fact]
        public void DvbLinkChannelsSynchronizedIntoTheGuide()
        {
            TvSetupBase tvSetup = m_addin.TvSetup;
            Assert.True(tvSetup.GetTuners(out var tuners));
            Assert.True(m_dvbLink.GetDVBLinkDevices(out var devices, true));
            // The last alive device is tbs 6981 tuner 2. Media Center spells tuner names in
            // different case, so they are matched ignoring case.
            DVBLinkDevice device = devices.Last();
            Tuner tuner = tuners.Single(t => t.Name.Equals(device.DeviceName, StringComparison.OrdinalIgnoreCase));
            Assert.True(m_dvbLink.GetDVBLinkChannels(device, out var channels));

            Assert.True(tvSetup.SynchronizeDvbLinkTuner(tuner.Id, device.SatelliteName,
                channels.Select(channel => new DvbLinkChannel { CallSign = channel.Name, Number = channel.Number, Frequency = channel.Frequency }).ToList()));

            Assert.True(tvSetup.GetGuideChannels(out var guideChannels));
            GuideChannel rai2 = guideChannels.Single(channel => channel.CallSign == "Rai 2");
            Assert.Equal(2, rai2.Number);
            Assert.Equal(11778000u, rai2.ChannelTuningInfos[tuner.Id].Single().Frequency);
            // The device's three channels all get tuning info for this tuner.
            Assert.Equal(3, guideChannels.Count(channel => channel.ChannelTuningInfos.ContainsKey(tuner.Id)));
        }
    }
}
