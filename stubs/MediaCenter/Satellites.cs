// Stand-in for Windows Media Center (not the real product): the DVB-S satellites, transponders and services.
namespace Microsoft.MediaCenter.Satellites
{
    using System.Linq;
    using Microsoft.MediaCenter.Store;
    using Microsoft.MediaCenter.TV.Tuning;

    public enum DvbsPolarization
    {
        Vertical,
    }

    public enum DvbsServiceType
    {
        Tv,
        Radio,
    }

    public class DvbsSatellite : StoredObject
    {
        public DvbsSatellite(uint positionEast, string name)
        {
            PositionEast = positionEast;
            Name = name;
            Transponders = NewList<DvbsTransponder>();
        }

        public string Name { get; set; }
        public uint PositionEast { get; private set; }
        public bool Exclude { get; set; }
        public StoredList<DvbsTransponder> Transponders { get; private set; }
    }

    public class DvbsModulation
    {
        public DvbsModulation(uint carrierFrequency, DvbsPolarization polarization, int symbolRate)
        {
            CarrierFrequency = carrierFrequency;
        }

        /// In MHz.
        public uint CarrierFrequency { get; private set; }

        /// The locator carries the carrier frequency in kHz.
        public Locator GetLocator(LowNoiseBlock lowNoiseBlock)
        {
            Locator locator = new Locator();
            locator.CarrierFrequency = CarrierFrequency * 1000L;
            return locator;
        }
    }

    public class DvbsTransponder : StoredObject
    {
        private short _transportStreamId;
        private short _originalNetworkId;
        private short _networkId;

        public DvbsTransponder(DvbsModulation modulation, ushort transportStreamId, ushort originalNetworkId, ushort networkId)
        {
            Modulation = modulation;
            _transportStreamId = (short)transportStreamId;
            _originalNetworkId = (short)originalNetworkId;
            _networkId = (short)networkId;
            Services = NewList<DvbsService>();
        }

        public DvbsModulation Modulation { get; private set; }
        public int? TransportStreamId { get { return (ushort)_transportStreamId; } }
        public int? OriginalNetworkId { get { return (ushort)_originalNetworkId; } }
        public int? NetworkId { get { return (ushort)_networkId; } }
        public StoredList<DvbsService> Services { get; private set; }
    }

    public class DvbsService : StoredObject
    {
        public DvbsService(string name, int serviceId, DvbsServiceType serviceType, bool isEncrypted)
        {
            Name = name;
            ServiceId = serviceId;
            ServiceType = serviceType;
            IsEncrypted = isEncrypted;
        }

        public string Name { get; set; }
        public int ServiceId { get; set; }
        public DvbsServiceType? ServiceType { get; set; }
        public bool? IsEncrypted { get; set; }

        /// A request for this service on the transponder that carries it.
        public DVBTuneRequest GetTuneRequest(DVBSTuningSpace tuningSpace)
        {
            DvbsTransponder transponder = ObjectStore.OfType<DvbsTransponder>().First(t => t.Services.Contains(this));
            DVBTuneRequest tuneRequest = new DVBTuneRequest();
            tuneRequest.SID = ServiceId;
            tuneRequest.TSID = transponder.TransportStreamId.Value;
            tuneRequest.ONID = transponder.OriginalNetworkId.Value;
            return tuneRequest;
        }
    }

    public class LowNoiseBlock : StoredObject
    {
        public DvbsSatellite Satellite { get; set; }
    }

    public class DvbsDataSet : StoredObject
    {
        public DvbsDataSet()
        {
            AllSatellites = NewList<DvbsSatellite>();
        }

        public StoredList<DvbsSatellite> AllSatellites { get; private set; }
    }

    public class DvbsSatellites : StoredObjects<DvbsSatellite>
    {
        public DvbsSatellites(ObjectStore store) : base(store)
        {
        }
    }

    public class DvbsDataSets : StoredObjects<DvbsDataSet>
    {
        public DvbsDataSets(ObjectStore store) : base(store)
        {
        }
    }
}
