/*
 * Edits the Media Center guide database that ObjectStore exposes, and reads from it. The code
 * creates satellites, transponders, services and DVB-S channels, combines and splits merged guide
 * channels, deletes channels and satellites, and changes the number, call sign, visibility and
 * listings of guide channels. It also configures background scanning, subscribes tuners to lineups
 * and exports the store as XML. Most operations look objects up by id through GetStoredObject,
 * change them, call Update and then notify the owning lineup so the guide sees the change.
 * Failures are caught and become a false return, with the text kept in m_lastError for
 * GetLastError. Channel setup runs CreateSatellite or FindSatellite, then CreateService, an
 * optional CreateFindChannelCache, then CreateChannel, which returns the merged (guide) channel
 * id.
 */
namespace GuideToolAddin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.MediaCenter.Guide;
    using Microsoft.MediaCenter.Satellites;
    using Microsoft.MediaCenter.Store;
    using Microsoft.MediaCenter.Store.MXF;
    using Microsoft.MediaCenter.Pvr;
    using Microsoft.MediaCenter.TV.Interop;
    using Microsoft.MediaCenter.TV.Scanning;
    using Microsoft.MediaCenter.TV.Tuning;
    using System.Xml;

    /// <summary>
    /// Holds one object store and one last-error string that all operations share. None of them
    /// locks the instance, so concurrent calls on the same object can overwrite each other's
    /// m_lastError.
    /// </summary>
    public class TvSetup : GuideToolAddin.Proxy.TvSetupBase
    {
        /// <summary>
        /// Number given to a physical channel when DeleteChannel removes it from its lineup.
        /// GetDeletedChannelIds finds deleted channels again by querying the "number" field for
        /// this value, so the two must stay equal.
        /// </summary>
        private const int DELETED_CHANNEL_NUMBER = 100000;

        /// <summary>
        /// Store that every lookup, Add and collection wrapper here reads from or writes to. It is
        /// taken once from Util.DefaultObjectStore when the instance is built.
        /// </summary>
        private ObjectStore m_objectStore;
        /// <summary>
        /// Set by each failing path to a short message or to the full exception text. No successful
        /// call clears it, so after a success GetLastError can still return the text of an earlier
        /// failure.
        /// </summary>
        private string m_lastError;

        /// <summary>
        /// Helper that does the work of SynchronizeDvbLinkTuner. It is built with a reference back
        /// to this instance, so it can call the public channel, satellite and service methods
        /// defined here.
        /// </summary>
        private DvbLinkTvSetup m_dvbLinkTvSetup;

        /// <summary>
        /// The store field is assigned before the helper is built, so the helper can already use
        /// this instance's store when its constructor runs.
        /// </summary>
        public TvSetup()
        {
            this.m_objectStore = Util.DefaultObjectStore;
            this.m_dvbLinkTvSetup = new DvbLinkTvSetup (this);
        }

        #region IGuideCore Members

        /// <summary>
        /// Adds an ATSC or Analog TV channel
        /// </summary>
        /// <param name="tunerId">Tuner id</param>
        /// <param name="callSign">Call sign</param>
        /// <param name="physicalNumber">Physical number</param>
        /// <param name="number">Guide number</param>
        /// <param name="subNumber">Guide sub-number</param>
        /// <returns>true if successful, otherwise false</returns>
        public override bool AddAtscOrAnalogTvChannel(long tunerId, string callSign, int physicalNumber, int number, int subNumber)
        {
            // Adds one channel with a new service to the device's scanned lineup. There is no
            // duplicate check, so calling twice with the same numbers creates two services and two
            // channels. Any exception turns into a false return with the exception text in
            // m_lastError.
            try
            {
                // GetStoredObject returns null both for an unknown id and for an id that belongs
                // to an object of another type. Either case ends here with a message that shows
                // the id in hex, for example 1A2B.
                Device device = GetStoredObject<Device> (tunerId);
                if (device == null)
                {
                    m_lastError = "Device id " + tunerId.ToString("X") + " was not found in database";
                    return false;
                }

                // The channel can only be placed in a lineup that the device has already scanned,
                // so a device without one is rejected before anything is written to the store.
                Lineup lineup = device.ScannedLineup;
                if (lineup == null)
                {
                    m_lastError = "Device id " + tunerId.ToString("X") + " has no scanned lineup";
                    return false;
                }

                // The call sign is used as both the call sign and the name of the new service. The
                // service is added to the store before the channel refers to it.
                Service service = new Service ();
                service.CallSign = callSign;
                service.Name = callSign;
                this.m_objectStore.Add (service);

                // Number and sub-number are written to both the current and the original fields. A
                // later renumbering through SetGuideChannelNumber then still leaves the original
                // values known.
                Microsoft.MediaCenter.Guide.Channel channel = new Microsoft.MediaCenter.Guide.Channel ();
                channel.Service = service;
                channel.Number = number;
                channel.OriginalNumber = number;
                channel.SubNumber = subNumber;
                channel.OriginalSubNumber = subNumber;
                channel.ChannelType = ChannelType.World;
                lineup.AddChannel (channel);

                // Physical number is passed last, after the guide number and sub-number. The
                // tuning info is added to the lineup's own store before it is attached to the
                // channel.
                Microsoft.MediaCenter.Guide.ChannelTuningInfo channelTuningInfo = new Microsoft.MediaCenter.Guide.ChannelTuningInfo (device, number, subNumber, physicalNumber);
                lineup.ObjectStore.Add (channelTuningInfo);
                channel.TuningInfos.Add (channelTuningInfo);
                
                // Raised only after the channel, service and tuning info are all in place, so
                // listeners that handle the event see a complete channel.
                lineup.NotifyChannelAdded (channel);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a lookup that lets CreateChannel find an existing channel by frequency and device
        /// in constant time, instead of scanning the whole lineup on each call. Only DVB tuning
        /// infos are indexed. CreateChannel does not add the channels it creates to this cache, so
        /// a cache built before a batch of creations does not contain them.
        /// </summary>
        public bool CreateFindChannelCache(long lineupId, out Dictionary<uint, Dictionary<long, Microsoft.MediaCenter.Guide.Channel>> findChannelCache)
        {
            // Frequency --> Device Id --> Channel
            findChannelCache = new Dictionary<uint, Dictionary<long, Microsoft.MediaCenter.Guide.Channel>>();

            try
            {
                Lineup lineup = GetStoredObject<Lineup> (lineupId);
                if (lineup == null)
                {
                    m_lastError = "Lineup id " + lineupId.ToString("X") + " was not found in database";
                    WriteLog ("CreateFindChannelCache: " + m_lastError);
                    return false;
                }

                // UncachedChannels is used here, as in FindChannel, so the index reflects the
                // lineup as stored rather than any cached list.
                foreach (Microsoft.MediaCenter.Guide.Channel channel in lineup.UncachedChannels)
                {
                    foreach (TuningInfo tuningInfo in channel.TuningInfos)
                    {
                        if (tuningInfo is DvbTuningInfo)
                        {
                            DvbTuningInfo dvbTuningInfo = (DvbTuningInfo) tuningInfo;
                            // Frequency is cast to uint for the key. CreateChannel and FindChannel
                            // pass the same unsigned frequency, so the keys line up.
                            if (!findChannelCache.ContainsKey ((uint) dvbTuningInfo.Frequency))
                            {
                                findChannelCache[(uint) dvbTuningInfo.Frequency] = new Dictionary<long, Microsoft.MediaCenter.Guide.Channel> ();
                            }

                            // When two channels in the lineup share a frequency and a device, the
                            // channel enumerated later replaces the earlier one. The scanning
                            // FindChannel overload instead returns the first match.
                            findChannelCache[(uint) dvbTuningInfo.Frequency][dvbTuningInfo.Device.Id] = channel;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes the child guide channel part of the parent guide channel through the platform's
        /// CombineIntoChannel. Both ids must name MergedChannel objects. Passing the same id twice
        /// succeeds without changing anything.
        /// </summary>
        public override bool CombineIntoGuideChannel(long parentGuideChannelId, long childGuideChannelId)
        {
            MergedChannel parentMergedChannel;
            MergedChannel childMergedChannel;

            try
            {
                // Combining a channel with itself is treated as already done. This check runs
                // before any lookup, so it succeeds even for an id that does not exist.
                if (parentGuideChannelId == childGuideChannelId)
                {
                    return true;
                }

                parentMergedChannel = GetStoredObject<MergedChannel> (parentGuideChannelId);
                if (parentMergedChannel == null)
                {
                    m_lastError = "Parent Merged Channel id " + parentGuideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                childMergedChannel = GetStoredObject<MergedChannel> (childGuideChannelId);
                if (childMergedChannel == null)
                {
                    m_lastError = "Child Merged Channel id " + childGuideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                // The child is used through its Channel base type, and CombineIntoChannel is
                // called on it with the parent as the target.
                Microsoft.MediaCenter.Guide.Channel childChannel = childMergedChannel;
                childChannel.CombineIntoChannel (parentMergedChannel);
                // The parent's private areIdCachesInitialized field is reset through reflection
                // once the child has been combined into it. SetPrivateFieldValue finds only fields
                // declared on the runtime type, or non-private fields that it inherits.
                SetPrivateFieldValue (parentMergedChannel, parentMergedChannel.GetType(), "areIdCachesInitialized", false);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates or updates the physical DVB-S channel for one device and frequency, and returns
        /// the id of the merged channel that shows it in the guide. The steps are: validate the
        /// ids, get or create the transponder, fill its first service, build the tuning info, reuse
        /// or create the channel, put it in the lineup, revive a merged channel left over from an
        /// earlier deletion if one exists, and notify.
        /// </summary>
        public bool CreateChannel(string callSign, int number, int subNumber, long deviceId, long lineupId, long satelliteId, uint frequency, ushort tsid, ushort nid, ushort onid, ushort sid, long serviceId, Dictionary<uint, Dictionary<long, Microsoft.MediaCenter.Guide.Channel>> findChannelCache, out long guideChannelId)
        {
            Device device = null;
            Lineup lineup = null;
            Microsoft.MediaCenter.Guide.Channel channel = null;
            MergedChannel mergedChannel = null;
            MergedChannel retval;
            MergedLineup mergedLineup;
            Service service = null;
            DvbsTransponder transponder = null;
            DvbsService dvbsService = null;
            DvbsServiceType dvbsServiceType;
            DVBTuneRequest tuneRequest = null;
            DvbTuningInfo dvbTuningInfo = null;
            guideChannelId = 0;
            // The transponder is keyed by frequency divided by 1000 with integer division. For
            // example, 11778000 gives 11778, while 11778500 also gives 11778 because the remainder
            // is dropped. DeleteSatellite multiplies the stored carrier frequency by 1000 again to
            // find the channel.
            uint freqMhz = frequency / 1000;

            try
            {
                // Check if we have all objects
                lineup = GetStoredObject<Lineup> (lineupId);
                // Lineup, device, service and satellite are all checked before anything is
                // written, so a bad id fails without touching the store.
                if (lineup == null)
                {
                    m_lastError = "Lineup id " + lineupId.ToString ("X") + " was not found in database";
                    return false;
                }

                device = GetStoredObject<Device> (deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString("X") + " was not found in database";
                    return false;
                }

                service = GetStoredObject<Service> (serviceId);
                if (service == null)
                {
                    m_lastError = "Service id " + serviceId.ToString ("X") + " was not found in database";
                    return false;
                }

                DvbsSatellite satellite = GetStoredObject<DvbsSatellite> (satelliteId);
                if (satellite == null)
                {
                    m_lastError = "Satellite id " + satelliteId.ToString("X") + " was not found in database";
                    return false;
                }

                // Only a service whose type byte equals ServiceType.Tv becomes a TV DVB-S service.
                // Every other value, including unset ones, becomes Radio.
                dvbsServiceType = (service.ServiceType == (byte) ServiceType.Tv) ? DvbsServiceType.Tv : DvbsServiceType.Radio;

                long transponderId;
                // Finds the transponder on the satellite by carrier frequency, or creates it, and
                // then overwrites its tsid, onid and nid with the values passed in. A failure
                // there has already set m_lastError.
                bool retbool = CreateOrConfigureTransponder (satelliteId, freqMhz, tsid, onid, nid, out transponderId);
                if (! retbool)
                {
                    return false;
                }

                transponder = GetStoredObject<DvbsTransponder> (transponderId);

                // Each transponder carries a single DvbsService here. The first existing one is
                // reused and renamed, so two channels created on the same frequency share and
                // overwrite that same service object.
                if (transponder.Services != null && transponder.Services.First != null)
                {
                    dvbsService = transponder.Services.First;
                }
                else
                {
                    dvbsService = new DvbsService (string.Empty, 0, DvbsServiceType.Tv, false);
                    transponder.Services.Add (dvbsService);
                }

                // The name joins the full frequency and the guide number. For example, 11778000
                // and number 101 give "11778000:101".
                dvbsService.Name = frequency + ":" + number;
                dvbsService.ServiceId = sid;
                dvbsService.ServiceType = dvbsServiceType;
                dvbsService.IsEncrypted = false;
                dvbsService.Update ();

                // The tune request comes from the DVB-S service in the device's tuning space. Its
                // locator is then replaced by one from the transponder modulation for the device's
                // first LowNoiseBlock. A device that has no LowNoiseBlock makes First null here.
                tuneRequest = dvbsService.GetTuneRequest ((DVBSTuningSpace) device.DeviceType.TuningSpace);
                tuneRequest.Locator = transponder.Modulation.GetLocator (device.LowNoiseBlocks.First);
                // The tune request is stored twice: as bytes from SerializeTuneRequest, marked
                // SerializationFormat.Binary, and as the object itself. It is marked subscribed,
                // unencrypted and not suggested-blocked.
                dvbTuningInfo = new DvbTuningInfo (device, SerializationFormat.Binary, SerializeTuneRequest (tuneRequest), nid, tuneRequest);
                dvbTuningInfo.IsEncrypted = false;
                dvbTuningInfo.IsSuggestedBlocked = false;
                dvbTuningInfo.IsSubscribed = true;

                // Double check
                long findChannelId;
                bool isFound;
                // Uses the prebuilt cache when one is given, otherwise scans the lineup. Both
                // overloads return false only on error and report not-found through isFound.
                if (findChannelCache != null)
                {
                    retbool = FindChannel (findChannelCache, deviceId, frequency, out isFound, out findChannelId);
                }
                else
                {
                    retbool = FindChannel (lineupId, deviceId, frequency, out isFound, out findChannelId);
                }
                if (! retbool)
                {
                    return false;
                }

                // The matched channel is reused, so a rescan of the same device and frequency
                // updates that channel in place and keeps its id instead of creating a duplicate.
                if (isFound)
                {
                    channel = GetStoredObject<Microsoft.MediaCenter.Guide.Channel> (findChannelId);

                    WriteLog ("Updating existing channel " + channel.Id.ToString ("X") + " for frequency " + frequency);
                }
                else
                {
                    channel = new Microsoft.MediaCenter.Guide.Channel ();
                    this.m_objectStore.Add (channel);

                    WriteLog ("Creating new channel for frequency " + frequency);
                }

                // True when the reused channel currently belongs to another service. Such a
                // channel is pulled out of its lineup below, so it goes through the add path again
                // with its new service.
                bool deleteSourceChannel = (channel.Service != null && channel.Service.Id != serviceId);

                channel.CallSign = callSign;
                // Built from the satellite position, the frequency divided by 1000 and the nid,
                // tsid and sid, in the layout that ParseChannelMatchName reads back.
                channel.MatchName = CreateChannelMatchName (satellite.PositionEast, nid, tsid, sid, freqMhz);
                channel.ChannelType = ChannelType.Broadcast;
                channel.Visibility = ChannelVisibility.World;
                channel.Number = number;
                channel.SubNumber = subNumber;
                channel.OriginalNumber = number;
                channel.OriginalSubNumber = subNumber;
                channel.Service = service;

                // Earlier tuning infos are dropped, so the channel afterwards holds exactly the
                // single tuning info built above.
                channel.TuningInfos.Clear ();
                channel.TuningInfos.Add (dvbTuningInfo);

                channel.Update ();

                // Takes effect only for a reused channel whose service changed and that is still
                // in a lineup. The add branch below runs whenever channel.Lineup then reads null.
                if (deleteSourceChannel && channel.Lineup != null)
                {
                    lineup.RemoveChannel (channel);
                    lineup.NotifyChannelRemoved (channel);
                }

                // The true argument also accepts a merged channel that is no longer in any lineup,
                // which is the state DeleteChannel leaves behind. This is how a channel deleted
                // earlier and then recreated gets its old guide entry back.
                mergedChannel = GetMergedChannel (channel.Id, true);

                // The master lineup is the merged lineup of the first enabled device group. When
                // no group is enabled it is null, and the new channel is simply announced as
                // added.
                mergedLineup = GetMasterLineup ();

                // Only a channel that is not yet in a lineup is added. A reused channel that
                // stayed in its lineup skips straight to the update notifications.
                if (channel.Lineup == null)
                {
                    lineup.AddChannel (channel);

                    // A fresh channel is announced as new. When an old merged channel and the
                    // master lineup both exist, that merged channel is reattached to this physical
                    // channel instead.
                    if (mergedChannel == null || mergedLineup == null)
                    {
                        // This is a new channel
                        lineup.NotifyChannelAdded (channel);
                    }
                    else
                    {
                        // There is already a deleted merged channel for this channel
                        WriteLog ("Using original MergedChannel '" + mergedChannel.Id.ToString ("X") + "' for frequency " + frequency);

                        // Now take over the ID's of the newly created channel
                        mergedChannel.CallSign = channel.CallSign;
                        mergedChannel.CallSignHash = channel.CallSignHash;
                        mergedChannel.Number = channel.OriginalNumber;
                        mergedChannel.SubNumber = channel.OriginalSubNumber;
                        mergedChannel.OriginalNumber = channel.OriginalNumber;
                        mergedChannel.OriginalSubNumber = channel.OriginalSubNumber;
                        // UniqueId is set to the physical channel's id, and the user's earlier
                        // blocking choice is reset to DefaultVisible.
                        mergedChannel.UniqueId = channel.Id;
                        mergedChannel.UserBlockedState = UserBlockedState.DefaultVisible;
                        if (mergedChannel.ChannelType == ChannelType.TraditionalOnly)
                        {
                            // At this point the primary channel would have already updated the merged channel
                            // and changed its Traditional type. If there aren't any secondary channels, that
                            // means the primary reset the merged channel and so we should unhide it now.
                            if (mergedChannel.GetRepresentativeSecondaryChannel (ChannelPromotion.Default) == null)
                            {
                                mergedChannel.ChannelType = channel.ChannelType;
                            }
                            else
                            {
                                // Mark it as a Recorder-type channel which is invisible
                                mergedChannel.ChannelType = ChannelType.HiddenFromGuide;
                            }
                        }
                        // The channel becomes primary before the merged channel is saved and
                        // split, so the UncombineGuideChannel step below keeps this channel
                        // attached.
                        mergedChannel.PrimaryChannel = channel;
                        mergedChannel.Update ();

                        // Detach everything on the merged channel
                        UncombineGuideChannel (mergedChannel.Id);

                        // Refresh(true) reloads the merged channel after UncombineGuideChannel has
                        // changed its include lists through other references.
                        mergedChannel.Refresh (true);

                        // Detach the newly added channel from the merged lineup
                        List<MergedChannel> secondaryChannels = new List<MergedChannel> ();
                        // A newly added channel may already be force-included in other merged
                        // channels. It is removed from each one so it belongs only to the revived
                        // merged channel.
                        if (channel.ReferencingForceIncludeChannels != null)
                        {
                            foreach (MergedChannel newMergedChannel in channel.ReferencingForceIncludeChannels)
                            {
                                secondaryChannels.Add (newMergedChannel);
                            }

                            // The references are copied into a list first, so the loop does not
                            // walk a collection that ExtractCombinedChannel changes as it goes.
                            // The results of the extractions are not checked.
                            foreach (MergedChannel secondaryChannel in secondaryChannels)
                            {
                                ExtractCombinedChannel (secondaryChannel, channel);
                            }
                        }

                        // The merged channel is reloaded and saved again after the extractions, so
                        // the state saved includes their changes.
                        mergedChannel.Refresh (true);
                        mergedChannel.Update ();

                        // A merged channel that DeleteChannel took out of its lineup is put back
                        // into the master lineup and announced as added.
                        if (mergedChannel.Lineup == null)
                        {
                            mergedLineup.AddChannel (mergedChannel);
                            mergedLineup.NotifyChannelAdded (mergedChannel);
                        }

                        // Go ahead and make sure the unhidden listing remains in the "cached" lineups dictionary
                        mergedLineup.NotifyChannelUpdated (mergedChannel);
                    }
                }

                // Sent for every created or reused channel, followed by one lineup-wide update
                // event.
                lineup.NotifyChannelUpdated (channel);
                lineup.RaiseLineupUpdatedEvent ();

                // Looks up only merged channels that are in a lineup. If none is found, retval is
                // null and reading its Id throws; the catch below then returns false with that
                // exception text.
                retval = GetMergedChannel (channel.Id, false);
                guideChannelId = retval.Id;
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an invariant-culture key with the nid before the tsid. For example, position
        /// 1000, frequency 11778, nid 1, tsid 2 and sid 3 give "DVBS:1000:11778:1:2:3".
        /// </summary>
        protected string CreateChannelMatchName(long positionEast, ushort nid, ushort tsid, ushort sid, uint carrierFrequency)
        {
            return string.Format (CultureInfo.InvariantCulture, 
                @"DVBS:{0}:{1}:{2}:{3}:{4}", 
                positionEast, carrierFrequency, nid, tsid, sid);
        }

        /// <summary>
        /// Returns the id of the satellite's transponder at carrierFrequency, creating it if
        /// missing, and always rewrites its stream and network ids. The frequency here is in the
        /// divided units that CreateChannel passes (frequency / 1000).
        /// </summary>
        public bool CreateOrConfigureTransponder(long satelliteId, uint carrierFrequency, ushort tsid, ushort onid, ushort nid, out long transponderId)
        {
            DvbsSatellite satellite = null;
            DvbsModulation modulation;
            DvbsTransponder transponder = null;
            transponderId = 0;

            try
            {
                satellite = GetStoredObject<DvbsSatellite> (satelliteId);
                if (satellite == null)
                {
                    m_lastError = "Satellite id " + satelliteId.ToString("X") + " was not found in database";
                    return false;
                }

                // Do we already have such a transponder?
                if (satellite.Transponders != null)
                {
                    foreach (DvbsTransponder aTransponder in satellite.Transponders)
                    {
                        modulation = aTransponder.Modulation;
                        // Matches on carrier frequency alone and stops at the first match. An
                        // existing transponder with other ids is reused, and its ids are then
                        // overwritten below.
                        if (aTransponder.Modulation.CarrierFrequency == carrierFrequency)
                        {
                            transponder = aTransponder;
                            modulation = transponder.Modulation;
                            WriteLog ("Found existing transponder " + transponder.Id.ToString ("X") + " for frequency " + (carrierFrequency * 1000));
                            break;
                        }
                    }
                }

                if (transponder == null)
                {
                    // A new transponder gets a modulation with vertical polarization and the
                    // constant 20000 as its third argument, whatever the real transponder uses. It
                    // is added to the satellite's collection before its private ids are set.
                    modulation = new DvbsModulation (carrierFrequency, DvbsPolarization.Vertical, 20000);
                    transponder = new DvbsTransponder (modulation, tsid, onid, nid);
                    satellite.Transponders.Add (transponder);
                    WriteLog ("Created new transponder " + transponder.Id.ToString ("X") + " for frequency " + (carrierFrequency * 1000));
                }

                // The private fields are set through reflection, using a cast from ushort to short
                // in the default unchecked context. Values above 32767 wrap around, for example
                // 40000 is stored as -25536. A missing field returns false with m_lastError set,
                // and the transponder is not saved.
                if (! SetPrivateFieldValue (transponder, transponder.GetType(), "_transportStreamId", (short) tsid))
                {
                    return false;
                }

                if (! SetPrivateFieldValue (transponder, transponder.GetType(), "_originalNetworkId", (short) onid))
                {
                    return false;
                }

                if (! SetPrivateFieldValue (transponder, transponder.GetType(), "_networkId", (short) nid))
                {
                    return false;
                }

                // Saved only after all three ids have been written, so a partial set of ids is
                // never persisted through this call.
                transponder.Update ();

                transponderId = transponder.Id;
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a satellite with a made-up position that no stored satellite uses, and returns its
        /// id. Names are not checked for duplicates; FindSatellite returns the first satellite
        /// whose name matches.
        /// </summary>
        public bool CreateSatellite(string name, out long satelliteId)
        {
            satelliteId = 0;
            DvbsSatellite satellite;

            try
            {
                DvbsSatellites satellites = new DvbsSatellites (this.m_objectStore);
                Dictionary<uint, bool> occupied = new Dictionary<uint, bool> ();
                foreach (DvbsSatellite aSatellite in satellites)
                {
                    occupied[aSatellite.PositionEast] = true;
                }

                // The search starts at 1000 and steps by 10 past occupied positions. For example,
                // with 1000 and 1010 taken and 1020 free, the new satellite gets 1020. The
                // position later becomes the first part of every channel match name on this
                // satellite.
                uint positionEast = 1000;
                while (occupied.ContainsKey (positionEast))
                {
                    positionEast += 10;
                }

                // The name is assigned again after construction and Exclude is cleared, so the
                // satellite starts out included.
                satellite = new DvbsSatellite (positionEast, name);
                satellite.Name = name;
                satellite.Exclude = false;
                // The satellite is added to the store before Update, and its Id is read only after
                // both calls.
                this.m_objectStore.Add (satellite);
                satellite.Update ();

                satelliteId = satellite.Id;
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a standalone service and returns its id for CreateChannel to use. An audio-only
        /// service later makes its DVB-S service type Radio and sets AudioOnly in GetGuideChannels.
        /// </summary>
        public bool CreateService(string name, string callSign, bool bAudioOnly, out long serviceId)
        {
            serviceId = 0;
            Service service;

            try
            {
                service = new Service ();
                service.Name = name;
                service.CallSign = callSign;
                // The type byte comes from the private ServiceType enum. CreateChannel,
                // GetGuideChannels and GetWmisLineups compare against these same values.
                service.ServiceType = bAudioOnly ? (byte) ServiceType.Radio : (byte) ServiceType.Tv;
                this.m_objectStore.Add (service);
                // The id is read after Add, which is where the store assigns it.
                serviceId = service.Id;
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes a physical channel out of the guide but keeps it in the store. It splits the
        /// channel out of merged channels that include it, detaches and removes its own merged
        /// channel, then gives it DELETED_CHANNEL_NUMBER and takes it out of its lineup. The reason
        /// is used only in the log message.
        /// </summary>
        public bool DeleteChannel(long channelId, string reason)
        {
            Microsoft.MediaCenter.Guide.Channel channel;

            try
            {
                channel = GetStoredObject<Microsoft.MediaCenter.Guide.Channel> (channelId);
                if (channel == null)
                {
                    m_lastError = "Channel id " + channelId.ToString("X") + " was not found in database";
                    return false;
                }

                // The force-include references are copied first, because ExtractCombinedChannel
                // removes entries from the merged channels that this collection reflects.
                List<MergedChannel> channels = new List<MergedChannel> ();
                if (channel.ReferencingForceIncludeChannels != null)
                {
                    foreach (MergedChannel aChannel in channel.ReferencingForceIncludeChannels)
                    {
                        channels.Add (aChannel);
                    }

                    foreach (MergedChannel aChannel in channels)
                    {
                        // Stops at the first failed extraction and returns false. Extractions
                        // already done stay done, and the channel itself is left in its lineup.
                        if (! ExtractCombinedChannel (aChannel, channel))
                        {
                            return false;
                        }
                    }
                }

                // The channel is reloaded so that the GetMergedChannel lookup below sees the
                // references as they are after the extractions.
                channel.Refresh (true);

                // Only a merged channel that is still in a lineup is found here. One left over
                // from an earlier deletion is not touched again.
                MergedChannel mergedChannel = GetMergedChannel (channelId, false);
                if (mergedChannel != null)
                {
                    // Setting the type to Broadcast also clears the hidden TraditionalOnly state
                    // before the listings are cleared and the channel is uncombined.
                    mergedChannel.ChannelType = ChannelType.Broadcast;
                    mergedChannel.Update ();

                    // This will clear the visibility information for OTA channels.
                    mergedChannel.AddChannelListings (null);

                    mergedChannel.Refresh (true);

                    // Splits every channel that the merged channel force-includes back out of it,
                    // so none of them goes away with it.
                    if (! UncombineGuideChannel (mergedChannel.Id))
                    {
                        return false;
                    }

                    mergedChannel.Refresh (true);

                    // The merged channel leaves its lineup but stays in the store. CreateChannel
                    // can find it again later by passing true to GetMergedChannel.
                    Lineup widelyAvailableLineup = mergedChannel.Lineup;
                    if (widelyAvailableLineup != null)
                    {
                        widelyAvailableLineup.RemoveChannel (mergedChannel);
                        widelyAvailableLineup.NotifyChannelRemoved (mergedChannel);
                        widelyAvailableLineup.RaiseLineupUpdatedEvent ();
                    }
                }

                // Save the lineup since we are going to remove the channel reference
                Microsoft.MediaCenter.Guide.Lineup lineup = channel.Lineup;

                // We need to change the channel number so the EPG can sort channels correctly
                channel.Number = DELETED_CHANNEL_NUMBER;

                // Remove the channel
                channel.Lineup = null;
                // The lineup was read into a local before Lineup was cleared, so the explicit
                // removal below still knows where to remove the channel from.
                channel.Update ();

                // We have to do this a 2nd time because channels don't actually get added into the lineup until MCE
                // reboots! If you don't do this the NotifyChannelRemoved will not do anything and you will see
                // errors in the log when you run a guide scan.
                if (lineup != null)
                {
                    lineup.RemoveChannel (channel);
                    lineup.NotifyChannelRemoved (channel);
                    lineup.RaiseLineupUpdatedEvent ();
                }

                uint frequency;
                // The frequency is read only for the log line. A channel whose first tuning info
                // is not DVB is logged with frequency 0.
                if (channel.TuningInfos.First != null && channel.TuningInfos.First is DvbTuningInfo)
                {
                    frequency = (uint) ((DvbTuningInfo) channel.TuningInfos.First).Frequency;
                }
                else
                {
                    frequency = 0;
                }

                WriteLog ("Deleted " + channel.Id.ToString ("X") + " channel at frequency " + frequency + ". Reason: " + reason);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes a guide channel
        /// </summary>
        public override bool DeleteGuideChannel(long guideChannelId)
        {
            // Deletes a guide entry by clearing its listings, splitting off its combined channels
            // and then deleting its physical channel through DeleteChannel. Each step that fails
            // stops the method with m_lastError set.
            try
            {
                MergedChannel mergedChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (mergedChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                // Passing 0 as the listings id clears the listings. For a TraditionalOnly channel,
                // SetGuideChannelListings returns true at once and the listings are left in place.
                if (! SetGuideChannelListings (guideChannelId, 0, true))
                {
                    return false;
                }

                if (! UncombineGuideChannel (guideChannelId))
                {
                    return false;
                }

                Microsoft.MediaCenter.Guide.Channel physicalChannel;

                // The physical channel is the primary one unless that primary is a Wmis listing
                // channel. In that case the representative secondary channel is used, with
                // ChannelPromotion.All.
                if (mergedChannel.PrimaryChannel != null && mergedChannel.PrimaryChannel.ChannelType != ChannelType.Wmis)
                {
                    physicalChannel = mergedChannel.PrimaryChannel;
                }
                else
                {
                    physicalChannel = mergedChannel.GetRepresentativeSecondaryChannel (ChannelPromotion.All);
                }

                if (physicalChannel == null)
                {
                    m_lastError = "No physical channel found";
                    return false;
                }

                // DeleteChannel does the lineup removal and renumbering, and also removes the
                // merged channel found from this physical channel.
                if (! DeleteChannel (physicalChannel.Id, "Requested by user"))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes a satellite as seen by one device. For each transponder it deletes the matching
        /// channel in the device's scanned lineup, clears the transponder's services, drops the
        /// satellite from the first DVB-S data set, then empties it and marks it excluded. The
        /// satellite object itself stays in the store.
        /// </summary>
        public bool DeleteSatellite(long satelliteId, long deviceId)
        {
            DvbsSatellite satellite;

            try
            {
                satellite = GetStoredObject<DvbsSatellite> (satelliteId);
                if (satellite == null)
                {
                    m_lastError = "Satellite id " + satelliteId.ToString("X") + " was not found in database";
                    return false;
                }

                Device device = GetStoredObject<Device> (deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString ("X") + " was not found in database";
                    return false;
                }

                // A device without a scanned lineup makes the FindChannel call below throw, which
                // the catch turns into a false return.
                foreach (DvbsTransponder transponder in satellite.Transponders)
                {
                    long channelId;
                    bool isFound;

                    // The carrier frequency is multiplied by 1000 to get back to channel units. A
                    // channel whose frequency had a remainder when divided by 1000 in
                    // CreateChannel is not found this way.
                    if (! FindChannel (device.ScannedLineup.Id, deviceId, transponder.Modulation.CarrierFrequency * 1000, out isFound, out channelId))
                    {
                        return false;
                    }

                    if (! isFound)
                    {
                        WriteLog ("Satellite channel not found. Frequency=" + (transponder.Modulation.CarrierFrequency * 1000) + ", DeviceId=" + deviceId.ToString("X") + ", LineupId=" + device.ScannedLineup.Id);
                    }
                    else
                    {
                        WriteLog ("Satellite found. Frequency=" + (transponder.Modulation.CarrierFrequency * 1000) + ", DeviceId=" + deviceId.ToString ("X") + ", LineupId=" + device.ScannedLineup.Id);
                        if (! DeleteChannel (channelId, "Deleting satellite"))
                        {
                            return false;
                        }
                    }

                    // Services are cleared whether or not a channel was found, so a transponder
                    // without a channel is still emptied.
                    transponder.Services.Clear ();
                }

                // Only the first data set is checked. RemoveAllMatching takes out every entry for
                // this satellite in it.
                DvbsDataSets dataSets = new DvbsDataSets (this.m_objectStore);
                if (dataSets.First.AllSatellites.Contains (satellite))
                {
                    // Since we are only deleting one but not the other, we have to remove the reference first.
                    dataSets.First.AllSatellites.RemoveAllMatching (satellite);
                    dataSets.First.Update ();
                }

                // After the transponders are cleared, Exclude is set, which is how the export in
                // ExportMxf reports the satellite (excluded="True").
                satellite.Transponders.Clear ();
                satellite.Exclude = true;
                satellite.Update ();
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes a satellite by name. FindSatellite reports three outcomes: error, not found, or
        /// found. A name that is not found fails only when bFailIfSatelliteIsNotFound is set;
        /// otherwise it counts as success with nothing deleted.
        /// </summary>
        public override bool DeleteSatellite(string satelliteName, long deviceId, bool bFailIfSatelliteIsNotFound)
        {
            bool isFound;
            long satelliteId;

            // An error inside FindSatellite skips all branches below and returns false, with
            // m_lastError set by FindSatellite.
            bool retbool = FindSatellite (satelliteName, out isFound, out satelliteId);

            if (retbool)
            {
                if (!isFound)
                {
                    if (bFailIfSatelliteIsNotFound)
                    {
                        m_lastError = "Satellite '" + satelliteName + "' was not found";
                        retbool = false;
                    }
                    else
                    {
                        retbool = true;
                    }
                }
                else
                {
                    retbool = DeleteSatellite (satelliteId, deviceId);

                    if(retbool)
                    {
                        retbool = true;
                    }
                }
            }

            return retbool;
        }

        /// <summary>
        /// Splits subChannel out of mergedChannel, under the lineup lock. The steps are: remove it
        /// from the force-include list; re-add it to any merged channel that force-excluded it;
        /// drop it as a secondary; if no other merged channel took it over, restore its own merged
        /// channel. Every merged channel it changes is then reported in one notification.
        /// </summary>
        private bool ExtractCombinedChannel(MergedChannel mergedChannel, Microsoft.MediaCenter.Guide.Channel subChannel)
        {
            Mutex mutex = null;

            List<Microsoft.MediaCenter.Guide.Channel> updateChannelList = new List<Microsoft.MediaCenter.Guide.Channel> ();
            bool noSplit = true;

            try
            {
                // The sub-channel must be present in the merged channel; otherwise nothing changes
                // and false is returned before the lock is taken.
                if (! mergedChannel.IsChannelPresent (subChannel))
                {
                    m_lastError = "Channel '" + subChannel.Id.ToString ("X") + " 'is not a sub-channel of channel '" + mergedChannel.Id.ToString ("X") + "'";
                    return false;
                }

                // The lock is held for all list changes below and released in finally, on every
                // return path taken after this line.
                mutex = Lineups.AcquireLineupLock (mergedChannel.Lineup);

                bool bFound = false;
                // The link counts only if the merged channel's id is among the channels that
                // force-include the sub-channel. Presence alone, without a force-include entry,
                // fails below with a logged message.
                foreach (Microsoft.MediaCenter.Guide.Channel includeChannel in subChannel.ReferencingForceIncludeChannels)
                {
                    if (includeChannel.Id == mergedChannel.Id)
                    {
                        mergedChannel.ForceIncludeChannels.RemoveAllMatching (subChannel);
                        bFound = true;
                        break;
                    }
                }

                if (! bFound)
                {
                    m_lastError = "Channel '" + subChannel.Id.ToString ("X") + "' is not in the included channel list of channel '" + mergedChannel.Id.ToString ("X") + "'";
                    WriteLog (m_lastError);
                    return false;
                }

                // Each merged channel that had excluded the sub-channel takes it back as a
                // secondary. The old primary is re-added, a new primary is chosen by
                // ChannelPromotion.Default, and the channel is merged again and saved. Any such
                // match means the sub-channel has a home, so its own merged channel is not revived
                // below.
                foreach (MergedChannel excludeMergedChannel in subChannel.ReferencingForceExcludeChannels)
                {
                    excludeMergedChannel.ForceExcludeChannels.RemoveAllMatching (subChannel);
                    excludeMergedChannel.AddSecondaryChannel (subChannel);
                    excludeMergedChannel.AddSecondaryChannel (excludeMergedChannel.PrimaryChannel);
                    excludeMergedChannel.PrimaryChannel = excludeMergedChannel.GetRepresentativeSecondaryChannel (ChannelPromotion.Default);
                    excludeMergedChannel.FullMerge ();
                    excludeMergedChannel.Update ();
                    updateChannelList.Add (excludeMergedChannel);
                    noSplit = false;
                }

                // The sub-channel is removed as a secondary only when it is not the primary of
                // this merged channel.
                if (mergedChannel.PrimaryChannel.Id != subChannel.Id)
                {
                    mergedChannel.RemoveSecondaryChannel (subChannel);
                }

                // A sub-channel that no force-exclude entry took back gets its own merged channel
                // restored, if one is still in a lineup. UniqueId points back at the sub-channel
                // and blocking is reset to DefaultVisible.
                if (noSplit && GetMergedChannel (subChannel.Id, false) != null)
                {
                    MergedChannel extractedMergedChannel = GetMergedChannel (subChannel.Id, false);
                    extractedMergedChannel.UniqueId = subChannel.Id;
                    extractedMergedChannel.UserBlockedState = UserBlockedState.DefaultVisible;
                    if (extractedMergedChannel.ChannelType == ChannelType.TraditionalOnly)
                    {
                        // At this point the primary channel would have already updated the merged channel
                        // and changed its Traditional type. If there aren't any secondary channels, that
                        // means the primary reset the merged channel and so we should unhide it now.
                        if (extractedMergedChannel.GetRepresentativeSecondaryChannel (ChannelPromotion.Default) == null)
                        {
                            extractedMergedChannel.ChannelType = subChannel.ChannelType;
                        }
                        else
                        {
                            // Mark it as a Recorder-type channel which is invisible
                            extractedMergedChannel.ChannelType = ChannelType.HiddenFromGuide;
                        }
                    }
                    extractedMergedChannel.Update ();
                    updateChannelList.Add (extractedMergedChannel);
                    noSplit = false;
                }

                // The source merged channel is merged again after all list changes and added last
                // to the notification list.
                mergedChannel.FullMerge ();
                mergedChannel.Update ();

                updateChannelList.Add (mergedChannel);

                // A single batch notification covers the revived channels and the source channel,
                // all sent through the source channel's lineup.
                mergedChannel.Lineup.NotifyChannelsUpdated (updateChannelList);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }
            finally
            {
                // mutex is null when the method returned before acquiring it, for example when the
                // channel is not present, so the release is skipped then.
                if (mutex != null)
                    Lineups.ReleaseLineupLock (mutex);
            }

            return true;
        }

        /// <summary>
        /// Writes a full MXF export of the store to a file through the platform exporter. The using
        /// block disposes the writer, which also happens when Export throws.
        /// </summary>
        public override bool ExportMxf(string path)
        {
            try
            {
                using (XmlWriter xmlWriter = XmlWriter.Create (path))
                {
                    MxfExporter.Export (this.m_objectStore, xmlWriter, true);
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the XML as a string. With bTvSetupDataOnly it writes a hand-built summary of the
        /// setup objects; otherwise it writes the full exporter output. Ids are written in hex, and
        /// references appear as idref attributes, plus an info attribute with a readable name.
        /// </summary>
        public override bool ExportMxf(out string xml, bool bTvSetupDataOnly)
        {
            xml = string.Empty;
            try
            {
                // The XML goes to an in-memory StringWriter, so the declaration written with
                // WriteStartDocument names UTF-16.
                StringWriter stringWriter = new StringWriter();
                XmlWriter xmlWriter = XmlWriter.Create(stringWriter);

                // The summary writes sections in a fixed order: Regions, Providers, DeviceGroups,
                // Devices, Lineups, MergedLineups, Channels, MergedChannels, Services, Satellites.
                // Each is one element with a child per stored object.
                if (bTvSetupDataOnly)
                {
                    // The true argument writes standalone="yes" into the declaration. Everything
                    // below is nested inside the root element MXF.
                    xmlWriter.WriteStartDocument (true);
                    xmlWriter.WriteStartElement("MXF");

                    xmlWriter.WriteStartElement ("Regions"); // REGIONS START

                    // Each region lists its lineups as references. The optional provider attribute
                    // is written only when a provider is set, a pattern used across the summary.
                    foreach (Region region in new Regions(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Region");
                        xmlWriter.WriteAttributeString("id", region.Id.ToString("X"));
                        if (region.Provider != null) xmlWriter.WriteAttributeString("provider", region.Provider.Id.ToString("X"));
                        xmlWriter.WriteAttributeString("country", region.Country);
                        xmlWriter.WriteAttributeString("language", region.Language);
                        xmlWriter.WriteAttributeString("regionCode", region.RegionCode);
                        xmlWriter.WriteStartElement("lineup");
                        foreach (Lineup lineup in region.Lineups)
                        {
                            xmlWriter.WriteStartElement("Lineup");
                            xmlWriter.WriteAttributeString("idref", lineup.Id.ToString ("X"));
                            xmlWriter.WriteAttributeString("info", lineup.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement ();   // REGIONS END

                    xmlWriter.WriteStartElement("Providers"); // PROVIDERS START

                    foreach (Microsoft.MediaCenter.Store.Provider provider in new Providers(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Provider");
                        xmlWriter.WriteAttributeString("id", provider.Id.ToString("X"));
                        if (provider.Provider != null) xmlWriter.WriteAttributeString("provider", provider.Provider.Id.ToString("X"));
                        xmlWriter.WriteAttributeString("name", provider.Name);
                        xmlWriter.WriteAttributeString("displayName", provider.DisplayName);
                        xmlWriter.WriteAttributeString("copyright", provider.Copyright);
                        xmlWriter.WriteAttributeString("passwordHash", provider.PasswordHash);
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // PROVIDERS END

                    xmlWriter.WriteStartElement("DeviceGroups"); // DEVICEGROUPS START

                    // A device group's three device-type lists and its devices are written as
                    // separate child elements that hold references only.
                    foreach (DeviceGroup deviceGroup in new DeviceGroups(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("DeviceGroup");
                        xmlWriter.WriteAttributeString("id", deviceGroup.Id.ToString("X"));
                        if (deviceGroup.Provider != null) xmlWriter.WriteAttributeString("provider", deviceGroup.Provider.Id.ToString("X"));
                        if (deviceGroup.Lineup != null) xmlWriter.WriteAttributeString ("lineup", deviceGroup.Lineup.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("name", deviceGroup.Name);
                        xmlWriter.WriteAttributeString("rank", deviceGroup.Rank.ToString());
                        xmlWriter.WriteAttributeString("permitAnyDeviceType", deviceGroup.PermitAnyDeviceType.ToString());
                        xmlWriter.WriteAttributeString("isEnabled", deviceGroup.IsEnabled.ToString());

                        xmlWriter.WriteStartElement("exclusiveDeviceTypes"); // START exclusiveDeviceTypes
                        foreach (DeviceType deviceType in deviceGroup.ExclusiveDeviceTypes)
                        {
                            xmlWriter.WriteStartElement("DeviceType");
                            xmlWriter.WriteAttributeString("idref", deviceType.Id.ToString ("X"));
                            xmlWriter.WriteAttributeString("info", deviceType.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END exclusiveDeviceTypes

                        xmlWriter.WriteStartElement("permittedDeviceTypes"); // START permittedDeviceTypes
                        foreach (DeviceType deviceType in deviceGroup.PermittedDeviceTypes)
                        {
                            xmlWriter.WriteStartElement("DeviceType");
                            xmlWriter.WriteAttributeString("idref", deviceType.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", deviceType.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END permittedDeviceTypes

                        xmlWriter.WriteStartElement("excludedDeviceTypes"); // START excludedDeviceTypes
                        foreach (DeviceType deviceType in deviceGroup.ExcludedDeviceTypes)
                        {
                            xmlWriter.WriteStartElement("DeviceType");
                            xmlWriter.WriteAttributeString("idref", deviceType.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", deviceType.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END excludedDeviceTypes

                        xmlWriter.WriteStartElement("device"); // START devices
                        foreach (Device device in deviceGroup.Devices)
                        {
                            xmlWriter.WriteStartElement("Device");
                            xmlWriter.WriteAttributeString("idref", device.Id.ToString ("X"));
                            xmlWriter.WriteAttributeString("info", device.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END devices

                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // DEVICEGROUPS END

                    xmlWriter.WriteStartElement("Devices"); // DEVICES START

                    // deviceType uses the DeviceType object's ToString, while the other links use
                    // hex ids. The scan config and scanned lineup links are optional.
                    foreach (Device device in new Devices(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Device");
                        xmlWriter.WriteAttributeString("id", device.Id.ToString("X"));
                        if (device.Provider != null) xmlWriter.WriteAttributeString("provider", device.Provider.Id.ToString("X"));
                        xmlWriter.WriteAttributeString("deviceType", device.DeviceType.ToString());
                        if (device.ScanDeviceConfig != null) xmlWriter.WriteAttributeString("scanDeviceConfig", device.ScanDeviceConfig.Id.ToString ("X"));
                        if (device.ScannedLineup != null) xmlWriter.WriteAttributeString ("ScannedLineup", device.ScannedLineup.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("countryCode", device.CountryCode);
                        xmlWriter.WriteAttributeString("name", device.Name);
                        xmlWriter.WriteAttributeString("preferredOrder", device.PreferredOrder.ToString());
                        xmlWriter.WriteAttributeString("isChannelTuningInfoSupported", device.IsChannelTuningInfoSupported.ToString());
                        xmlWriter.WriteAttributeString("isDVBTuningInfoSupported", device.IsDvbTuningInfoSupported.ToString());
                        xmlWriter.WriteAttributeString("isStringTuningInfoSupported", device.IsStringTuningInfoSupported.ToString());

                        xmlWriter.WriteStartElement("wmisLineups"); // START WMIS-lineups
                        foreach (Lineup lineup in device.WmisLineups)
                        {
                            xmlWriter.WriteStartElement("Lineup");
                            xmlWriter.WriteAttributeString("idref", lineup.Id.ToString ("X"));
                            xmlWriter.WriteAttributeString("info", lineup.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END wmisLineups

                        xmlWriter.WriteStartElement("lowNoiseBlocks"); // START lowNoiseBlocks
                        foreach (LowNoiseBlock block in device.LowNoiseBlocks)
                        {
                            xmlWriter.WriteStartElement("LowNoiseBlock");
                            xmlWriter.WriteAttributeString("idref", block.Id.ToString ("X"));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END lowNoiseBlocks
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // DEVICES END

                    xmlWriter.WriteStartElement ("Lineups"); // LINEUP START

                    // Each lineup lists its channels through GetChannels, and its favorite
                    // lineups, as references.
                    foreach (Lineup lineup in new Lineups(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Lineup");
                        xmlWriter.WriteAttributeString("id", lineup.Id.ToString ("X"));
                        if (lineup.Provider != null) xmlWriter.WriteAttributeString("provider", lineup.Provider.Id.ToString ("X"));
                        if (lineup.PrimaryProvider != null) xmlWriter.WriteAttributeString("primaryProvider", lineup.PrimaryProvider.Id.ToString ("X"));
                        if (lineup.SecondaryProvider != null) xmlWriter.WriteAttributeString("secondaryProvider", lineup.SecondaryProvider.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("name", lineup.Name);
                        xmlWriter.WriteAttributeString("language", lineup.Language);
                        xmlWriter.WriteAttributeString("state", lineup.State.ToString ());
                        xmlWriter.WriteAttributeString("types", lineup.LineupTypes);
                        if (lineup.DeviceGroup != null) xmlWriter.WriteAttributeString ("deviceGroup", lineup.DeviceGroup.Id.ToString ("X"));

                        xmlWriter.WriteStartElement("Channels"); // START lineup-Channels
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in lineup.GetChannels ())
                        {
                            xmlWriter.WriteStartElement("Channel");
                            xmlWriter.WriteAttributeString("idref", channel.Id.ToString("X"));
                            // GetChannelDescription gives a short form such as "ABC (5.2) V", used
                            // throughout the summary for info attributes on channel references.
                            xmlWriter.WriteAttributeString("info", GetChannelDescription(channel));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END lineup-Channels

                        xmlWriter.WriteStartElement("FavoriteLineups"); // START lineup-FavoriteLineups
                        foreach (FavoriteLineup favoriteLineup in lineup.FavoriteLineups)
                        {
                            xmlWriter.WriteStartElement("FavoriteLineup");
                            xmlWriter.WriteAttributeString("idref", favoriteLineup.Id.ToString("X"));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END lineup-FavoriteLineups

                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // LINEUP END

                    xmlWriter.WriteStartElement("MergedLineups"); // MERGEDLINEUP START

                    // Primary and secondary lineups are optional and may be null, so an empty
                    // element is written in that case.
                    foreach (MergedLineup mergedLineup in new MergedLineups(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("MergedLineup");
                        xmlWriter.WriteAttributeString("id", mergedLineup.Id.ToString("X"));
                        if (mergedLineup.Provider != null) xmlWriter.WriteAttributeString("provider", mergedLineup.Provider.Id.ToString("X"));
                        if (mergedLineup.LineupMergeRule != null) xmlWriter.WriteAttributeString("lineupMergeRule", mergedLineup.LineupMergeRule.Id.ToString("X"));
                        if (mergedLineup.PrimaryProvider != null) xmlWriter.WriteAttributeString("primaryProvider", mergedLineup.PrimaryProvider.Id.ToString ("X"));
                        if (mergedLineup.SecondaryProvider != null) xmlWriter.WriteAttributeString("secondaryProvider", mergedLineup.SecondaryProvider.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("name", mergedLineup.Name);
                        xmlWriter.WriteAttributeString("language", mergedLineup.Language);
                        xmlWriter.WriteAttributeString("state", mergedLineup.State.ToString ());
                        xmlWriter.WriteAttributeString("types", mergedLineup.LineupTypes);
                        if (mergedLineup.DeviceGroup != null) xmlWriter.WriteAttributeString("deviceGroup", mergedLineup.DeviceGroup.Id.ToString ("X"));

                        xmlWriter.WriteStartElement("primaryLineups"); // START primaryLineup-PrimaryLineups
                        if (mergedLineup.PrimaryLineups != null)
                        {
                            foreach (Microsoft.MediaCenter.Guide.Lineup primaryLineup in mergedLineup.PrimaryLineups)
                            {
                                xmlWriter.WriteStartElement("Lineup");
                                xmlWriter.WriteAttributeString("idref", primaryLineup.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", primaryLineup.Name);
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END primaryLineup-PrimaryLineups

                        xmlWriter.WriteStartElement("secondaryLineups"); // START secondaryLineup-SecondaryLineups
                        if (mergedLineup.SecondaryLineups != null)
                        {
                            foreach (Microsoft.MediaCenter.Guide.Lineup secondaryLineup in mergedLineup.SecondaryLineups)
                            {
                                xmlWriter.WriteStartElement("Lineup");
                                xmlWriter.WriteAttributeString("idref", secondaryLineup.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", secondaryLineup.Name);
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END secondaryLineups-SecondaryLineups

                        xmlWriter.WriteStartElement("channels"); // START mergedLineup-Channels
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in mergedLineup.GetChannels ())
                        {
                            xmlWriter.WriteStartElement("MergedChannel");
                            xmlWriter.WriteAttributeString("idref", channel.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", GetChannelDescription(channel));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedLineup-Channels

                        xmlWriter.WriteStartElement("favoriteLineups"); // START mergedLineup-FavoriteLineups
                        foreach (FavoriteLineup favoriteLineup in mergedLineup.FavoriteLineups)
                        {
                            xmlWriter.WriteStartElement("FavoriteLineup");
                            xmlWriter.WriteAttributeString("idref", favoriteLineup.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", favoriteLineup.Name);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedLineup-FavoriteLineups

                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // MERGEDLINEUP END

                    xmlWriter.WriteStartElement("Channels"); // CHANNELS START

                    // Every stored channel is written, including deleted ones that carry number
                    // 100000 and have no lineup attribute.
                    foreach (Microsoft.MediaCenter.Guide.Channel channel in new Microsoft.MediaCenter.Guide.Channels(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Channel");
                        xmlWriter.WriteAttributeString("id", channel.Id.ToString("X"));
                        if (channel.Provider != null) xmlWriter.WriteAttributeString("provider", channel.Provider.Id.ToString ("X"));
                        if (channel.Lineup != null) xmlWriter.WriteAttributeString("lineup", channel.Lineup.Id.ToString ("X"));
                        if (channel.Service != null) xmlWriter.WriteAttributeString("service", channel.Service.Id.ToString("X"));
                        if (channel.UIds != null && channel.UIds.First != null) xmlWriter.WriteAttributeString("uid", channel.UIds.First.IdValue);
                        xmlWriter.WriteAttributeString("callSign", channel.CallSign);
                        xmlWriter.WriteAttributeString("callSignHash", channel.CallSignHash);
                        xmlWriter.WriteAttributeString("matchName", channel.MatchName);
                        xmlWriter.WriteAttributeString("normalizedMatchName", channel.NormalizedMatchName);
                        xmlWriter.WriteAttributeString("number", channel.Number.ToString());
                        xmlWriter.WriteAttributeString("subNumber", channel.SubNumber.ToString());
                        xmlWriter.WriteAttributeString("uniqueId", channel.UniqueId.ToString());
                        xmlWriter.WriteAttributeString("oneTouchNumber", channel.OneTouchNumber.ToString());
                        xmlWriter.WriteAttributeString("originalNumber", channel.OriginalNumber.ToString());
                        xmlWriter.WriteAttributeString("originalSubNumber", channel.OriginalSubNumber.ToString());
                        xmlWriter.WriteAttributeString("channelNumberPriority", channel.ChannelNumberPriority.ToString());
                        xmlWriter.WriteAttributeString("userBlockedState", channel.UserBlockedState.ToString());
                        xmlWriter.WriteAttributeString("visibility", channel.Visibility.ToString());
                        xmlWriter.WriteAttributeString("channelType", channel.ChannelType.ToString());
                        xmlWriter.WriteAttributeString("isSuggestedBlocked", channel.IsSuggestedBlocked.ToString());
                        xmlWriter.WriteAttributeString("isEncrypted", channel.IsEncrypted.ToString());
                        xmlWriter.WriteAttributeString("isBranded", channel.IsBranded.ToString());
                        xmlWriter.WriteAttributeString("watchedDuration", channel.WatchedDuration.ToString());

                        xmlWriter.WriteStartElement("tuningInfos"); // START channel-TuningInfos
                        // DVB tuning infos add the frequency and the tsid, nid, onid and sid.
                        // Other tuning infos have only their id and device.
                        foreach (TuningInfo tuningInfo in channel.TuningInfos)
                        {
                            xmlWriter.WriteStartElement("TuningInfo");
                            xmlWriter.WriteAttributeString("idref", tuningInfo.Id.ToString("X"));
                            if (tuningInfo.Device != null) xmlWriter.WriteAttributeString("deviceId", tuningInfo.Device.Id.ToString ("X"));
                            if (tuningInfo is DvbTuningInfo)
                            {
                                xmlWriter.WriteAttributeString("frequency", ((DvbTuningInfo) tuningInfo).Frequency.ToString());
                                xmlWriter.WriteAttributeString("tsid", ((DvbTuningInfo) tuningInfo).Tsid.ToString());
                                xmlWriter.WriteAttributeString("nid", ((DvbTuningInfo) tuningInfo).Nid.ToString());
                                xmlWriter.WriteAttributeString("onid", ((DvbTuningInfo) tuningInfo).Onid.ToString());
                                xmlWriter.WriteAttributeString("sid", ((DvbTuningInfo) tuningInfo).Sid.ToString());
                            }
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END channel-TuningInfos

                        xmlWriter.WriteStartElement("referencingPrimaryChannels"); // START referencingPrimaryChannels
                        if (channel.ReferencingPrimaryChannels != null)
                        {
                            foreach (MergedChannel referencingPrimaryChannel in channel.ReferencingPrimaryChannels)
                            {
                                xmlWriter.WriteStartElement("MergedChannel");
                                xmlWriter.WriteAttributeString("idref", referencingPrimaryChannel.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", GetChannelDescription(referencingPrimaryChannel));
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END referencingPrimaryChannels

                        xmlWriter.WriteStartElement("referencingSecondaryChannels"); // START referencingSecondaryChannels
                        if (channel.ReferencingSecondaryChannels != null)
                        {
                            foreach (MergedChannel referencingSecondaryChannel in channel.ReferencingSecondaryChannels)
                            {
                                xmlWriter.WriteStartElement("MergedChannel");
                                xmlWriter.WriteAttributeString("idref", referencingSecondaryChannel.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", GetChannelDescription(referencingSecondaryChannel));
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END referencingSecondaryChannels

                        xmlWriter.WriteStartElement("referencingForceIncludeChannels"); // START referencingForceIncludeChannels
                        if (channel.ReferencingForceIncludeChannels != null)
                        {
                            foreach (MergedChannel referencingForceIncludeChannel in channel.ReferencingForceIncludeChannels)
                            {
                                xmlWriter.WriteStartElement("MergedChannel");
                                xmlWriter.WriteAttributeString("idref", referencingForceIncludeChannel.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", GetChannelDescription(referencingForceIncludeChannel));
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END referencingForceIncludeChannels

                        xmlWriter.WriteStartElement("referencingForceExcludeChannels"); // START referencingForceExcludeChannels
                        if (channel.ReferencingForceExcludeChannels != null)
                        {
                            foreach (MergedChannel referencingForceExcludeChannel in channel.ReferencingForceExcludeChannels)
                            {
                                xmlWriter.WriteStartElement("MergedChannel");
                                xmlWriter.WriteAttributeString("idref", referencingForceExcludeChannel.Id.ToString("X"));
                                xmlWriter.WriteAttributeString("info", GetChannelDescription(referencingForceExcludeChannel));
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement(); // END referencingForceExcludeChannels

                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // CHANNELS END

                    xmlWriter.WriteStartElement("MergedChannels"); // MERGEDCHANNELS START

                    // Merged channels repeat the channel attributes, then list their tuning infos
                    // and their secondary, force-include and force-exclude channels.
                    foreach (MergedChannel mergedChannel in new MergedChannels(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("MergedChannel");
                        xmlWriter.WriteAttributeString("id", mergedChannel.Id.ToString("X"));
                        if (mergedChannel.Lineup != null) xmlWriter.WriteAttributeString("lineup", mergedChannel.Lineup.Id.ToString ("X"));
                        if (mergedChannel.PrimaryChannel != null) xmlWriter.WriteAttributeString("primaryChannel", mergedChannel.PrimaryChannel.Id.ToString ("X"));
                        if (mergedChannel.Provider != null) xmlWriter.WriteAttributeString("provider", mergedChannel.Provider.Id.ToString ("X"));
                        if (mergedChannel.Service != null) xmlWriter.WriteAttributeString("service", mergedChannel.Service.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("callSign", mergedChannel.CallSign);
                        xmlWriter.WriteAttributeString("callSignHash", mergedChannel.CallSignHash);
                        xmlWriter.WriteAttributeString("matchName", mergedChannel.MatchName);
                        xmlWriter.WriteAttributeString("normalizedMatchName", mergedChannel.NormalizedMatchName);
                        xmlWriter.WriteAttributeString("number", mergedChannel.Number.ToString());
                        xmlWriter.WriteAttributeString("subNumber", mergedChannel.SubNumber.ToString());
                        xmlWriter.WriteAttributeString("uniqueId", mergedChannel.UniqueId.ToString());
                        xmlWriter.WriteAttributeString("oneTouchNumber", mergedChannel.OneTouchNumber.ToString());
                        xmlWriter.WriteAttributeString("originalNumber", mergedChannel.OriginalNumber.ToString());
                        xmlWriter.WriteAttributeString("originalSubNumber", mergedChannel.OriginalSubNumber.ToString());
                        xmlWriter.WriteAttributeString("channelNumberPriority", mergedChannel.ChannelNumberPriority.ToString());
                        xmlWriter.WriteAttributeString("userBlockedState", mergedChannel.UserBlockedState.ToString());
                        xmlWriter.WriteAttributeString("visibility", mergedChannel.Visibility.ToString());
                        xmlWriter.WriteAttributeString("channelType", mergedChannel.ChannelType.ToString());
                        xmlWriter.WriteAttributeString("isSuggestedBlocked", mergedChannel.IsSuggestedBlocked.ToString());
                        xmlWriter.WriteAttributeString("isEncrypted", mergedChannel.IsEncrypted.ToString());
                        xmlWriter.WriteAttributeString("isBranded", mergedChannel.IsBranded.ToString());
                        xmlWriter.WriteAttributeString("watchedDuration", mergedChannel.WatchedDuration.ToString());

                        xmlWriter.WriteStartElement("tuningInfos"); // START mergedChannel-TuningInfos
                        foreach (TuningInfo tuningInfo in mergedChannel.TuningInfos)
                        {
                            xmlWriter.WriteStartElement("TuningInfo");
                            xmlWriter.WriteAttributeString("idref", tuningInfo.Id.ToString("X"));
                            if (tuningInfo.Device != null) xmlWriter.WriteAttributeString("deviceId", tuningInfo.Device.Id.ToString ("X"));
                            if (tuningInfo is DvbTuningInfo)
                            {
                                xmlWriter.WriteAttributeString("frequency", ((DvbTuningInfo) tuningInfo).Frequency.ToString());
                                xmlWriter.WriteAttributeString("tsid", ((DvbTuningInfo) tuningInfo).Tsid.ToString());
                                xmlWriter.WriteAttributeString("nid", ((DvbTuningInfo) tuningInfo).Nid.ToString());
                                xmlWriter.WriteAttributeString("onid", ((DvbTuningInfo) tuningInfo).Onid.ToString());
                                xmlWriter.WriteAttributeString("sid", ((DvbTuningInfo) tuningInfo).Sid.ToString());
                            }
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedChannel-TuningInfos

                        xmlWriter.WriteStartElement("secondaryChannels"); // START mergedChannel-Secondarychannels
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in mergedChannel.SecondaryChannels)
                        {
                            xmlWriter.WriteStartElement("Channel");
                            xmlWriter.WriteAttributeString("idref", channel.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", GetChannelDescription(channel));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedChannel-Secondarychannels

                        xmlWriter.WriteStartElement("forceIncludeChannels"); // START mergedChannel-ForceIncludeChannels
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in mergedChannel.ForceIncludeChannels)
                        {
                            xmlWriter.WriteStartElement("Channel");
                            xmlWriter.WriteAttributeString("idref", channel.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", GetChannelDescription(channel));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedChannel-ForceIncludeChannels

                        xmlWriter.WriteStartElement("forceExcludeChannels"); // START mergedChannel-ForceExcludeChannels
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in mergedChannel.ForceExcludeChannels)
                        {
                            xmlWriter.WriteStartElement("Channel");
                            xmlWriter.WriteAttributeString("idref", channel.Id.ToString("X"));
                            xmlWriter.WriteAttributeString("info", GetChannelDescription(channel));
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END mergedChannel-ForceExcludeChannels
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // MERGEDCHANNELS END

                    xmlWriter.WriteStartElement("Services"); // SERVICES START

                    // serviceType is written as the raw byte, so the values of the private
                    // ServiceType enum appear as numbers here.
                    foreach (Service service in new Services(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Service");
                        xmlWriter.WriteAttributeString("id", service.Id.ToString("X"));
                        if (service.Provider != null) xmlWriter.WriteAttributeString("provider", service.Provider.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("name", service.Name);
                        xmlWriter.WriteAttributeString("callSign", service.CallSign);
                        xmlWriter.WriteAttributeString("isPayPerView", service.IsPayPerView.ToString());
                        xmlWriter.WriteAttributeString("isHDCapable", service.IsHDCapable.ToString());
                        xmlWriter.WriteAttributeString("serviceType", service.ServiceType.ToString());
                        xmlWriter.WriteAttributeString("isMergedService", service.IsMergedService.ToString());
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // SERVICES END

                    xmlWriter.WriteStartElement("Satellites"); // SATELLITES START

                    // Excluded satellites are written too, with excluded="True", so satellites
                    // removed by DeleteSatellite still show up.
                    foreach (DvbsSatellite satellite in new DvbsSatellites(this.m_objectStore))
                    {
                        xmlWriter.WriteStartElement("Satellite");
                        xmlWriter.WriteAttributeString("id", satellite.Id.ToString("X"));
                        if (satellite.Provider != null) xmlWriter.WriteAttributeString("provider", satellite.Provider.Id.ToString ("X"));
                        xmlWriter.WriteAttributeString("name", satellite.Name);
                        xmlWriter.WriteAttributeString("positionEast", satellite.PositionEast.ToString());
                        xmlWriter.WriteAttributeString("excluded", satellite.Exclude.ToString ());

                        xmlWriter.WriteStartElement("Transponders"); // START satellite-Transponders
                        foreach (DvbsTransponder transponder in satellite.Transponders)
                        {
                            xmlWriter.WriteStartElement("Transponder");
                            xmlWriter.WriteAttributeString("id", transponder.Id.ToString("X"));
                            if (transponder.Provider != null) xmlWriter.WriteAttributeString("provider", transponder.Provider.Id.ToString ("X"));
                            xmlWriter.WriteAttributeString("frequency", transponder.Modulation.CarrierFrequency.ToString());
                            // Nullable ids without a value are written as empty attributes rather
                            // than being left out.
                            xmlWriter.WriteAttributeString("tsid", transponder.TransportStreamId.HasValue ? transponder.TransportStreamId.ToString() : "");
                            xmlWriter.WriteAttributeString("nid", transponder.NetworkId.HasValue ? transponder.NetworkId.ToString() : "");
                            xmlWriter.WriteAttributeString("onid", transponder.OriginalNetworkId.HasValue ? transponder.OriginalNetworkId.ToString() : "");

                            xmlWriter.WriteStartElement("DvbsServices"); // START transponder-DvbsServices
                            foreach (DvbsService service in transponder.Services)
                            {
                                xmlWriter.WriteStartElement("DvbsService");
                                xmlWriter.WriteAttributeString("id", service.Id.ToString("X"));
                                if (service.Provider != null) xmlWriter.WriteAttributeString("provider", service.Provider.Id.ToString ("X"));
                                xmlWriter.WriteAttributeString("name", service.Name);
                                xmlWriter.WriteAttributeString("sid", service.ServiceId.ToString());
                                xmlWriter.WriteAttributeString("type", service.ServiceType.HasValue ? service.ServiceType.Value.ToString() : "");
                                xmlWriter.WriteAttributeString("isEncrypted", !service.IsEncrypted.HasValue ? "" : service.IsEncrypted.Value.ToString());
                                xmlWriter.WriteEndElement();
                            }
                            xmlWriter.WriteEndElement(); // END transponder-DvbsServices

                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement(); // END satellite-Transponders
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement(); // SATELLITES END

                    xmlWriter.Flush ();
                    // The writer is closed before the StringWriter is read, so all open elements
                    // are ended and buffered text has reached the string.
                    xmlWriter.Close();
                }
                else
                {
                    // The full exporter writes to the same writer. Flush makes its buffered output
                    // reach the StringWriter before ToString.
                    MxfExporter.Export (this.m_objectStore, xmlWriter, true);
                    xmlWriter.Flush ();
                }

                // Left as string.Empty when an exception is caught before this point.
                xml = stringWriter.ToString ();
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the first channel in the lineup with a DVB tuning info for the given device and
        /// frequency, by a full scan. It returns false only when the lineup is missing or an
        /// exception occurs; not found is true with bFound false and channelId 0.
        /// </summary>
        public bool FindChannel(long lineupId, long deviceId, uint frequency, out bool bFound, out long channelId)
        {
            channelId = 0;
            bFound = false;

            try
            {
                Lineup lineup = GetStoredObject<Lineup> (lineupId);
                if (lineup == null)
                {
                    m_lastError = "Lineup id " + lineupId.ToString ("X") + " was not found in database";
                    WriteLog ("FindChannel: " + m_lastError);
                    return false;
                }

                foreach (Microsoft.MediaCenter.Guide.Channel testChannel in lineup.UncachedChannels)
                {
                    foreach (TuningInfo tuningInfo in testChannel.TuningInfos)
                    {
                        if (tuningInfo is DvbTuningInfo)
                        {
                            DvbTuningInfo dvbTuningInfo = (DvbTuningInfo) tuningInfo;
                            // Frequency is compared in channel units, not the divided transponder
                            // units.
                            if (dvbTuningInfo.Device.Id == deviceId && dvbTuningInfo.Frequency == frequency)
                            {
                                channelId = testChannel.Id;
                                bFound = true;
                                break;
                            }
                        }
                    }

                    // Break out of the outer loop
                    if (bFound)
                        break;
                }

                // Explicit not-found exit. It returns the same value as the end of the method;
                // bFound and channelId keep their initial false and 0.
                if (! bFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same contract as the scanning overload, but reads a cache from CreateFindChannelCache. A
        /// null cache throws inside the try and returns false.
        /// </summary>
        public bool FindChannel(Dictionary<uint, Dictionary<long, Microsoft.MediaCenter.Guide.Channel>> findChannelCache, long deviceId, uint frequency, out bool bFound, out long channelId)
        {
            channelId = 0;
            bFound = false;

            try
            {
                // Both levels are checked before indexing, so a frequency known on another device
                // counts as not found rather than an error.
                if (findChannelCache.ContainsKey (frequency) && findChannelCache[frequency].ContainsKey (deviceId))
                {
                    channelId = findChannelCache[frequency][deviceId].Id;
                    bFound = true;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks a device up by name in an enabled device group and returns it with its scanned
        /// lineup. No enabled group is an error; an unknown name is success with bFound false.
        /// </summary>
        public bool FindDevice(string name, out bool bFound, out long deviceId, out long lineupId)
        {
            DeviceGroups deviceGroups = null;
            DeviceGroup deviceGroup = null;
            deviceId = 0;
            lineupId = 0;
            bFound = false;

            try
            {
                deviceGroups = new DeviceGroups(this.m_objectStore);
                // The loop does not break, so the last enabled group in enumeration order is used.
                // GetFirstEnabledDeviceGroup instead takes the first one.
                foreach (DeviceGroup testDeviceGroup in deviceGroups)
                {
                    if (testDeviceGroup.IsEnabled)
                    {
                        deviceGroup = testDeviceGroup;
                    }
                }

                if (deviceGroup == null)
                {
                    m_lastError = "No enabled device groups found";
                    return false;
                }

                foreach (Device currentDevice in deviceGroup.Devices)
                {
                    // Names are compared case-insensitively in the current culture, and the first
                    // match wins.
                    if (currentDevice.Name.Equals (name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        deviceId = currentDevice.Id;
                        // A matching device without a scanned lineup throws here, and the catch
                        // returns false.
                        lineupId = currentDevice.ScannedLineup.Id;
                        bFound = true;
                        break;
                    }
                }

                if (! bFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// FindSatellite searches for a satellite, returns satelliteId
        /// </summary>
        /// <param name="name">Satellite to search for</param>
        /// <param name="satelliteId">Output satelliteId</param>
        /// <returns>true if successfull otherwise false</returns>
        public bool FindSatellite(string name, out bool bFound, out long satelliteId)
        {
            DvbsSatellites satellites = null;
            satelliteId = 0;
            bFound = false;

            try
            {
                satellites = new DvbsSatellites(this.m_objectStore);
                // Case-insensitive, current-culture comparison, stopping at the first satellite
                // with the name. An unknown name returns true with bFound false.
                foreach (DvbsSatellite satellite in satellites)
                {
                    if (satellite.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        satelliteId = satellite.Id;
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether background scanning is on, based only on the scan mode. Every mode other
        /// than InterlaceNone counts as enabled; SetBackgroundScanningConfig writes InterlaceNone
        /// when disabling.
        /// </summary>
        public override bool GetBackgroundScanningConfig(long deviceId, out bool bEnabled, out int scanIntervalSeconds)
        {
            bEnabled = false;
            scanIntervalSeconds = 0;

            try
            {
                Device device = GetStoredObject<Device> (deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString("X") + " was not found in database";
                    return false;
                }

                scanIntervalSeconds = device.ScanDeviceConfig.PeriodicScanIntervalSeconds;
                // The interval is returned in both cases. When scanning is disabled it is whatever
                // SetBackgroundScanningConfig or the platform last wrote.
                bEnabled = !(device.ScanDeviceConfig.ScanMode == ScanMode.InterlaceNone);
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds call sign, number and, when non-zero, the sub-number, then V for visible or H for
        /// hidden by IsChannelVisible. For example, "ABC" 5.2 visible gives "ABC (5.2) V", and
        /// "ABC" 5.0 hidden gives "ABC (5) H".
        /// </summary>
        private string GetChannelDescription(Microsoft.MediaCenter.Guide.Channel channel)
        {
            string desc = channel.CallSign;
            desc += " (" + channel.Number;
            if (channel.SubNumber != 0) desc += "." + channel.SubNumber;
            desc += ")";
            desc += IsChannelVisible(channel) ? " V" : " H";
            return desc;
        }

        /// <summary>
        /// Lists channel ids in a lineup, either all of them or those tuned by one device. A
        /// missing lineup is an error; the list is empty but not null on failure.
        /// </summary>
        public bool GetChannels(long lineupId, long deviceId, out List<long> channelIds)
        {
            channelIds = new List<long> ();

            try
            {
                Lineup lineup = GetStoredObject<Lineup> (lineupId);
                if (lineup == null)
                {
                    m_lastError = "Lineup id " + lineupId.ToString ("X") + " was not found in database";
                    return false;
                }

                foreach (Microsoft.MediaCenter.Guide.Channel channel in lineup.UncachedChannels)
                {
                    // -1 means any device.
                    if (deviceId != -1)
                    {
                        if (channel.TuningInfos != null)
                        {
                            foreach (TuningInfo tuningInfo in channel.TuningInfos)
                            {
                                // A channel is added once per tuning info on the device, so a
                                // channel with two such tuning infos appears twice. A tuning info
                                // without a device throws and fails the call.
                                if (tuningInfo.Device.Id == deviceId)
                                {
                                    channelIds.Add (channel.Id);
                                }
                            }
                        }
                    }
                    else
                    {
                        channelIds.Add (channel.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects channels that DeleteChannel marked with DELETED_CHANNEL_NUMBER, optionally for
        /// one device (-1 means any). It has no try block, so store errors reach the caller.
        /// </summary>
        private void GetDeletedChannelIds(long deviceId, out List<long> channelIds)
        {
            channelIds = new List<long> ();

            // The store is queried by the "number" field, so only channels renumbered by
            // DeleteChannel are returned, not every channel without a lineup.
            StoredObjects channels = new Microsoft.MediaCenter.Guide.Channels (this.m_objectStore).WhereFieldIs ("number", DELETED_CHANNEL_NUMBER);
            foreach (Microsoft.MediaCenter.Guide.Channel channel in channels)
            {
                // Only the first tuning info is checked, and only a DVB one. A deleted channel
                // with another kind first is skipped.
                if (channel.TuningInfos.First is DvbTuningInfo)
                {
                    DvbTuningInfo testTuningInfo = (DvbTuningInfo) channel.TuningInfos.First;
                    if (deviceId == -1 || testTuningInfo.Device.Id == deviceId)
                    {
                        channelIds.Add (channel.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first enabled device group in enumeration order. Having none is an error,
        /// with m_lastError set, and deviceGroup stays null.
        /// </summary>
        private bool GetFirstEnabledDeviceGroup(out DeviceGroup deviceGroup)
        {
            DeviceGroups deviceGroups = null;
            deviceGroup = null;
            try
            {
                deviceGroups = new DeviceGroups(this.m_objectStore);
                foreach (DeviceGroup testDeviceGroup in deviceGroups)
                {
                    if (testDeviceGroup.IsEnabled)
                    {
                        deviceGroup = testDeviceGroup;
                        break;
                    }
                }

                if (deviceGroup == null)
                {
                    m_lastError = "No enabled device groups found";
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one GuideChannel per merged channel that is in a lineup and has at least one
        /// tuning info. It always returns true: on an exception the channels gathered so far are
        /// returned and m_lastError holds the exception.
        /// </summary>
        public override bool GetGuideChannels(out List<GuideChannel> guideChannels)
        {
            guideChannels = new List<GuideChannel> ();

            try
            {
                foreach (MergedChannel mergedChannel in new Microsoft.MediaCenter.Guide.MergedChannels(this.m_objectStore))
                {
                    // Merged channels removed by DeleteChannel have no lineup and are skipped
                    // here, so deleted entries never reach the caller.
                    if (mergedChannel.Lineup != null && mergedChannel.TuningInfos != null && mergedChannel.TuningInfos.First != null)
                    {
                        GuideChannel guideChannel = new GuideChannel ();
                        guideChannel.Id = mergedChannel.Id;
                        guideChannel.GuideListingSourceChannelId = mergedChannel.PrimaryChannel.Id;

                        guideChannel.CallSign = mergedChannel.CallSign;
                        guideChannel.Number = mergedChannel.Number;
                        guideChannel.SubNumber = mergedChannel.SubNumber;
                        // The friendly number appends ".sub" only when the sub-number is above
                        // zero, for example 5 and 2 give "5.2", and 5 and 0 give "5".
                        guideChannel.FriendlyNumber = mergedChannel.Number.ToString ();
                        if (mergedChannel.SubNumber > 0)
                        {
                            guideChannel.FriendlyNumber += "." + mergedChannel.SubNumber;
                        }

                        guideChannel.OriginalNumber = mergedChannel.OriginalNumber;
                        guideChannel.OriginalSubNumber = mergedChannel.OriginalSubNumber;
                        guideChannel.OriginalFriendlyNumber = mergedChannel.OriginalNumber.ToString ();
                        if (mergedChannel.OriginalSubNumber > 0)
                        {
                            guideChannel.OriginalFriendlyNumber += "." + mergedChannel.OriginalSubNumber;
                        }

                        // Same visibility rules as the V and H markers in the export.
                        guideChannel.IsVisible = IsChannelVisible (mergedChannel);

                        // Tuning infos are grouped by device id, so each device maps to the list
                        // of ways it can tune this guide channel.
                        guideChannel.ChannelTuningInfos = new Dictionary<long, List<ChannelTuningInfo>> ();
                        if (mergedChannel.TuningInfos != null)
                        {
                            foreach (TuningInfo channelTuningInfo in mergedChannel.TuningInfos)
                            {
                                ChannelTuningInfo tuning = new ChannelTuningInfo ();
                                if (channelTuningInfo is DvbTuningInfo)
                                {
                                    tuning.IsDvb = true;
                                    if (channelTuningInfo.Device.LowNoiseBlocks != null && channelTuningInfo.Device.LowNoiseBlocks.First != null && channelTuningInfo.Device.LowNoiseBlocks.First.Satellite != null)
                                    {
                                        tuning.SatelliteName = channelTuningInfo.Device.LowNoiseBlocks.First.Satellite.Name;
                                    }
                                    else
                                    {
                                        tuning.SatelliteName = string.Empty;
                                    }

                                    tuning.Frequency = (uint) ((DvbTuningInfo) channelTuningInfo).Frequency;
                                    tuning.Tsid = (ushort) ((DvbTuningInfo) channelTuningInfo).Tsid;
                                    tuning.Nid = (ushort) ((DvbTuningInfo) channelTuningInfo).Nid;
                                    tuning.Onid = (ushort) ((DvbTuningInfo) channelTuningInfo).Onid;
                                    tuning.Sid = (ushort) ((DvbTuningInfo) channelTuningInfo).Sid;
                                }
                                else
                                {
                                    tuning.IsDvb = false;
                                }

                                // Tuning infos without a device keep the DeviceId that the new
                                // ChannelTuningInfo already holds, and are grouped under that key.
                                if (channelTuningInfo.Device != null)
                                {
                                    tuning.DeviceId = channelTuningInfo.Device.Id;
                                }

                                if (! guideChannel.ChannelTuningInfos.ContainsKey (tuning.DeviceId))
                                {
                                    guideChannel.ChannelTuningInfos[tuning.DeviceId] = new List<ChannelTuningInfo> ();
                                }
                                guideChannel.ChannelTuningInfos[tuning.DeviceId].Add (tuning);
                            }
                        }

                        Microsoft.MediaCenter.Guide.Channel originalChannel;
                        // When the primary is a Wmis listing channel, the original call sign is
                        // taken from the representative secondary channel, which is the physical
                        // one. Otherwise it is taken from the primary.
                        if (mergedChannel.PrimaryChannel != null && mergedChannel.PrimaryChannel.ChannelType == ChannelType.Wmis)
                        {
                            originalChannel = mergedChannel.GetRepresentativeSecondaryChannel (ChannelPromotion.All, mergedChannel.SecondaryChannels);
                        }
                        else if (mergedChannel.PrimaryChannel != null)
                        {
                            originalChannel = mergedChannel.PrimaryChannel;
                        }
                        else
                        {
                            originalChannel = null;
                        }

                        guideChannel.OriginalCallSign = originalChannel == null ? null : originalChannel.CallSign;
                        // Without a service the id is 0 and AudioOnly is false.
                        guideChannel.ServiceId = mergedChannel.Service == null ? 0 : mergedChannel.Service.Id;
                        guideChannel.AudioOnly = mergedChannel.Service != null && mergedChannel.Service.ServiceType == (byte) ServiceType.Radio;
                        // TraditionalOnly entries are reported as hidden and as not allowing
                        // listing changes. This matches SetGuideChannelListings, which returns at
                        // once for that type.
                        guideChannel.IsGuideListingsChangable = (mergedChannel.ChannelType != ChannelType.TraditionalOnly);
                        guideChannel.IsHiddenFromUser = (mergedChannel.ChannelType == ChannelType.TraditionalOnly);

                        guideChannels.Add (guideChannel);
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();

                // The list collected so far is returned, the caller is able to deal with an empty one
            }

            // Reached after an exception as well, so the true result does not show a failure; the
            // caller has to check GetLastError for that.
            return true;
        }

        /// <summary>
        /// Returns the latest failure text, or null if no failure has happened yet. Successful
        /// calls leave it unchanged.
        /// </summary>
        public override string GetLastError()
        {
            return m_lastError;
        }

        /// <summary>
        /// The merged lineup of the first enabled device group, or null when there is none. In that
        /// case GetFirstEnabledDeviceGroup has already set m_lastError.
        /// </summary>
        private MergedLineup GetMasterLineup()
        {
            DeviceGroup wmisDeviceGroup;

            if (! GetFirstEnabledDeviceGroup (out wmisDeviceGroup))
            {
                return null;
            }

            return wmisDeviceGroup.Lineup;
        }

        /// <summary>
        /// Resolves any channel id to its merged channel. A merged channel id returns itself;
        /// otherwise the channel's primary and then secondary references are searched. With
        /// bIncludeDeleteMergedChannels false, merged channels without a lineup are ignored. Null
        /// is returned with m_lastError set when nothing fits.
        /// </summary>
        private MergedChannel GetMergedChannel(long channelId, bool bIncludeDeleteMergedChannels)
        {
            Microsoft.MediaCenter.Guide.Channel channel;
            MergedChannel retval = null;

            try
            {
                channel = GetStoredObject<Microsoft.MediaCenter.Guide.Channel> (channelId);
                if (channel == null)
                {
                    m_lastError = "Channel id " + channelId.ToString ("X") + " was not found in the database";
                    return null;
                }

                // This case returns even if the merged channel has no lineup, regardless of
                // bIncludeDeleteMergedChannels.
                if (channel is MergedChannel)
                {
                    retval = (MergedChannel) channel;
                    return retval;
                }

                // Primary references are tried first, so a channel that is primary in one merged
                // channel and secondary in another resolves to the first one.
                if (retval == null && channel.ReferencingPrimaryChannels != null)
                {
                    foreach (MergedChannel testMergedChannel in channel.ReferencingPrimaryChannels)
                    {
                        // A merged channel that is not in a lineup counts only when the caller
                        // asked for deleted ones.
                        if (bIncludeDeleteMergedChannels || testMergedChannel.Lineup != null)
                        {
                            retval = testMergedChannel;
                            break;
                        }
                    }
                }

                // Secondary references are used only when no primary reference qualified.
                if (retval == null && channel.ReferencingSecondaryChannels != null)
                {
                    foreach (MergedChannel testMergedChannel in channel.ReferencingSecondaryChannels)
                    {
                        if (bIncludeDeleteMergedChannels || testMergedChannel.Lineup != null)
                        {
                            retval = testMergedChannel;
                            break;
                        }
                    }
                }

                if (retval == null)
                {
                    m_lastError = "Channel id " + channelId.ToString ("X") + " does not have an associated merged channel";
                    return null;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                retval = null;
            }

            return retval;
        }

        /// <summary>
        /// Reads an instance field through reflection, public or non-public. A missing field also
        /// returns null, so it cannot be told apart from a field that holds null.
        /// </summary>
        private object GetPrivateFieldValue(object o, Type oType, string fieldName)
        {
            FieldInfo fieldInfo = oType.GetField (fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            return fieldInfo == null ? null : fieldInfo.GetValue (o);
        }

        /// <summary>
        /// Fetches an object by id and returns it only if it is a T; otherwise it returns
        /// default(T), which is null for the reference types used here. Errors from the store
        /// indexer, such as an unknown id, are swallowed.
        /// </summary>
        public T GetStoredObject<T>(long objectId)
        {
            StoredObject temp = null;
            T retval = default(T);

            try
            {
                // Failures are ignored, so temp stays null and the type test below fails.
                temp = this.m_objectStore[objectId];
            }
            catch (Exception)
            {
                // ignore
            }

            // A null temp fails the is test, as does an object of another type. The double cast
            // through object lets the generic T accept a StoredObject.
            if (temp is T)
            {
                retval = (T) (object) temp;
            }

            return retval;
        }

        /// <summary>
        /// Lists the devices of the first enabled device group, mapping each tuning space name and
        /// tuning space type to the add-in's enums. No enabled group gives success with an empty
        /// list.
        /// </summary>
        public override bool GetTuners(out List<Tuner> tuners)
        {
            DeviceGroup enabledDeviceGroup = null;

            tuners = new List<Tuner> ();

            try
            {
                // Unlike GetWmisLineups, a missing enabled group is not an error here, though
                // m_lastError has been set by the call.
                if (! GetFirstEnabledDeviceGroup (out enabledDeviceGroup))
                {
                    return true;
                }

                foreach (Device device in enabledDeviceGroup.Devices)
                {
                    Tuner tuner = new Tuner ();
                    tuner.Id = device.Id;
                    tuner.Name = device.Name;
                    tuner.TuningSpaceName = device.DeviceType.TuningSpaceName;
                    // Names not listed fall to Unknown, while the raw name stays in
                    // TuningSpaceName.
                    switch (device.DeviceType.TuningSpaceName)
                    {
                    case "Antenna":
                        tuner.TuningSpace = TuningSpace.Antenna;
                        break;

                    case "Cable":
                        tuner.TuningSpace = TuningSpace.Cable;
                        break;

                    case "FM Radio":
                        tuner.TuningSpace = TuningSpace.FMRadio;
                        break;

                    case "ATSC":
                        tuner.TuningSpace = TuningSpace.ATSC;
                        break;

                    case "ATSCCable":
                        tuner.TuningSpace = TuningSpace.ATSCCable;
                        break;

                    case "AuxIn1":
                        tuner.TuningSpace = TuningSpace.AuxIn1;
                        break;

                    case "ClearQAM":
                        tuner.TuningSpace = TuningSpace.ClearQAM;
                        break;

                    case "Digital Cable":
                        tuner.TuningSpace = TuningSpace.DigitalCable;
                        break;

                    case "DVB-C":
                        tuner.TuningSpace = TuningSpace.DVBC;
                        break;

                    case "DVB-S":
                        tuner.TuningSpace = TuningSpace.DVBS;
                        break;

                    case "DVB-T":
                        tuner.TuningSpace = TuningSpace.DVBT;
                        break;

                    // One tuning space is named by a braced identifier instead of a readable name.
                    // It maps to GenericSTB, and the reported name is replaced with "Generic STB".
                    case "{adb10da8-5286-4318-9ccb-cbedc854f0dc}":
                        tuner.TuningSpace = TuningSpace.GenericSTB;
                        tuner.TuningSpaceName = "Generic STB";
                        break;

                    case "ISDB-C":
                        tuner.TuningSpace = TuningSpace.ISDBC;
                        break;

                    case "ISDB-S":
                        tuner.TuningSpace = TuningSpace.ISDBS;
                        break;

                    case "ISDB-T":
                        tuner.TuningSpace = TuningSpace.ISDBT;
                        break;

                    default:
                        tuner.TuningSpace = TuningSpace.Unknown;
                        break;
                    }

                    // Checks run from most to least specific: ATSC, analog, digital cable, DVB-S,
                    // then any other DVB tuning space. The first check that matches sets the
                    // family.
                    if (TuningSpaces.IsAtsc (device.DeviceType.TuningSpace))
                    {
                        tuner.TuningSpaceFamily = TuningSpaceFamily.ATSC;
                    }
                    else if (TuningSpaces.IsAnalogTV(device.DeviceType.TuningSpace))
                    {
                        tuner.TuningSpaceFamily = TuningSpaceFamily.AnalogTV;
                    }
                    else if (TuningSpaces.IsDigitalCable (device.DeviceType.TuningSpace))
                    {
                        tuner.TuningSpaceFamily = TuningSpaceFamily.DigiCableTV;
                    }
                    else if (device.DeviceType.TuningSpace is DVBSTuningSpace)
                    {
                        // The DVBSTuningSpace test comes before the DVBTuningSpace test, so a
                        // DVB-S space is reported as DVBS even if it also matches the broader
                        // type. Any other DVBTuningSpace is reported with the DVBT family.
                        tuner.TuningSpaceFamily = TuningSpaceFamily.DVBS;
                    }
                    else if (device.DeviceType.TuningSpace is DVBTuningSpace)
                    {
                        tuner.TuningSpaceFamily = TuningSpaceFamily.DVBT;
                    }
                    else
                    {
                        tuner.TuningSpaceFamily = TuningSpaceFamily.Unknown;
                    }

                    tuners.Add (tuner);
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists the lineups of the active region, optionally with their channels. The region comes
        /// from the enabled group's private activeRegion field, or else from the region whose
        /// country matches the group's first device. No enabled group or no region is an error.
        /// </summary>
        public override bool GetWmisLineups(out List<WmisLineup> wmisLineups, bool bIncludeWmisChannels)
        {
            DeviceGroup enabledDeviceGroup = null;
            Region activeRegion = null;

            wmisLineups = new List<WmisLineup> ();

            try
            {
                if (! GetFirstEnabledDeviceGroup (out enabledDeviceGroup))
                {
                    return false;
                }

                // Read through reflection; null means either the field is missing or it holds no
                // region, and both fall back to the country match.
                object oActiveRegion = GetPrivateFieldValue (enabledDeviceGroup, enabledDeviceGroup.GetType(), "activeRegion");
                if (oActiveRegion != null)
                {
                    activeRegion = (Region) oActiveRegion;
                }
                else if (enabledDeviceGroup.Devices != null && enabledDeviceGroup.Devices.First != null)
                {
                    // Country is compared to the first device's CountryCode without regard to case
                    // in the current culture, and the first matching region wins.
                    Regions regions = new Regions (this.m_objectStore);
                    foreach (Region testRegion in regions)
                    {
                        if (testRegion.Country.Equals (enabledDeviceGroup.Devices.First.CountryCode, StringComparison.CurrentCultureIgnoreCase))
                        {
                            activeRegion = testRegion;
                            break;
                        }
                    }
                }

                if (activeRegion == null)
                {
                    m_lastError = "No active region found";
                    return false;
                }

                // A region without lineups gives success with an empty list.
                if (activeRegion.Lineups == null)
                {
                    return true;
                }

                foreach (Microsoft.MediaCenter.Guide.Lineup lineup in activeRegion.Lineups)
                {
                    WmisLineup wmisLineup = new WmisLineup ();
                    wmisLineup.Id = lineup.Id;
                    wmisLineup.Name = lineup.Name;
                    wmisLineups.Add (wmisLineup);

                    wmisLineup.WmisChannels = new Dictionary<long, WmisChannel> ();

                    // WmisChannels is always created, but filled only when channels were asked
                    // for.
                    if (bIncludeWmisChannels)
                    {
                        foreach (Microsoft.MediaCenter.Guide.Channel channel in lineup.UncachedChannels)
                        {
                            // Only channels with a service are listed, since their name and
                            // audio-only flag come from the service.
                            if (channel.Service != null)
                            {
                                WmisChannel wmisChannel = new WmisChannel ();
                                wmisChannel.Id = channel.Id;
                                wmisChannel.CallSign = channel.CallSign;
                                wmisChannel.Number = channel.Number;
                                wmisChannel.SubNumber = channel.SubNumber;
                                wmisChannel.FriendlyNumber = channel.Number.ToString ();
                                if (channel.SubNumber > 0)
                                {
                                    wmisChannel.FriendlyNumber += "." + channel.SubNumber;
                                }
                                wmisChannel.Name = channel.Service.Name;
                                wmisChannel.AudioOnly = (channel.Service.ServiceType == (byte) ServiceType.Radio);
                                // Reads the first UId. A channel without UIds makes First null,
                                // the read throws, and the whole call returns false.
                                wmisChannel.UId = channel.UIds.First.IdValue;
                                wmisLineup.WmisChannels[wmisChannel.Id] = wmisChannel;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies rules in order, and the first that fits decides. No lineup means hidden.
        /// Suggested-blocked with Low number priority is hidden. ForceBlocked and DefaultBlocked
        /// are hidden. DefaultVisible is visible unless suggested-blocked. Any other state, such as
        /// ForceVisible, is visible.
        /// </summary>
        public bool IsChannelVisible(Microsoft.MediaCenter.Guide.Channel channel)
        {
            if (channel.Lineup == null)
            {
                return false;
            }
            
            // This rule wins even over ForceVisible, so a suggested-blocked, low-priority channel
            // stays hidden after SetGuideChannelVisible(true).
            if (channel.IsSuggestedBlocked && channel.ChannelNumberPriority == ChannelNumberPriority.Low)
            {
                return false;
            }
            
            if (channel.UserBlockedState == UserBlockedState.ForceBlocked)
            {
                return false;
            }
            
            if (channel.UserBlockedState == UserBlockedState.DefaultBlocked)
            {
                return false;
            }
            
            // For example, a DefaultVisible channel that is suggested-blocked with normal priority
            // is hidden here, while one that is not suggested-blocked is visible.
            if (channel.UserBlockedState == UserBlockedState.DefaultVisible)
            {
                return !channel.IsSuggestedBlocked;
            }

            // Reached for ForceVisible and any other state not handled above.
            return true;
        }

        /// <summary>
        /// Reads back a key made by CreateChannelMatchName, in the same field order. False with all
        /// outputs zero when the pattern is absent.
        /// </summary>
        protected bool ParseChannelMatchName(string matchName, out long positionEast, out ushort nid, out ushort tsid, out ushort sid, out uint carrierFrequency)
        {
            positionEast = 0;
            carrierFrequency = 0;
            nid = 0;
            tsid = 0;
            sid = 0;

            // The pattern is not anchored, so it also matches inside a longer string. A null
            // matchName throws, since nothing here catches.
            Match m = Regex.Match (matchName, @"DVBS:(?<POS_EAST>\d+):(?<FREQ>\d+):(?<NID>\d+):(?<TSID>\d+):(?<SID>\d+)");
            if (! m.Success)
            {
                return false;
            }

            // Parse throws on values that fit the pattern but not the type, for example an nid of
            // 70000 overflows ushort. No catch is present, so the exception reaches the caller.
            positionEast = long.Parse (m.Groups["POS_EAST"].Value);
            carrierFrequency = uint.Parse (m.Groups["FREQ"].Value);
            nid = ushort.Parse (m.Groups["NID"].Value);
            tsid = ushort.Parse (m.Groups["TSID"].Value);
            sid = ushort.Parse (m.Groups["SID"].Value);

            return true;
        }

        /// <summary>
        /// Turns the tune request into the byte array that CreateChannel stores on its
        /// DvbTuningInfo with SerializationFormat.Binary. ToArray copies only the bytes written.
        /// </summary>
        private static byte[] SerializeTuneRequest(TuneRequest tuneRequest)
        {
            using (MemoryStream memoryStream = new MemoryStream ())
            {
                new BinaryFormatter ().Serialize (memoryStream, tuneRequest);
                return memoryStream.ToArray ();
            }
        }

        /// <summary>
        /// Turns periodic and in-band scanning on or off for one device's scan config, then saves
        /// the config and the device. The merge policy is set to Additive in both cases.
        /// </summary>
        public override bool SetBackgroundScanningConfig(long deviceId, bool bEnabled, int scanIntervalSeconds)
        {
            try
            {
                Device device = GetStoredObject<Device> (deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString ("X") + " was not found in database";
                    return false;
                }

                // Additive is set whether scanning is being enabled or disabled.
                device.ScanDeviceConfig.ScanMergePolicy = ScanMergePolicy.Additive;
                if (bEnabled)
                {
                    // The parasitic, periodic and user-run scans all get the same three options,
                    // and the interval is taken as given without range checks.
                    device.ScanDeviceConfig.ParasiticScanOptions = InbandLoaderOptions.CleanProgramEvents | InbandLoaderOptions.CleanSourceEvents | 
                        InbandLoaderOptions.UpdateChannelTitles;
                    device.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.CleanProgramEvents | InbandLoaderOptions.CleanSourceEvents | 
                        InbandLoaderOptions.UpdateChannelTitles;
                    device.ScanDeviceConfig.UserRunScanOptions = InbandLoaderOptions.CleanProgramEvents | InbandLoaderOptions.CleanSourceEvents | 
                        InbandLoaderOptions.UpdateChannelTitles;
                    device.ScanDeviceConfig.PeriodicScanIntervalSeconds = scanIntervalSeconds;
                    device.ScanDeviceConfig.ScanMode = ScanMode.FullMinGuide;
                }
                else
                {
                    // Disabling clears all options and selects InterlaceNone, which
                    // GetBackgroundScanningConfig reads as disabled.
                    device.ScanDeviceConfig.ParasiticScanOptions = InbandLoaderOptions.None;
                    device.ScanDeviceConfig.PeriodicScanOptions = InbandLoaderOptions.None;
                    device.ScanDeviceConfig.UserRunScanOptions = InbandLoaderOptions.None;
                    device.ScanDeviceConfig.PeriodicScanIntervalSeconds = 15552000; // 180 days
                    device.ScanDeviceConfig.ScanMode = ScanMode.InterlaceNone;
                }

                // The config is saved before the device that refers to it.
                device.ScanDeviceConfig.Update ();
                device.Update ();
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a non-public instance field through reflection. The field must be declared on
        /// oType itself or be a non-private field that it inherits; private fields of base classes
        /// are not found. A missing field returns false with m_lastError naming the field and type.
        /// </summary>
        private bool SetPrivateFieldValue(object o, Type oType, string fieldName, object value)
        {
            FieldInfo fieldInfo = oType.GetField (fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (fieldInfo == null)
            {
                m_lastError = "Field '" + fieldName + "' was not found for object type '" + oType.Name + "'.";
                return false;
            }

            fieldInfo.SetValue (o, value);

            return true;
        }

        /// <summary>
        /// Attaches listings from a WMIS channel to a guide channel, or clears them when
        /// wmisChannelId is 0 or below. The call sign is kept when asked, and the blocking state
        /// always is. A TraditionalOnly guide channel is left unchanged and true is returned.
        /// </summary>
        public override bool SetGuideChannelListings(long guideChannelId, long wmisChannelId, bool bKeepCurrentGuideChannelCallSign)
        {
            try
            {
                MergedChannel guideChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (guideChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                Microsoft.MediaCenter.Guide.Channel wmisChannel;
                // Ids of 0 and below mean no listings, which is how DeleteGuideChannel clears
                // them.
                if (wmisChannelId > 0)
                {
                    wmisChannel = GetStoredObject<Microsoft.MediaCenter.Guide.Channel> (wmisChannelId);
                    if (wmisChannel == null)
                    {
                        m_lastError = "WMIS Channel id " + wmisChannelId.ToString ("X") + " was not found in database";
                        return false;
                    }
                }
                else
                {
                    wmisChannel = null;
                }

                if (guideChannel.ChannelType == ChannelType.TraditionalOnly)
                {
                    // Return immediately, because it seems that assinging a non-null wmisChannel to a merged channel with
                    // channel type TraditionalOnly (meaning a hidden listing) causes MCE to unhide, which we don't want!
                    return true;
                }

                // The call sign and blocking state are saved before AddChannelListings and
                // Refresh, because they are put back afterwards.
                string callSign = guideChannel.CallSign;
                UserBlockedState userBlockedState = guideChannel.UserBlockedState;
                guideChannel.AddChannelListings (wmisChannel);
                guideChannel.Refresh (true);

                if (bKeepCurrentGuideChannelCallSign)
                {
                    guideChannel.CallSign = callSign;
                }

                // The saved blocking state replaces whatever the listing change left, so a user's
                // hide or show choice survives a listing change.
                guideChannel.UserBlockedState = userBlockedState;
                guideChannel.Update ();

                // A guide channel without a lineup is saved but not announced.
                if (guideChannel.Lineup != null)
                {
                    guideChannel.Lineup.NotifyChannelUpdated (guideChannel);
                    guideChannel.Lineup.RaiseLineupUpdatedEvent ();
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the displayed call sign of a guide channel and announces the change when the
        /// channel is in a lineup. The original call sign that GetGuideChannels reports is
        /// unchanged.
        /// </summary>
        public override bool SetGuideChannelCallSign(long guideChannelId, string callSign)
        {
            try
            {
                MergedChannel guideChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (guideChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                guideChannel.CallSign = callSign;
                guideChannel.Update ();

                if (guideChannel.Lineup != null)
                {
                    guideChannel.Lineup.NotifyChannelUpdated (guideChannel);
                    guideChannel.Lineup.RaiseLineupUpdatedEvent ();
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Changes only the current number; OriginalNumber and OriginalSubNumber keep the values
        /// set at creation, so GetGuideChannels can still report both.
        /// </summary>
        public override bool SetGuideChannelNumber(long guideChannelId, int number, int subNumber)
        {
            try
            {
                MergedChannel guideChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (guideChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                guideChannel.Number = number;
                guideChannel.SubNumber = subNumber;
                guideChannel.Update ();

                if (guideChannel.Lineup != null)
                {
                    guideChannel.Lineup.NotifyChannelUpdated (guideChannel);
                    guideChannel.Lineup.RaiseLineupUpdatedEvent ();
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Forces a guide channel shown or hidden through ForceVisible or ForceBlocked. This
        /// overrides the default states that IsChannelVisible otherwise uses.
        /// </summary>
        public override bool SetGuideChannelVisible(long guideChannelId, bool bVisible)
        {
            try
            {
                MergedChannel guideChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (guideChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in database";
                    return false;
                }

                guideChannel.UserBlockedState = bVisible ? UserBlockedState.ForceVisible : UserBlockedState.ForceBlocked;
                // A hidden TraditionalOnly entry becomes Broadcast. From then on it also accepts
                // listing changes, because SetGuideChannelListings and GetGuideChannels test for
                // that type.
                if (guideChannel.ChannelType == ChannelType.TraditionalOnly)
                {
                    guideChannel.ChannelType = ChannelType.Broadcast;
                }
                guideChannel.Update ();

                if (guideChannel.Lineup != null)
                {
                    guideChannel.Lineup.NotifyChannelUpdated (guideChannel);
                    guideChannel.Lineup.RaiseLineupUpdatedEvent ();
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Subscribes a device to a WMIS lineup and links lineups to the main merged lineup. The
        /// device's WMIS lineups get it as primary provider and its scanned lineup gets it as
        /// secondary provider. The main lineup is then fully merged.
        /// </summary>
        public override bool SubscribeToLineup(long deviceId, long lineupId)
        {
            try
            {
                DeviceGroups deviceGroups = new DeviceGroups (this.m_objectStore);
                DeviceGroup enabledDeviceGroup = null;
                // The loop has no break, so the last enabled group is used, as in FindDevice.
                foreach (DeviceGroup testDeviceGroup in deviceGroups)
                {
                    if (testDeviceGroup.IsEnabled)
                    {
                        enabledDeviceGroup = testDeviceGroup;
                    }
                }

                if (enabledDeviceGroup == null)
                {
                    m_lastError = "No enabled device groups found";
                    return false;
                }

                MergedLineup mainLineup = enabledDeviceGroup.Lineup;

                Device device = GetStoredObject<Device> (deviceId);
                if (device == null)
                {
                    m_lastError = "Device id " + deviceId.ToString ("X") + " was not found in database";
                    return false;
                }

                Microsoft.MediaCenter.Guide.Lineup wmisLineup = GetStoredObject<Microsoft.MediaCenter.Guide.Lineup> (lineupId);
                if (wmisLineup == null)
                {
                    m_lastError = "Lineup id " + lineupId.ToString ("X") + " was not found in database";
                    return false;
                }

                // The subscription comes first, so the WMIS lineups loop below also includes the
                // new lineup.
                device.SubscribeToWmisLineup (wmisLineup);

                if (device.WmisLineups != null)
                {
                    // Each change goes through the lineup's Update with a delegate, which runs the
                    // assignment as part of that update.
                    foreach (Microsoft.MediaCenter.Guide.Lineup testWmisLineup in device.WmisLineups)
                    {
                        UpdateDelegate updateDelegate = new UpdateDelegate (
                            delegate { testWmisLineup.PrimaryProvider = mainLineup; });
                        testWmisLineup.Update (updateDelegate);
                    }
                }

                // A device without a scanned lineup skips only the secondary-provider link.
                if (device.ScannedLineup != null)
                {
                    UpdateDelegate updateDelegate = new UpdateDelegate (
                        delegate { device.ScannedLineup.SecondaryProvider = mainLineup; });
                    device.ScannedLineup.Update (updateDelegate);
                }

                device.Update ();

                if (mainLineup != null)
                {
                    // FullMerge(false) runs last, after all links are saved, and only when the
                    // group has a merged lineup.
                    mainLineup.FullMerge (false);
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hands the channel list to the helper built in the constructor. On failure the helper's
        /// own error text replaces m_lastError.
        /// </summary>
        public override bool SynchronizeDvbLinkTuner (long tunerId, string satelliteName, List<DvbLinkChannel> channels)
        {
            bool retbool = this.m_dvbLinkTvSetup.Synchronize (tunerId, satelliteName, channels);
            if (! retbool)
            {
                m_lastError = this.m_dvbLinkTvSetup.GetLastError ();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits every force-included channel back out of a guide channel through
        /// ExtractCombinedChannel. The list is copied first, because each extraction removes the
        /// channel from ForceIncludeChannels.
        /// </summary>
        public override bool UncombineGuideChannel(long guideChannelId)
        {
            try
            {
                MergedChannel guideChannel = GetStoredObject<MergedChannel> (guideChannelId);
                if (guideChannel == null)
                {
                    m_lastError = "Merged Channel id " + guideChannelId.ToString ("X") + " was not found in the database";
                    return false;
                }

                // Snapshot of the list, so the loop below does not enumerate a collection that it
                // changes.
                List<Microsoft.MediaCenter.Guide.Channel> listOfForceIncludedChannels = new List<Microsoft.MediaCenter.Guide.Channel> ();

                foreach (Microsoft.MediaCenter.Guide.Channel channel in guideChannel.ForceIncludeChannels)
                {
                    listOfForceIncludedChannels.Add (channel);
                }

                foreach (Microsoft.MediaCenter.Guide.Channel channel in listOfForceIncludedChannels)
                {
                    // Stops at the first failure; channels already extracted stay split.
                    if (! ExtractCombinedChannel (guideChannel, channel))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same behavior as CreateChannel, which updates a channel it finds by device and
        /// frequency. The out value is the merged guide channel id, not the physical channel id.
        /// </summary>
        public bool UpdateChannel(string callSign, int number, int subNumber, long deviceId, long lineupId, long satelliteId,
            uint frequency, ushort tsid, ushort nid, ushort onid, ushort sid, long serviceId, Dictionary<uint, Dictionary<long, Microsoft.MediaCenter.Guide.Channel>> findChannelCache, 
            out long channelId)
        {
            return CreateChannel(callSign, number, subNumber, deviceId, lineupId, satelliteId, frequency, 
                tsid, nid, onid, sid, serviceId, findChannelCache, out channelId);
        }

        private void WriteLog(string text)
        {
        }
        #endregion

        /// <summary>
        /// Type byte values that CreateService writes into Service.ServiceType and that other
        /// methods compare against. Any other byte is treated as neither.
        /// </summary>
        [Serializable]
        private enum ServiceType : int
        {
            Tv = 1,
            Radio = 2,
        }
    }
}
