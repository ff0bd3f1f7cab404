namespace GuideToolAddin.Proxy
{
    using System;
    using System.Collections.Generic;

    /// The TV setup object that the add-in serves to its clients.
    public abstract class TvSetupBase : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public abstract bool AddAtscOrAnalogTvChannel(long tunerId, string callSign, int physicalNumber, int number, int subNumber);
        public abstract bool CombineIntoGuideChannel(long parentGuideChannelId, long childGuideChannelId);
        public abstract bool DeleteGuideChannel(long guideChannelId);
        public abstract bool DeleteSatellite(string satelliteName, long deviceId, bool bFailIfSatelliteIsNotFound);
        public abstract bool ExportMxf(string path);
        public abstract bool ExportMxf(out string xml, bool bTvSetupDataOnly);
        public abstract bool GetBackgroundScanningConfig(long deviceId, out bool bEnabled, out int scanIntervalSeconds);
        public abstract bool GetGuideChannels(out List<GuideChannel> guideChannels);
        public abstract string GetLastError();
        public abstract bool GetTuners(out List<Tuner> tuners);
        public abstract bool GetWmisLineups(out List<WmisLineup> wmisLineups, bool bIncludeWmisChannels);
        public abstract bool SetBackgroundScanningConfig(long deviceId, bool bEnabled, int scanIntervalSeconds);
        public abstract bool SetGuideChannelListings(long guideChannelId, long wmisChannelId, bool bKeepCurrentGuideChannelCallSign);
        public abstract bool SetGuideChannelCallSign(long guideChannelId, string callSign);
        public abstract bool SetGuideChannelNumber(long guideChannelId, int number, int subNumber);
        public abstract bool SetGuideChannelVisible(long guideChannelId, bool bVisible);
        public abstract bool SubscribeToLineup(long deviceId, long lineupId);
        public abstract bool SynchronizeDvbLinkTuner(long tunerId, string satelliteName, List<DvbLinkChannel> channels);
        public abstract bool UncombineGuideChannel(long guideChannelId);

        public enum TuningSpace
        {
            Unknown,
            Antenna,
            Cable,
            FMRadio,
            ATSC,
            ATSCCable,
            AuxIn1,
            ClearQAM,
            DigitalCable,
            DVBC,
            DVBS,
            DVBT,
            GenericSTB,
            ISDBC,
            ISDBS,
            ISDBT,
        }

        public enum TuningSpaceFamily
        {
            Unknown,
            ATSC,
            AnalogTV,
            DigiCableTV,
            DVBS,
            DVBT,
        }

        [Serializable]
        public class Tuner
        {
            public long Id;
            public string Name;
            public string TuningSpaceName;
            public TuningSpace TuningSpace;
            public TuningSpaceFamily TuningSpaceFamily;
        }

        [Serializable]
        public class ChannelTuningInfo
        {
            public long DeviceId;
            public bool IsDvb;
            public string SatelliteName;
            public uint Frequency;
            public ushort Tsid;
            public ushort Nid;
            public ushort Onid;
            public ushort Sid;
        }

        [Serializable]
        public class GuideChannel
        {
            public long Id;
            public long GuideListingSourceChannelId;
            public string CallSign;
            public string OriginalCallSign;
            public int Number;
            public int SubNumber;
            public string FriendlyNumber;
            public int OriginalNumber;
            public int OriginalSubNumber;
            public string OriginalFriendlyNumber;
            public bool IsVisible;
            public Dictionary<long, List<ChannelTuningInfo>> ChannelTuningInfos;
            public long ServiceId;
            public bool AudioOnly;
            public bool IsGuideListingsChangable;
            public bool IsHiddenFromUser;
        }

        [Serializable]
        public class WmisChannel
        {
            public long Id;
            public string CallSign;
            public int Number;
            public int SubNumber;
            public string FriendlyNumber;
            public string Name;
            public bool AudioOnly;
            public string UId;
        }

        [Serializable]
        public class WmisLineup
        {
            public long Id;
            public string Name;
            public Dictionary<long, WmisChannel> WmisChannels;
        }

        [Serializable]
        public class DvbLinkChannel
        {
            public string CallSign;
            public int Number;
            public int SubNumber;
            public uint Frequency;
            public long WmisChannelId;
        }
    }
}
