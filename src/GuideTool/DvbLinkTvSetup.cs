/*
 * Brings the channels stored for one tuner device in Media Center into line with a list of DVBLink
 * channels, working through the TvSetup wrapper given to the constructor. Synchronize first
 * computes a change set. Stored channels on the device's scanned lineup are matched to required
 * channels by frequency: unmatched required channels are to be added, matched ones whose tuning
 * data differs are to be updated, and unmatched stored ones are to be deleted. When the set is not
 * empty, the satellite is found or created and the changes are applied as deletions, then
 * additions, then updates. Failures return false and store a message for GetLastError.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Hardware;
using Microsoft.MediaCenter.TV.Channels;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Satellites;
using static GuideToolAddin.Proxy.TvSetupBase;

namespace GuideToolAddin
{
    public class DvbLinkTvSetup
    {
        private string m_lastError;

        public string GetLastError()
        {
            return m_lastError;
        }

        TvSetup m_tvSetup;
        public DvbLinkTvSetup(TvSetup tvSetup)
        {
            m_tvSetup = tvSetup;
        }

        /// <summary>
        /// Applies a change set from GetSynchronizationChanges. It re-reads the device and requires
        /// a scanned lineup, then finds or creates the satellite by name. It deletes channels,
        /// builds the channel cache, creates a service and channel for each addition, and rewrites
        /// tuning data for each update. It stops at the first failure, leaving earlier changes in
        /// place, and has no exception handler, so exceptions reach the caller of Synchronize.
        /// </summary>
        private bool DoSynchronizationChanges(long deviceId,
                                                string satelliteName, 
                                                List<DvbLinkChannel> channelsToAdd,
                                                Dictionary<long, DvbLinkChannel> channelsToUpdate,
                                                List<long> channelIdsToDelete)
        {
            bool bRetVal = true;

            Device device =  m_tvSetup.GetStoredObject<Device>(deviceId);
            if (device == null)
            {
                m_lastError = "Device id " + deviceId.ToString("X") + " was not found in database";
                bRetVal = false;
                goto SyncRet;
            }

            if (device.ScannedLineup == null)
            {
                m_lastError = "Device id " + deviceId.ToString("X") + " has no lineup";
                bRetVal = false;
                goto SyncRet;
            }

            long satelliteId = 0;
            bool exist;
            bRetVal = m_tvSetup.FindSatellite(satelliteName, out exist, out satelliteId);
            if (bRetVal == false)
            {
                m_lastError = m_tvSetup.GetLastError();
                goto SyncRet;
            }

            if (exist == false)
            {
                bRetVal = m_tvSetup.CreateSatellite(satelliteName, out satelliteId);
                if (bRetVal == false)
                {
                    m_lastError = "Failed to create satellite '" + satelliteName + "' :" + m_tvSetup.GetLastError();
                    goto SyncRet;
                }
            }

            DvbsSatellite satellite = m_tvSetup.GetStoredObject<DvbsSatellite>(satelliteId);
            if (satellite == null)
            {
                m_lastError = "Satellite id " + satelliteId.ToString("X") + " was not found in database";
                bRetVal = false;
                goto SyncRet;
            }
            // An excluded satellite is included again before channels are attached to it.
            if (satellite.Exclude == true)
            {
                satellite.Exclude = false;
                satellite.Update();
            }

            Dictionary<uint, Dictionary<long, Channel>> cache;

            foreach (long channelId in channelIdsToDelete)
            {
                bRetVal = m_tvSetup.DeleteChannel(channelId, "Not needed");
                if (bRetVal == false)
                {
                    m_lastError = "Failed to delete channel '" + channelId.ToString("X") + "': " + m_tvSetup.GetLastError();
                    goto SyncRet;
                }
            }

            // The cache is built only after the deletions have run, and that one cache is passed
            // to every create and update call below.
            bRetVal = m_tvSetup.CreateFindChannelCache(device.ScannedLineup.Id, out cache);
            if (bRetVal == false)
            {
                m_lastError = m_tvSetup.GetLastError();
                goto SyncRet;
            }

            foreach (DvbLinkChannel lineupItem in channelsToAdd)
            {
                UInt16 onid, nid, tid, sid;

                long serviceId;
                // Each added channel gets its own new service, created with the call sign in both
                // name arguments.
                bRetVal = m_tvSetup.CreateService(lineupItem.CallSign, lineupItem.CallSign, false, out serviceId);
                if (bRetVal == false)
                {
                    m_lastError = "Failed to create service: " + m_tvSetup.GetLastError();
                    goto SyncRet;
                }

                GetDvbsTuningParamsForFrequency(lineupItem.Frequency, out onid, out nid, out tid, out sid);

                long channelId;
                bRetVal = m_tvSetup.CreateChannel(lineupItem.CallSign, lineupItem.Number, lineupItem.SubNumber, device.Id, device.ScannedLineup.Id, satelliteId, lineupItem.Frequency, tid, nid, onid, sid, serviceId, cache, out channelId);
                if (bRetVal == false)
                {
                    m_lastError = "Failed to create channel: " + m_tvSetup.GetLastError();
                    goto SyncRet;
                }

                // A WmisChannelId of zero skips linking guide listings to the channel.
                if (lineupItem.WmisChannelId != 0)
                {
                    m_tvSetup.SetGuideChannelListings(channelId, lineupItem.WmisChannelId, true);
                }
            }

            foreach (KeyValuePair<long, DvbLinkChannel> channelPair in channelsToUpdate)
            {
                Channel channel = m_tvSetup.GetStoredObject<Channel>(channelPair.Key);
                if (channel == null)
                {
                    m_lastError = "Channel id " + channelPair.Key.ToString("X") + " was not found in database";
                    bRetVal = false;
                    goto SyncRet;
                }

                UInt16 onid, nid, tid, sid;
                GetDvbsTuningParamsForFrequency(channelPair.Value.Frequency, out onid, out nid, out tid, out sid);

                long channelId;
                // An update keeps the stored channel's call sign, numbers and service, and takes
                // only the frequency and the IDs derived from it from DVBLink.
                bRetVal = m_tvSetup.UpdateChannel(channel.CallSign, channel.Number, channel.SubNumber, device.Id, device.ScannedLineup.Id, satelliteId, channelPair.Value.Frequency, tid, nid, onid, sid, channel.Service.Id, cache, out channelId);
                if (bRetVal == false)
                {
                    m_lastError = "Failed to update channel: " + m_tvSetup.GetLastError();
                    goto SyncRet;
                }

                if (channelPair.Value.WmisChannelId != 0)
                {
                    m_tvSetup.SetGuideChannelListings(channelId, channelPair.Value.WmisChannelId, true);
                }
            }

            bRetVal = true;

            SyncRet:
            return bRetVal;
        }

        /// <summary>
        /// Derives all four DVB IDs the same way, as the frequency divided by 10000 with the cast
        /// keeping the low 16 bits. For example, 11778000 gives 1177 for ONID, NID, TSID and SID
        /// alike, and values from 655360000 up wrap around. Creation, update and
        /// IsDvbChannelIdentical all use this same derivation.
        /// </summary>
        private void GetDvbsTuningParamsForFrequency(UInt32 frequency, out UInt16 onid, out UInt16 nid, out UInt16 tid, out UInt16 sid)
        {
            onid = (UInt16)(frequency / 10000);
            nid = (UInt16)(frequency / 10000);
            tid = (UInt16)(frequency / 10000);
            sid = (UInt16)(frequency / 10000);
        }

        /// <summary>
        /// Computes the change set without writing anything. Every channel of the device on its
        /// scanned lineup starts as a deletion candidate. Each required channel is looked up in the
        /// cache by device and frequency: if absent it is queued for adding, otherwise it is struck
        /// from the deletion list and queued for update when its tuning data differs. Example:
        /// stored channels 1 at 11778000 and 2 at 12000000, with required frequencies 11778000 and
        /// 12500000, give channel 1 kept or updated, 12500000 added and channel 2 deleted.
        /// </summary>
        private bool GetSynchronizationChanges(long deviceId,
                                                List<DvbLinkChannel> requiredChannels,
                                                out List<DvbLinkChannel> channelsToAdd,
                                                out Dictionary<long, DvbLinkChannel> channelsToUpdate,
                                                out List<long> channelIdsToDelete)
        {
            WriteLog("GetSynchronizationChanges-1");

            channelsToAdd = new List<DvbLinkChannel>();
            channelsToUpdate = new Dictionary<long, DvbLinkChannel>();
            channelIdsToDelete = new List<long>();

            bool bRetVal;

            try
            {
                Device device = m_tvSetup.GetStoredObject<Device>(deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString("X") + " was not found in database";
                    bRetVal = false;
                    goto GetRet;
                }

                Dictionary<uint, Dictionary<long, Channel>> cache;
                bRetVal = m_tvSetup.CreateFindChannelCache(device.ScannedLineup.Id, out cache);
                if (bRetVal == false)
                {
                    m_lastError = m_tvSetup.GetLastError();
                    goto GetRet;
                }

                bRetVal = m_tvSetup.GetChannels(device.ScannedLineup.Id, device.Id, out channelIdsToDelete);
                if (bRetVal == false)
                {
                    m_lastError = m_tvSetup.GetLastError();
                    goto GetRet;
                }

                foreach (DvbLinkChannel requiredLineupItem in requiredChannels)
                {
                    bool exist;
                    long channelIdToRemove;
                    bRetVal = m_tvSetup.FindChannel(cache, device.Id, requiredLineupItem.Frequency, out exist, out channelIdToRemove);
                    if (bRetVal == false)
                    {
                        m_lastError = m_tvSetup.GetLastError();
                        goto GetRet;
                    }

                    if (exist == false)
                    {
                        channelsToAdd.Add(requiredLineupItem);
                    }
                    else
                    {
                        // Remove drops one occurrence of the id; if two required channels match
                        // the same stored channel, the later one's data replaces the earlier one
                        // in channelsToUpdate.
                        channelIdsToDelete.Remove(channelIdToRemove);

                        bool identical;
                        bRetVal = IsDvbChannelIdentical(channelIdToRemove, requiredLineupItem, deviceId, out identical);
                        if (bRetVal == false)
                        {
                            goto GetRet;
                        }

                        if (identical == false)
                        {
                            channelsToUpdate[channelIdToRemove] = requiredLineupItem;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto GetRet;
            }

            bRetVal = true;

            GetRet:
            return bRetVal;
        }

        /// <summary>
        /// Sets bIdentical to whether the stored channel's DVB tuning info for the given device
        /// matches the frequency and the IDs derived from it. A missing channel is a failure. A
        /// channel with no tuning infos, or no DVB tuning info for this device, is a success with
        /// bIdentical false, which queues it for update.
        /// </summary>
        private bool IsDvbChannelIdentical(long channelId, DvbLinkChannel dvbLinkChannel, long dvbLinkChannelDeviceId, out bool bIdentical)
        {
            bool bRetVal = false;

            bIdentical = false;

            Channel channel = m_tvSetup.GetStoredObject<Channel>(channelId);
            if (channel == null)
            {
                m_lastError = "Channel id " + channelId.ToString("X") + " was not found in database";
                bRetVal = false;
                goto IsIdentRet;
            }

            if (channel.TuningInfos == null)
            {
                bIdentical = false;
                bRetVal = true;
                goto IsIdentRet;
            }

            DvbTuningInfo dvbTuningInfo = null;
            // Only the first DVB tuning info that belongs to the device is compared.
            foreach (TuningInfo tuningInfo in channel.TuningInfos)
            {
                if ((tuningInfo is DvbTuningInfo) &&
                    (tuningInfo.Device != null) &&
                    (tuningInfo.Device.Id == dvbLinkChannelDeviceId))
                {
                    dvbTuningInfo = (DvbTuningInfo)tuningInfo;
                    break;
                }
            }

            if (dvbTuningInfo == null)
            {
                bIdentical = false;
                bRetVal = true;
                goto IsIdentRet;
            }

            UInt16 onid, nid, tid, sid;
            GetDvbsTuningParamsForFrequency(dvbLinkChannel.Frequency, out onid, out nid, out tid, out sid);

            bIdentical = (dvbLinkChannel.Frequency == dvbTuningInfo.Frequency) &&
                            (onid == dvbTuningInfo.Onid) &&
                            (nid == dvbTuningInfo.Nid) &&
                            (tid == dvbTuningInfo.Tsid) &&
                            (sid == dvbTuningInfo.Sid);

            bRetVal = true;

            IsIdentRet:
            return bRetVal;
        }

        /// <summary>
        /// Counts the merged channels that reference this channel and belong to a lineup; the first
        /// always counts, and each later one counts only if visible. Example: with three such
        /// merged channels and the second hidden, the running count goes 1, then 2 back down to 1,
        /// then 2, so the result is true.
        /// </summary>
        private bool IsChannelAppearingInGuideMultipleTimes(long channelId, out bool bAppearsMultipleTimesInGuide)
        {
            bool bRetVal = false;

            bAppearsMultipleTimesInGuide = false;

            try
            {
                Channel channel = m_tvSetup.GetStoredObject<Channel>(channelId);
                if (channel == null)
                {
                    m_lastError = "Channel id " + channelId.ToString("X") + " was not found in database";
                    bRetVal = false;
                    goto AppearRet;
                }

                int count = 0;
                if (channel.ReferencingPrimaryChannels != null)
                {
                    foreach (MergedChannel ch in channel.ReferencingPrimaryChannels)
                    {
                        if (ch.Lineup != null)
                        {
                            count++;
                            if (count > 1)
                            {
                                if (m_tvSetup.IsChannelVisible(ch) == false)
                                {
                                    count--;
                                }
                            }
                        }
                    }
                }

                bAppearsMultipleTimesInGuide = (count > 1);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto AppearRet;
            }

            bRetVal = true;

            AppearRet:
            return bRetVal;
        }

        /// <summary>
        /// Blocks every lineup-bound merged channel referencing this channel except the first one
        /// found. Each blocked channel is saved, and its lineup receives a channel-updated notice
        /// and a lineup-updated event.
        /// </summary>
        private bool RemoveChannelExtraAppearanceInGuide(long channelId)
        {
            bool bRetVal = false;

            try
            {
                Channel channel = m_tvSetup.GetStoredObject<Channel>(channelId);
                if (channel == null)
                {
                    m_lastError = "Channel id " + channelId.ToString("X") + " was not found in database";
                    bRetVal = false;
                    goto AppearRet;
                }

                int count = 0;
                if (channel.ReferencingPrimaryChannels != null)
                {
                    foreach (MergedChannel ch in channel.ReferencingPrimaryChannels)
                    {
                        if (ch.Lineup != null)
                        {
                            count++;
                            if (count > 1)
                            {
                                ch.UserBlockedState = UserBlockedState.Blocked;
                                
                                ch.Update();

                                if (ch.Lineup != null)
                                {
                                    ch.Lineup.NotifyChannelUpdated(ch);
                                    ch.Lineup.RaiseLineupUpdatedEvent();
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto AppearRet;
            }

            bRetVal = true;

            AppearRet:
            return bRetVal;
        }


        /// <summary>
        /// Computes the change set and applies it only when it holds at least one addition, update
        /// or deletion. An empty change set returns true without touching the store, so the
        /// satellite is then neither looked up nor created.
        /// </summary>
        public bool Synchronize(long deviceId,
                                string satelliteName,
                                List<DvbLinkChannel> channels)
        {
            List<DvbLinkChannel> channelsToAdd;
            Dictionary<long, DvbLinkChannel> channelsToUpdate;
            List<long> channelIdsToDelete;

            bool bRetVal = GetSynchronizationChanges(deviceId,
                                                      channels,
                                                      out channelsToAdd,
                                                      out channelsToUpdate,
                                                      out channelIdsToDelete);

            if (bRetVal == true)
            {
                if ((channelsToAdd.Count == 0) &&
                    (channelsToUpdate.Count == 0) &&
                    (channelIdsToDelete.Count == 0))
                {
                    bRetVal = true;
                    goto SyncRet;
                }
            }
            else
            {
                goto SyncRet;
            }

            bRetVal = DoSynchronizationChanges(deviceId,
                                                satelliteName,
                                                channelsToAdd,
                                                channelsToUpdate,
                                                channelIdsToDelete);
            if (bRetVal == true)
            {
                bRetVal = true;
            }

        SyncRet:
            return bRetVal;
        }

        private void WriteLog(string text)
        {
        }
    }
}
