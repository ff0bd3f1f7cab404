// Stand-in for Windows Media Center (not the real product): tuning spaces, tune requests and scan settings.
namespace Microsoft.MediaCenter.TV.Tuning
{
    using System;

    public class TuningSpace
    {
        public TuningSpace(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class DVBTuningSpace : TuningSpace
    {
        public DVBTuningSpace(string name) : base(name)
        {
        }
    }

    public class DVBSTuningSpace : DVBTuningSpace
    {
        public DVBSTuningSpace(string name) : base(name)
        {
        }
    }

    public static class TuningSpaces
    {
        public static bool IsAtsc(TuningSpace tuningSpace)
        {
            return tuningSpace.Name == "ATSC" || tuningSpace.Name == "ATSCCable";
        }

        public static bool IsAnalogTV(TuningSpace tuningSpace)
        {
            return tuningSpace.Name == "Antenna" || tuningSpace.Name == "Cable" || tuningSpace.Name == "AuxIn1";
        }

        public static bool IsDigitalCable(TuningSpace tuningSpace)
        {
            return tuningSpace.Name == "Digital Cable" || tuningSpace.Name == "ClearQAM";
        }
    }

    [Serializable]
    public class Locator
    {
        /// In kHz.
        public long CarrierFrequency { get; set; }
    }

    [Serializable]
    public class TuneRequest
    {
        public Locator Locator { get; set; }
    }

    [Serializable]
    public class DVBTuneRequest : TuneRequest
    {
        public int SID { get; set; }
        public int TSID { get; set; }
        public int ONID { get; set; }
    }
}

namespace Microsoft.MediaCenter.TV.Interop
{
    public enum SerializationFormat
    {
        Binary,
    }
}

namespace Microsoft.MediaCenter.TV.Scanning
{
    using System;
    using Microsoft.MediaCenter.Store;

    public enum ScanMode
    {
        InterlaceNone,
        FullMinGuide,
    }

    public enum ScanMergePolicy
    {
        Additive,
    }

    [Flags]
    public enum InbandLoaderOptions
    {
        None = 0,
        CleanProgramEvents = 1,
        CleanSourceEvents = 2,
        UpdateChannelTitles = 4,
    }

    public class ScanDeviceConfig : StoredObject
    {
        public ScanMode ScanMode { get; set; }
        public ScanMergePolicy ScanMergePolicy { get; set; }
        public int PeriodicScanIntervalSeconds { get; set; }
        public InbandLoaderOptions ParasiticScanOptions { get; set; }
        public InbandLoaderOptions PeriodicScanOptions { get; set; }
        public InbandLoaderOptions UserRunScanOptions { get; set; }
    }
}
