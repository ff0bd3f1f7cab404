// Stand-in for Windows Media Center (not the real product): the guide's channels, lineups and tuners,
// with the merging that Media Center does when channels are added, listed, combined and updated.
namespace Microsoft.MediaCenter.Guide
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Microsoft.MediaCenter.Satellites;
    using Microsoft.MediaCenter.Store;
    using Microsoft.MediaCenter.TV.Interop;
    using Microsoft.MediaCenter.TV.Scanning;
    using Microsoft.MediaCenter.TV.Tuning;

    public enum ChannelType
    {
        Broadcast,
        World,
        Wmis,
        TraditionalOnly,
        HiddenFromGuide,
    }

    public enum ChannelVisibility
    {
        World,
    }

    public enum UserBlockedState
    {
        DefaultVisible,
        DefaultBlocked,
        ForceVisible,
        ForceBlocked,
        Blocked,
    }

    public enum ChannelNumberPriority
    {
        Normal,
        Low,
    }

    public enum ChannelPromotion
    {
        Default,
        All,
    }

    public class Service : StoredObject
    {
        public string Name { get; set; }
        public string CallSign { get; set; }
        public byte ServiceType { get; set; }
        public bool IsPayPerView { get; set; }
        public bool IsHDCapable { get; set; }
        public bool IsMergedService { get; set; }
    }

    public class UId : StoredObject
    {
        public string IdValue { get; set; }
    }

    public class TuningInfo : StoredObject
    {
        public Device Device { get; set; }
    }

    public class DvbTuningInfo : TuningInfo
    {
        public DvbTuningInfo(Device device, SerializationFormat format, byte[] tuneRequestData, int nid, TuneRequest tuneRequest)
        {
            DVBTuneRequest dvbTuneRequest = (DVBTuneRequest)tuneRequest;
            Device = device;
            Nid = nid;
            Tsid = dvbTuneRequest.TSID;
            Onid = dvbTuneRequest.ONID;
            Sid = dvbTuneRequest.SID;
            Frequency = dvbTuneRequest.Locator.CarrierFrequency;
        }

        public long Frequency { get; private set; }
        public int Tsid { get; private set; }
        public int Nid { get; private set; }
        public int Onid { get; private set; }
        public int Sid { get; private set; }
        public bool IsEncrypted { get; set; }
        public bool IsSuggestedBlocked { get; set; }
        public bool IsSubscribed { get; set; }
    }

    public class ChannelTuningInfo : TuningInfo
    {
        public ChannelTuningInfo(Device device, int number, int subNumber, int physicalNumber)
        {
            Device = device;
            Number = number;
            SubNumber = subNumber;
            PhysicalNumber = physicalNumber;
        }

        public int Number { get; private set; }
        public int SubNumber { get; private set; }
        public int PhysicalNumber { get; private set; }
    }

    public class Channel : StoredObject
    {
        private string m_callSign;

        public Channel()
        {
            TuningInfos = NewList<TuningInfo>();
            UIds = NewList<UId>();
        }

        /// The call sign set on the channel, else its service's.
        public string CallSign
        {
            get { return m_callSign ?? (Service == null ? null : Service.CallSign); }
            set { m_callSign = value; }
        }

        public string CallSignHash { get; set; }
        public string MatchName { get; set; }
        public string NormalizedMatchName { get; set; }
        public int Number { get; set; }
        public int SubNumber { get; set; }
        public int OriginalNumber { get; set; }
        public int OriginalSubNumber { get; set; }
        public int OneTouchNumber { get; set; }
        public long UniqueId { get; set; }
        public long WatchedDuration { get; set; }
        public ChannelType ChannelType { get; set; }
        public ChannelVisibility Visibility { get; set; }
        public ChannelNumberPriority ChannelNumberPriority { get; set; }
        public UserBlockedState UserBlockedState { get; set; }
        public bool IsSuggestedBlocked { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsBranded { get; set; }
        public Service Service { get; set; }
        public Lineup Lineup { get; set; }
        public StoredList<TuningInfo> TuningInfos { get; private set; }
        public StoredList<UId> UIds { get; private set; }

        public IEnumerable<MergedChannel> ReferencingPrimaryChannels
        {
            get { return Referencing(merged => merged.PrimaryChannel == this); }
        }

        public IEnumerable<MergedChannel> ReferencingSecondaryChannels
        {
            get { return Referencing(merged => merged.SecondaryChannels.Contains(this)); }
        }

        public IEnumerable<MergedChannel> ReferencingForceIncludeChannels
        {
            get { return Referencing(merged => merged.ForceIncludeChannels.Contains(this)); }
        }

        public IEnumerable<MergedChannel> ReferencingForceExcludeChannels
        {
            get { return Referencing(merged => merged.ForceExcludeChannels.Contains(this)); }
        }

        /// Makes the parent guide channel carry this channel (a guide channel's primary channel) and hides this one.
        public void CombineIntoChannel(MergedChannel parent)
        {
            MergedChannel merged = this as MergedChannel;
            parent.ForceIncludeChannels.Add(merged == null ? this : merged.PrimaryChannel);
            parent.FullMerge();
            ChannelType = ChannelType.TraditionalOnly;
        }

        private IEnumerable<MergedChannel> Referencing(Func<MergedChannel, bool> holdsThis)
        {
            return ObjectStore == null ? new List<MergedChannel>() : ObjectStore.OfType<MergedChannel>().Where(holdsThis).ToList();
        }
    }

    /// A channel of the guide: its listings come from the primary channel, its tuning from all its channels.
    public class MergedChannel : Channel
    {
        private bool areIdCachesInitialized;

        public MergedChannel()
        {
            SecondaryChannels = NewList<Channel>();
            ForceIncludeChannels = NewList<Channel>();
            ForceExcludeChannels = NewList<Channel>();
        }

        public Channel PrimaryChannel { get; set; }
        public StoredList<Channel> SecondaryChannels { get; private set; }
        public StoredList<Channel> ForceIncludeChannels { get; private set; }
        public StoredList<Channel> ForceExcludeChannels { get; private set; }

        /// Takes the listings from that channel and keeps the tuned channel as secondary; null takes them from the tuned channel again.
        public void AddChannelListings(Channel listings)
        {
            Channel tuned = (PrimaryChannel != null && PrimaryChannel.ChannelType != ChannelType.Wmis) ? PrimaryChannel : GetRepresentativeSecondaryChannel(ChannelPromotion.All);
            RemoveSecondaryChannel(tuned);
            PrimaryChannel = listings ?? tuned ?? PrimaryChannel;
            if (tuned != null && tuned != PrimaryChannel)
            {
                AddSecondaryChannel(tuned);
            }
            CallSign = PrimaryChannel.CallSign;
            Service = PrimaryChannel.Service;
            FullMerge();
        }

        public void AddSecondaryChannel(Channel channel)
        {
            if (channel != null && !SecondaryChannels.Contains(channel))
            {
                SecondaryChannels.Add(channel);
            }
        }

        public void RemoveSecondaryChannel(Channel channel)
        {
            SecondaryChannels.RemoveAllMatching(channel);
        }

        public Channel GetRepresentativeSecondaryChannel(ChannelPromotion promotion)
        {
            return GetRepresentativeSecondaryChannel(promotion, SecondaryChannels);
        }

        public Channel GetRepresentativeSecondaryChannel(ChannelPromotion promotion, IEnumerable<Channel> channels)
        {
            return channels.FirstOrDefault(channel => channel.ChannelType != ChannelType.Wmis);
        }

        public bool IsChannelPresent(Channel channel)
        {
            return PrimaryChannel == channel || SecondaryChannels.Contains(channel) || ForceIncludeChannels.Contains(channel);
        }

        /// Recomputes the tuning infos from the primary, secondary and force-included channels, less the force-excluded ones.
        public void FullMerge()
        {
            TuningInfos.Clear();
            foreach (Channel channel in new[] { PrimaryChannel }.Concat(SecondaryChannels).Concat(ForceIncludeChannels))
            {
                if (channel != null && !ForceExcludeChannels.Contains(channel))
                {
                    foreach (TuningInfo tuningInfo in channel.TuningInfos)
                    {
                        if (!TuningInfos.Contains(tuningInfo))
                        {
                            TuningInfos.Add(tuningInfo);
                        }
                    }
                }
            }
            areIdCachesInitialized = true;
        }
    }

    public class FavoriteLineup : StoredObject
    {
        public string Name { get; set; }
    }

    public class Lineup : StoredObject
    {
        public Lineup()
        {
            FavoriteLineups = NewList<FavoriteLineup>();
        }

        public string Name { get; set; }
        public string Language { get; set; }
        public string LineupTypes { get; set; }
        public int State { get; set; }
        public StoredObject PrimaryProvider { get; set; }
        public StoredObject SecondaryProvider { get; set; }
        public DeviceGroup DeviceGroup { get; set; }
        public StoredList<FavoriteLineup> FavoriteLineups { get; private set; }

        /// The stored channels that are in this lineup.
        public IEnumerable<Channel> UncachedChannels
        {
            get { return ObjectStore.OfType<Channel>().Where(channel => channel.Lineup == this).ToList(); }
        }

        public IEnumerable<Channel> GetChannels()
        {
            return UncachedChannels;
        }

        public void AddChannel(Channel channel)
        {
            ObjectStore.Add(channel);
            channel.Lineup = this;
        }

        public void RemoveChannel(Channel channel)
        {
            if (channel.Lineup == this)
            {
                channel.Lineup = null;
            }
        }

        /// A channel added to a tuner's scanned lineup gets a guide channel in the enabled device group's merged lineup.
        public void NotifyChannelAdded(Channel channel)
        {
            foreach (DeviceGroup deviceGroup in new DeviceGroups(ObjectStore))
            {
                if (deviceGroup.IsEnabled && deviceGroup.Lineup != null &&
                    deviceGroup.Devices.Any(device => device.ScannedLineup == this) &&
                    !channel.ReferencingPrimaryChannels.Any(merged => merged.Lineup != null))
                {
                    MergedChannel mergedChannel = new MergedChannel();
                    mergedChannel.PrimaryChannel = channel;
                    mergedChannel.CallSign = channel.CallSign;
                    mergedChannel.Number = channel.Number;
                    mergedChannel.SubNumber = channel.SubNumber;
                    mergedChannel.OriginalNumber = channel.OriginalNumber;
                    mergedChannel.OriginalSubNumber = channel.OriginalSubNumber;
                    mergedChannel.Service = channel.Service;
                    mergedChannel.ChannelType = channel.ChannelType;
                    mergedChannel.UniqueId = channel.Id;
                    deviceGroup.Lineup.AddChannel(mergedChannel);
                    mergedChannel.FullMerge();
                    return;
                }
            }
        }

        /// The channel list is read from the store, so a removed channel has nothing cached to drop.
        public void NotifyChannelRemoved(Channel channel)
        {
        }

        /// The guide channels that carry the channel take up its new tuning.
        public void NotifyChannelUpdated(Channel channel)
        {
            foreach (MergedChannel mergedChannel in channel.ReferencingPrimaryChannels.Concat(channel.ReferencingSecondaryChannels).Concat(channel.ReferencingForceIncludeChannels))
            {
                mergedChannel.FullMerge();
            }
        }

        public void NotifyChannelsUpdated(IEnumerable<Channel> channels)
        {
            foreach (Channel channel in channels)
            {
                NotifyChannelUpdated(channel);
            }
        }

        /// Media Center's UI listens to this event; the stand-in has no UI.
        public void RaiseLineupUpdatedEvent()
        {
        }
    }

    public class MergedLineup : Lineup
    {
        public MergedLineup()
        {
            PrimaryLineups = NewList<Lineup>();
            SecondaryLineups = NewList<Lineup>();
        }

        public StoredObject LineupMergeRule { get; set; }
        public StoredList<Lineup> PrimaryLineups { get; private set; }
        public StoredList<Lineup> SecondaryLineups { get; private set; }

        public void FullMerge(bool notify)
        {
            foreach (MergedChannel mergedChannel in UncachedChannels)
            {
                mergedChannel.FullMerge();
            }
        }
    }

    public class DeviceType : StoredObject
    {
        public string Name { get; set; }
        public TuningSpace TuningSpace { get; set; }

        public string TuningSpaceName
        {
            get { return TuningSpace == null ? null : TuningSpace.Name; }
        }
    }

    public class Device : StoredObject
    {
        public Device()
        {
            WmisLineups = NewList<Lineup>();
            LowNoiseBlocks = NewList<LowNoiseBlock>();
        }

        public string Name { get; set; }
        public string CountryCode { get; set; }
        public int PreferredOrder { get; set; }
        public bool IsChannelTuningInfoSupported { get; set; }
        public bool IsDvbTuningInfoSupported { get; set; }
        public bool IsStringTuningInfoSupported { get; set; }
        public DeviceType DeviceType { get; set; }
        public Lineup ScannedLineup { get; set; }
        public ScanDeviceConfig ScanDeviceConfig { get; set; }
        public StoredList<Lineup> WmisLineups { get; private set; }
        public StoredList<LowNoiseBlock> LowNoiseBlocks { get; private set; }

        public void SubscribeToWmisLineup(Lineup lineup)
        {
            if (!WmisLineups.Contains(lineup))
            {
                WmisLineups.Add(lineup);
            }
        }
    }

    public class DeviceGroup : StoredObject
    {
        public DeviceGroup()
        {
            Devices = NewList<Device>();
            ExclusiveDeviceTypes = NewList<DeviceType>();
            PermittedDeviceTypes = NewList<DeviceType>();
            ExcludedDeviceTypes = NewList<DeviceType>();
        }

        public string Name { get; set; }
        public int Rank { get; set; }
        public bool PermitAnyDeviceType { get; set; }
        public bool IsEnabled { get; set; }
        public MergedLineup Lineup { get; set; }
        public StoredList<Device> Devices { get; private set; }
        public StoredList<DeviceType> ExclusiveDeviceTypes { get; private set; }
        public StoredList<DeviceType> PermittedDeviceTypes { get; private set; }
        public StoredList<DeviceType> ExcludedDeviceTypes { get; private set; }
    }

    public class Region : StoredObject
    {
        public Region()
        {
            Lineups = NewList<Lineup>();
        }

        public string Country { get; set; }
        public string Language { get; set; }
        public string RegionCode { get; set; }
        public StoredList<Lineup> Lineups { get; private set; }
    }

    public class Channels : StoredObjects<Channel>
    {
        public Channels(ObjectStore store) : base(store)
        {
        }
    }

    public class MergedChannels : StoredObjects<MergedChannel>
    {
        public MergedChannels(ObjectStore store) : base(store)
        {
        }
    }

    public class Lineups : StoredObjects<Lineup>
    {
        private static readonly Mutex s_lineupLock = new Mutex();

        public Lineups(ObjectStore store) : base(store)
        {
        }

        public static Mutex AcquireLineupLock(Lineup lineup)
        {
            s_lineupLock.WaitOne();
            return s_lineupLock;
        }

        public static void ReleaseLineupLock(Mutex mutex)
        {
            mutex.ReleaseMutex();
        }
    }

    public class MergedLineups : StoredObjects<MergedLineup>
    {
        public MergedLineups(ObjectStore store) : base(store)
        {
        }
    }

    public class Devices : StoredObjects<Device>
    {
        public Devices(ObjectStore store) : base(store)
        {
        }
    }

    public class DeviceGroups : StoredObjects<DeviceGroup>
    {
        public DeviceGroups(ObjectStore store) : base(store)
        {
        }
    }

    public class Regions : StoredObjects<Region>
    {
        public Regions(ObjectStore store) : base(store)
        {
        }
    }

    public class Services : StoredObjects<Service>
    {
        public Services(ObjectStore store) : base(store)
        {
        }
    }
}
