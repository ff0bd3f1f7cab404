namespace HDPVRBridgeAddin.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using GuideToolAddin.Proxy;
    using Microsoft.MediaCenter.Pvr;
    using Microsoft.MediaCenter.Satellites;
    using Xunit;
    using static GuideToolAddin.Proxy.TvSetupBase;

    [Collection("Addin")]
    public class TvSetupTests
    {
        /// <summary>
        /// Error messages show ids in upper-case hex without leading zeros, so this id appears as
        /// "7FFFFFFF".
        /// </summary>
        private const long UnknownId = 0x7FFFFFFF;

        private readonly TvSetupBase m_tvSetup;

        public TvSetupTests(AddinFixture addin)
        {
            m_tvSetup = addin.TvSetup;
        }

        /// <summary>
        /// The name must match exactly one tuner, otherwise Single throws.
        /// </summary>
        private long TunerId(string name)
        {
            m_tvSetup.GetTuners(out var tuners);
            return tuners.Single(tuner => tuner.Name == name).Id;
        }

        /// <summary>
        /// Gives null when the call sign is absent and throws when it is duplicated. The store is
        /// shared across tests, so each test uses its own call signs.
        /// </summary>
        private GuideChannel Guide(string callSign)
        {
            Assert.True(m_tvSetup.GetGuideChannels(out var guideChannels));
            return guideChannels.SingleOrDefault(channel => channel.CallSign == callSign);
        }

        private GuideChannel AddAtsc(string callSign, int number, int subNumber = 0)
        {
            Assert.True(m_tvSetup.AddAtscOrAnalogTvChannel(TunerId("ATSC Tuner"), callSign, 30, number, subNumber));
            return Guide(callSign);
        }

        private WmisChannel Wmis(string callSign)
        {
            Assert.True(m_tvSetup.GetWmisLineups(out var lineups, true));
            return lineups.SelectMany(lineup => lineup.WmisChannels.Values).Single(channel => channel.CallSign == callSign);
        }

        /// <summary>
        /// true selects the TV setup export, as opposed to the whole store.
        /// </summary>
        private XDocument TvSetupExport()
        {
            Assert.True(m_tvSetup.ExportMxf(out string xml, true));
            return XDocument.Parse(xml);
        }

        [Fact]
        public void GetTunersGivesTuningSpacesAndFindDeviceIgnoresCase()
        {
            Assert.True(m_tvSetup.GetTuners(out var tuners));
            Tuner dvbs = tuners.Single(tuner => tuner.Name == "TBS 6981 Tuner 1");
            Tuner atsc = tuners.Single(tuner => tuner.Name == "ATSC Tuner");
            Assert.Equal(("DVB-S", TuningSpace.DVBS, TuningSpaceFamily.DVBS), (dvbs.TuningSpaceName, dvbs.TuningSpace, dvbs.TuningSpaceFamily));
            Assert.Equal(("ATSC", TuningSpace.ATSC, TuningSpaceFamily.ATSC), (atsc.TuningSpaceName, atsc.TuningSpace, atsc.TuningSpaceFamily));

            // A local instance, not the remote one. FindDevice matches names ignoring case and
            // returns true even when nothing is found, reporting the miss through found.
            GuideToolAddin.TvSetup tvSetup = new GuideToolAddin.TvSetup();
            Assert.True(tvSetup.FindDevice("tbs 6981 TUNER 1", out bool found, out long deviceId, out long lineupId));
            Assert.True(found);
            Assert.Equal(dvbs.Id, deviceId);
            Assert.True(tvSetup.FindDevice("No Such Tuner", out found, out deviceId, out lineupId));
            Assert.False(found);
        }

        [Fact]
        public void BackgroundScanningConfigReadsBackAndUnknownDeviceFails()
        {
            long atsc = TunerId("ATSC Tuner");
            Assert.True(m_tvSetup.SetBackgroundScanningConfig(atsc, true, 3600));
            Assert.True(m_tvSetup.GetBackgroundScanningConfig(atsc, out bool enabled, out int interval));
            Assert.Equal((true, 3600), (enabled, interval));
            Assert.True(m_tvSetup.SetBackgroundScanningConfig(atsc, false, 3600));
            Assert.True(m_tvSetup.GetBackgroundScanningConfig(atsc, out enabled, out interval));
            // Disabling ignores the interval passed in and reads back 15552000 seconds, which is
            // 180 days (15552000 / 86400).
            Assert.Equal((false, 15552000), (enabled, interval));

            Assert.False(m_tvSetup.SetBackgroundScanningConfig(UnknownId, true, 60));
            Assert.Equal("Device id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
            Assert.False(m_tvSetup.GetBackgroundScanningConfig(UnknownId, out enabled, out interval));
            Assert.Equal("Device id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
        }

        [Fact]
        public void SynchronizeDvbLinkTunerAddsKeepsAndRemovesChannels()
        {
            long tuner = TunerId("TBS 6981 Tuner 1");
            long zdf = Wmis("ZDF").Id;
            List<DvbLinkChannel> channels = new List<DvbLinkChannel>
            {
                new DvbLinkChannel { CallSign = "SYNC A", Number = 501, Frequency = 11000000 },
                new DvbLinkChannel { CallSign = "SYNC B", Number = 502, Frequency = 11100000, WmisChannelId = zdf },
            };
            Assert.True(m_tvSetup.SynchronizeDvbLinkTuner(tuner, "Sync Sat", channels));

            GuideChannel a = Guide("SYNC A");
            Assert.Equal(501, a.Number);
            ChannelTuningInfo tuning = a.ChannelTuningInfos[tuner].Single();
            Assert.True(tuning.IsDvb);
            // The tuning carries the tuner's satellite, Astra 19.2E, and not the "Sync Sat" name
            // passed in.
            Assert.Equal(("Astra 19.2E", 11000000u), (tuning.SatelliteName, tuning.Frequency));
            Assert.Equal(new ushort[] { 1100, 1100, 1100, 1100 }, new[] { tuning.Tsid, tuning.Nid, tuning.Onid, tuning.Sid });
            GuideChannel b = Guide("SYNC B");
            // Setting WmisChannelId makes that WMIS channel the listing source.
            Assert.Equal(zdf, b.GuideListingSourceChannelId);

            // Syncing the same list again updates the channels in place, so their ids stay the
            // same.
            Assert.True(m_tvSetup.SynchronizeDvbLinkTuner(tuner, "Sync Sat", channels));
            Assert.Equal(a.Id, Guide("SYNC A").Id);
            Assert.Equal(b.Id, Guide("SYNC B").Id);

            // Channels missing from the list are removed from the guide.
            Assert.True(m_tvSetup.SynchronizeDvbLinkTuner(tuner, "Sync Sat", channels.Take(1).ToList()));
            Assert.NotNull(Guide("SYNC A"));
            Assert.Null(Guide("SYNC B"));

            Assert.False(m_tvSetup.SynchronizeDvbLinkTuner(UnknownId, "Sync Sat", channels));
            Assert.Equal("Device id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
        }

        [Fact]
        public void AddAtscOrAnalogTvChannelAppearsInGuide()
        {
            GuideChannel channel = AddAtsc("ADD ATSC", 4, 1);
            // FriendlyNumber is "number.subNumber": 4 and 1 give "4.1".
            Assert.Equal("4.1", channel.FriendlyNumber);
            Assert.False(channel.ChannelTuningInfos[TunerId("ATSC Tuner")].Single().IsDvb);

            Assert.False(m_tvSetup.AddAtscOrAnalogTvChannel(UnknownId, "NONE", 1, 1, 0));
            Assert.Equal("Device id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
        }

        [Fact]
        public void SetGuideChannelCallSignNumberAndVisibility()
        {
            long id = AddAtsc("EDIT ME", 5).Id;
            Assert.True(m_tvSetup.SetGuideChannelCallSign(id, "EDITED"));
            Assert.True(m_tvSetup.SetGuideChannelNumber(id, 55, 2));
            Assert.True(m_tvSetup.SetGuideChannelVisible(id, false));
            GuideChannel channel = Guide("EDITED");
            Assert.Equal((id, 55, 2, "55.2", false), (channel.Id, channel.Number, channel.SubNumber, channel.FriendlyNumber, channel.IsVisible));
            Assert.True(m_tvSetup.SetGuideChannelVisible(id, true));
            Assert.True(Guide("EDITED").IsVisible);

            // Guide channel calls report their ids as "Merged Channel".
            string error = "Merged Channel id 7FFFFFFF was not found in database";
            Assert.False(m_tvSetup.SetGuideChannelCallSign(UnknownId, "X"));
            Assert.Equal(error, m_tvSetup.GetLastError());
            Assert.False(m_tvSetup.SetGuideChannelNumber(UnknownId, 1, 0));
            Assert.Equal(error, m_tvSetup.GetLastError());
            Assert.False(m_tvSetup.SetGuideChannelVisible(UnknownId, true));
            Assert.Equal(error, m_tvSetup.GetLastError());
        }

        [Fact]
        public void CombineThenUncombineGuideChannels()
        {
            long atsc = TunerId("ATSC Tuner");
            long parent = AddAtsc("PARENT", 6).Id;
            long child = AddAtsc("CHILD", 7).Id;

            // The parent takes over the child's tuning info, giving 2 entries for the ATSC tuner,
            // and the child is hidden. Uncombining reverses both.
            Assert.True(m_tvSetup.CombineIntoGuideChannel(parent, child));
            Assert.Equal(2, Guide("PARENT").ChannelTuningInfos[atsc].Count);
            Assert.True(Guide("CHILD").IsHiddenFromUser);

            Assert.True(m_tvSetup.UncombineGuideChannel(parent));
            Assert.Single(Guide("PARENT").ChannelTuningInfos[atsc]);
            GuideChannel childChannel = Guide("CHILD");
            Assert.False(childChannel.IsHiddenFromUser);
            Assert.True(childChannel.IsVisible);
        }

        [Fact]
        public void SetGuideChannelListingsSwitchesSourceAndBack()
        {
            GuideChannel channel = AddAtsc("LISTED", 8);
            WmisChannel ard = Wmis("ARD");

            Assert.True(m_tvSetup.SetGuideChannelListings(channel.Id, ard.Id, true));
            GuideChannel listed = Guide("LISTED");
            Assert.Equal(ard.Id, listed.GuideListingSourceChannelId);
            Assert.Equal("LISTED", listed.OriginalCallSign);

            // A source id of 0 goes back to the channel's own listing source.
            Assert.True(m_tvSetup.SetGuideChannelListings(channel.Id, 0, true));
            Assert.Equal(channel.GuideListingSourceChannelId, Guide("LISTED").GuideListingSourceChannelId);

            // With false, the channel drops out of the guide.
            Assert.True(m_tvSetup.SetGuideChannelListings(channel.Id, ard.Id, false));
            Assert.Null(Guide("LISTED"));
        }

        [Fact]
        public void DeleteGuideChannelRemovesItsTunedChannelFromTheLineup()
        {
            GuideChannel channel = AddAtsc("DOOMED", 9);
            Assert.True(m_tvSetup.DeleteGuideChannel(channel.Id));
            Assert.Null(Guide("DOOMED"));
            // The tuned channel is still exported, but without a lineup attribute. MXF ids are
            // upper-case hex.
            XElement tuned = TvSetupExport().Descendants("Channels").Elements("Channel")
                .Single(element => (string)element.Attribute("id") == channel.GuideListingSourceChannelId.ToString("X"));
            Assert.Null(tuned.Attribute("lineup"));

            Assert.False(m_tvSetup.DeleteGuideChannel(UnknownId));
            Assert.Equal("Merged Channel id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
        }

        [Fact]
        public void DeleteSatelliteDeletesItsChannelsAndExcludesIt()
        {
            long tuner = TunerId("TBS 6981 Tuner 2");
            List<DvbLinkChannel> channels = new List<DvbLinkChannel> { new DvbLinkChannel { CallSign = "ON DOOMED SAT", Number = 601, Frequency = 12000000 } };
            Assert.True(m_tvSetup.SynchronizeDvbLinkTuner(tuner, "Doomed Sat", channels));
            Assert.NotNull(Guide("ON DOOMED SAT"));

            // The satellite stays in the export, marked excluded, while its channels are gone.
            Assert.True(m_tvSetup.DeleteSatellite("Doomed Sat", tuner, true));
            Assert.Null(Guide("ON DOOMED SAT"));
            XElement satellite = TvSetupExport().Descendants("Satellite").Single(element => (string)element.Attribute("name") == "Doomed Sat");
            Assert.Equal("True", (string)satellite.Attribute("excluded"));

            // An unknown satellite succeeds when the last argument is false and fails only when it
            // is true.
            Assert.True(m_tvSetup.DeleteSatellite("No Such Sat", tuner, false));
            Assert.False(m_tvSetup.DeleteSatellite("No Such Sat", tuner, true));
            Assert.Equal("Satellite 'No Such Sat' was not found", m_tvSetup.GetLastError());
        }

        [Fact]
        public void GetWmisLineupsWithAndWithoutChannels()
        {
            Assert.True(m_tvSetup.GetWmisLineups(out var lineups, true));
            WmisLineup lineup = Assert.Single(lineups);
            Assert.Equal("Germany Satellite", lineup.Name);
            WmisChannel zdf = lineup.WmisChannels.Values.Single(channel => channel.CallSign == "ZDF");
            Assert.Equal((2, "2", "Zweites Deutsches Fernsehen", false, "!Channel!ZDF"), (zdf.Number, zdf.FriendlyNumber, zdf.Name, zdf.AudioOnly, zdf.UId));
            Assert.True(lineup.WmisChannels.Values.Single(channel => channel.CallSign == "DLF").AudioOnly);

            Assert.True(m_tvSetup.GetWmisLineups(out lineups, false));
            // false still lists the lineup, but with an empty channel collection.
            Assert.Empty(Assert.Single(lineups).WmisChannels);
        }

        [Fact]
        public void SubscribeToLineupListsItOnTheDevice()
        {
            long atsc = TunerId("ATSC Tuner");
            Assert.True(m_tvSetup.GetWmisLineups(out var lineups, false));
            Assert.True(m_tvSetup.SubscribeToLineup(atsc, lineups[0].Id));
            XElement device = TvSetupExport().Descendants("Device").Single(element => (string)element.Attribute("id") == atsc.ToString("X"));
            Assert.Contains(lineups[0].Id.ToString("X"), device.Element("wmisLineups").Elements("Lineup").Select(element => (string)element.Attribute("idref")));

            Assert.False(m_tvSetup.SubscribeToLineup(atsc, UnknownId));
            Assert.Equal("Lineup id 7FFFFFFF was not found in database", m_tvSetup.GetLastError());
        }

        [Fact]
        public void ExportMxfWritesTvSetupOrWholeStore()
        {
            // Added straight to the store in the test process, so the export must include objects
            // that were not made through the add-in.
            DvbsTransponder transponder = new DvbsTransponder(new DvbsModulation(12500, DvbsPolarization.Vertical, 27500), 1, 1, 1);
            new DvbsSatellites(Util.DefaultObjectStore).First().Transponders.Add(transponder);
            transponder.Services.Add(new DvbsService("NO FLAG", 9, DvbsServiceType.Tv, false) { IsEncrypted = null });

            XElement mxf = TvSetupExport().Root;
            XElement service = mxf.Descendants("DvbsService").Single(element => (string)element.Attribute("name") == "NO FLAG");
            // A null IsEncrypted is exported as an empty attribute.
            Assert.Equal(("Tv", ""), ((string)service.Attribute("type"), (string)service.Attribute("isEncrypted")));
            Assert.Equal("de", (string)mxf.Element("Regions").Element("Region").Attribute("country"));
            Assert.Equal("True", (string)mxf.Element("DeviceGroups").Element("DeviceGroup").Attribute("isEnabled"));
            Assert.Equal(3, mxf.Element("Devices").Elements("Device").Count());
            Assert.Contains("Astra 19.2E", mxf.Element("Satellites").Elements("Satellite").Select(element => (string)element.Attribute("name")));

            // false exports the whole store rather than the TV setup.
            Assert.True(m_tvSetup.ExportMxf(out string xml, false));
            XElement store = XDocument.Parse(xml).Root;
            Assert.Equal("ATSC", (string)store.Elements("DeviceType").Last().Attribute("TuningSpaceName"));
            Assert.Single(store.Elements("DvbsDataSet"));

            string path = Path.GetTempFileName();
            Assert.True(m_tvSetup.ExportMxf(path));
            // The file overload writes the same top-level elements as the whole-store export.
            Assert.Equal(store.Elements().Count(), XDocument.Load(path).Root.Elements().Count());
            File.Delete(path);
        }
    }
}
