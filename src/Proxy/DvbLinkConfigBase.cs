namespace GuideToolAddin.Proxy
{
    using System;
    using System.Collections.Generic;

    /// The DVBLink server's tuners and channels, served to the add-in's clients.
    public abstract class DvbLinkConfigBase : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public abstract bool Initialize();
        public abstract void CleanupSystem();
        public abstract string GetLastError();
        public abstract bool GetDVBLinkActiveDeviceNames(out List<string> deviceNames);
        public abstract bool GetDVBLinkChannels(DVBLinkDevice device, out List<DVBLinkChannel> channels);
        public abstract bool GetDVBLinkDevices(out List<DVBLinkDevice> devices, bool bActiveDevicesOnly);
        public abstract bool GetDVBLinkDevicesFromRegistry(out List<DVBLinkDevice> devices, bool bActiveDevicesOnly);
    }

    [Serializable]
    public class DVBLinkDevice
    {
        public string DeviceName;
        public string SatelliteName;
        public string SourceName;
    }

    [Serializable]
    public class DVBLinkChannel
    {
        public string Name;
        public int Number;
        public int Type;
        public UInt32 Frequency;
    }
}
