// Stand-in for Windows Media Center (not the real product): the default guide store and its starting content.
namespace Microsoft.MediaCenter.Pvr
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Microsoft.MediaCenter.Guide;
    using Microsoft.MediaCenter.Satellites;
    using Microsoft.MediaCenter.Store;
    using Microsoft.MediaCenter.TV.Scanning;
    using Microsoft.MediaCenter.TV.Tuning;

    public static class Util
    {
        private static readonly object s_lock = new object();
        private static ObjectStore s_defaultObjectStore;

        /// The guide store; at first use it is filled from the file that the environment variable WMC_STORE_FILE names.
        public static ObjectStore DefaultObjectStore
        {
            get
            {
                lock (s_lock)
                {
                    if (s_defaultObjectStore == null)
                    {
                        s_defaultObjectStore = Load(Environment.GetEnvironmentVariable("WMC_STORE_FILE"));
                    }
                    return s_defaultObjectStore;
                }
            }
        }

        private static ObjectStore Load(string path)
        {
            ObjectStore store = new ObjectStore();
            if (string.IsNullOrEmpty(path))
            {
                return store;
            }

            XmlDocument document = new XmlDocument();
            document.Load(path);

            DvbsDataSet dataSet = new DvbsDataSet();
            store.Add(dataSet);
            Dictionary<string, DvbsSatellite> satellites = new Dictionary<string, DvbsSatellite>();
            foreach (XmlElement element in document.DocumentElement.SelectNodes("Satellite"))
            {
                DvbsSatellite satellite = new DvbsSatellite(uint.Parse(element.GetAttribute("positionEast")), element.GetAttribute("name"));
                dataSet.AllSatellites.Add(satellite);
                satellites[satellite.Name] = satellite;
            }

            foreach (XmlElement groupElement in document.DocumentElement.SelectNodes("DeviceGroup"))
            {
                DeviceGroup deviceGroup = new DeviceGroup();
                deviceGroup.Name = groupElement.GetAttribute("name");
                deviceGroup.IsEnabled = groupElement.GetAttribute("isEnabled") == "true";
                deviceGroup.Lineup = new MergedLineup();
                deviceGroup.Lineup.Name = deviceGroup.Name;
                deviceGroup.Lineup.DeviceGroup = deviceGroup;
                store.Add(deviceGroup.Lineup);
                store.Add(deviceGroup);

                foreach (XmlElement element in groupElement.SelectNodes("Device"))
                {
                    string tuningSpace = element.GetAttribute("tuningSpace");
                    Device device = new Device();
                    device.Name = element.GetAttribute("name");
                    device.CountryCode = element.GetAttribute("countryCode");
                    device.DeviceType = new DeviceType();
                    device.DeviceType.Name = tuningSpace;
                    device.DeviceType.TuningSpace = tuningSpace == "DVB-S" ? new DVBSTuningSpace(tuningSpace) : new TuningSpace(tuningSpace);
                    device.ScannedLineup = new Lineup();
                    device.ScannedLineup.Name = device.Name;
                    device.ScanDeviceConfig = new ScanDeviceConfig();
                    if (element.HasAttribute("satellite"))
                    {
                        LowNoiseBlock lowNoiseBlock = new LowNoiseBlock();
                        lowNoiseBlock.Satellite = satellites[element.GetAttribute("satellite")];
                        device.LowNoiseBlocks.Add(lowNoiseBlock);
                    }
                    store.Add(device.DeviceType);
                    store.Add(device.ScannedLineup);
                    store.Add(device.ScanDeviceConfig);
                    deviceGroup.Devices.Add(device);
                }
            }

            foreach (XmlElement regionElement in document.DocumentElement.SelectNodes("Region"))
            {
                Region region = new Region();
                region.Country = regionElement.GetAttribute("country");
                region.Language = regionElement.GetAttribute("language");
                region.RegionCode = regionElement.GetAttribute("regionCode");
                store.Add(region);

                foreach (XmlElement lineupElement in regionElement.SelectNodes("Lineup"))
                {
                    Lineup lineup = new Lineup();
                    lineup.Name = lineupElement.GetAttribute("name");
                    region.Lineups.Add(lineup);

                    foreach (XmlElement element in lineupElement.SelectNodes("Channel"))
                    {
                        Service service = new Service();
                        service.Name = element.GetAttribute("name");
                        service.CallSign = element.GetAttribute("callSign");
                        service.ServiceType = byte.Parse(element.GetAttribute("serviceType"));
                        store.Add(service);

                        Channel channel = new Channel();
                        channel.CallSign = service.CallSign;
                        channel.Number = int.Parse(element.GetAttribute("number"));
                        channel.Service = service;
                        channel.ChannelType = ChannelType.Wmis;
                        lineup.AddChannel(channel);
                        UId uid = new UId();
                        uid.IdValue = element.GetAttribute("uid");
                        channel.UIds.Add(uid);
                    }
                }
            }

            return store;
        }
    }
}
