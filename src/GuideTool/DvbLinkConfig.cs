/*
 * Connects the add-in to the DVBLink server. It reads the DVBLink install folder from the
 * registry, loads MCConfigProvider.dll from that folder, and answers device and channel queries
 * through P/Invoke calls into that library. It also has a registry-only path that builds device
 * lists without the library. Initialize loads the library by full path and checks that a channel
 * configuration comes back, and CleanupSystem frees the library again. The library handle and the
 * last error text are shared instance state: a method that fails returns false and leaves a
 * message that GetLastError returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using GuideToolAddin.Proxy;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace GuideToolAddin
{
    public class DvbLinkConfig : DvbLinkConfigBase
    {
        /// <summary>
        /// Full key names including the hive, as Registry.GetValue needs them; the Wow6432Node form
        /// is tried first and the plain form is the fallback.
        /// </summary>
        private const string RKEY_DVB_LINK_X64 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\DVBLogic\\DVBLink2\\";
        private const string RKEY_DVB_LINK_X86 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\DVBLogic\\DVBLink2\\";

        /// <summary>
        /// The same keys without the hive, for Registry.LocalMachine.OpenSubKey, again tried in
        /// Wow6432Node-then-plain order.
        /// </summary>
        private const string RKEY_DVB_LINK_X64_PATH_ONLY = "SOFTWARE\\Wow6432Node\\DVBLogic\\DVBLink2\\";
        private const string RKEY_DVB_LINK_X86_PATH_ONLY = "SOFTWARE\\DVBLogic\\DVBLink2\\";

        private const string RKEY_DVB_LINK_VALUE_INSTALL_PATH = "Install Path";
        private const string MC_CONFIG_PROVIDER_DLL_NAME = "MCConfigProvider.dll";

        /// <summary>
        /// Module handle returned by LoadLibrary, with IntPtr.Zero meaning not loaded.
        /// LoadMCConfigProviderDll therefore loads the library at most once, and CleanupSystem
        /// frees it only when it is held.
        /// </summary>
        private IntPtr m_hLib;

        /// <summary>
        /// Text of the latest failure, returned by GetLastError. Only failures write to it, except
        /// when Initialize runs ReadConfig, whose out parameter resets it to empty first.
        /// </summary>
        private string m_lastError = string.Empty;

        /// <summary>
        /// The entry points below name only the DLL file; once LoadMCConfigProviderDll has loaded
        /// that file by full path, calls bind to the module already in the process.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 Update();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getSatelliteName(int nTuner, StringBuilder namebuf, int buf_size);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getAliveSatelliteName(int nTuner, StringBuilder namebuf, int buf_size);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getChannelCount(int nSatOrder);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getChannelName(int nSatOrder, int intChOrder, StringBuilder namebuf, int buf_size);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getChannelNumber(int nSatOrder, int intChOrder);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getChannelType(int nSatOrder, int intChOrder);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getChannelFreq(int nSatOrder, int intChOrder);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getTunerCount();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getTunerName(int nTuner, StringBuilder tuner_namebuf, int buf_size);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getAliveTunerCount();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Unicode)]
        private static extern Int32 getAliveTunerName(int nTuner, StringBuilder tuner_namebuf, int buf_size);

        /// <summary>
        /// ReadConfig treats a negative result as a request to retry with a buffer of the size this
        /// call wrote back through buf_size.
        /// </summary>
        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern Int32 GetChannelConfiguration([MarshalAs(UnmanagedType.LPArray)] Byte[] config_string, ref Int32 buf_size);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern Int32 IsDefaultRecorder();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern Int32 IsEPGChannelDataNeeded();

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        private static extern Int32 SendEPGChannelData([MarshalAs(UnmanagedType.LPArray)] Byte[] services_str);

        [DllImport(MC_CONFIG_PROVIDER_DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern Int32 SetDefaultRecorder(Int32 reset);

        /// <summary>
        /// SetLastError is enabled so that Marshal.GetLastWin32Error can report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string sName);

        [DllImport("kernel32.dll")]
        private static extern int FreeLibrary(IntPtr h);

        /// <summary>
        /// Returns true when a library handle is held afterwards, loading the library only if none
        /// is held yet. Each failure leaves its own message in m_lastError: no install path, no
        /// file at the built path, a LoadLibrary error code, or an exception text.
        /// </summary>
        private bool LoadMCConfigProviderDll()
        {
            bool bRetVal;
            if(m_hLib != IntPtr.Zero)
            {
                bRetVal = true;
            }
            else
            {
                try
                {
                    // GetValue returns null when the key is missing, and the given default (also
                    // null) when the value is missing, so both cases fall through to the native
                    // key.
                    string path = (string)Microsoft.Win32.Registry.GetValue(RKEY_DVB_LINK_X64, RKEY_DVB_LINK_VALUE_INSTALL_PATH, null);
                    if ((path == null) || (path.Length == 0))
                    {
                        path = (string)Microsoft.Win32.Registry.GetValue(RKEY_DVB_LINK_X86, RKEY_DVB_LINK_VALUE_INSTALL_PATH, null);
                    }

                    if ((path == null) || (path.Length == 0))
                    {
                        m_lastError = "DVBLink installation path was not found in registry";
                        bRetVal = false;
                        goto RetPoint;
                    }

                    // Ensures exactly one separator before the file name: an install path of
                    // C:\DVBLink and one of C:\DVBLink\ both give C:\DVBLink\MCConfigProvider.dll.
                    if (path.EndsWith("\\") == false)
                    {
                        path += "\\";
                    }

                    path += MC_CONFIG_PROVIDER_DLL_NAME;

                    // Checked before loading, so a missing file gives a readable message instead
                    // of a loader error code.
                    if (File.Exists(path) == false)
                    {
                        m_lastError = "Library file '" + path + "' was not found. Please verify your DVBLink installation.";
                        bRetVal = false;
                        goto RetPoint;
                    }

                    m_hLib = LoadLibrary(path);
                    if (m_hLib == IntPtr.Zero)
                    {
                        // The Win32 error is written as eight hex digits, so an error of 200
                        // appears as 0x000000C8.
                        m_lastError = "Failed to load library file '" + path + "': 0x" + Marshal.GetLastWin32Error().ToString("X8");
                        bRetVal = false;
                        goto RetPoint;
                    }
                }
                catch (Exception ex)
                {
                    m_lastError = ex.ToString();
                    bRetVal = false;
                    goto RetPoint;
                }

                bRetVal = true;
            }

        RetPoint:
            return bRetVal;
        }

        /// <summary>
        /// Frees the library if it is loaded and always zeroes the handle, so a later Initialize
        /// loads it again from the registry path.
        /// </summary>
        public override void CleanupSystem()
        {
            if (m_hLib != IntPtr.Zero)
            {
                FreeLibrary(m_hLib);
            }
            m_hLib = IntPtr.Zero;
        }

        public override string GetLastError()
        {
            return m_lastError;
        }

        /// <summary>
        /// Returns the name of the first subkey under Sources whose Sinks subkey has a child named
        /// exactly deviceName (an ordinal, case-sensitive match). Returns an empty string when
        /// there is no match or Sources is missing. Each Sinks key is looked up under the
        /// Wow6432Node root first and the plain root second, whichever root Sources was opened
        /// from.
        /// </summary>
        private string GetSourceName(string deviceName)
        {
            RegistryKey sources, sourceSinks;
            string key;
            string sourceName = string.Empty;

            key = @"\Sources";
            sources = Registry.LocalMachine.OpenSubKey(RKEY_DVB_LINK_X64_PATH_ONLY + key, false);
            if (sources == null)
            {
                sources = Registry.LocalMachine.OpenSubKey(RKEY_DVB_LINK_X86_PATH_ONLY + key, false);
            }
            
            if (sources != null)
            {
                foreach (string sd in sources.GetSubKeyNames())
                {
                    key = @"\Sources\" + sd + @"\Sinks";
                    sourceSinks = Registry.LocalMachine.OpenSubKey(RKEY_DVB_LINK_X64_PATH_ONLY + key, false);
                    if (sourceSinks == null)
                    {
                        sourceSinks = Registry.LocalMachine.OpenSubKey(RKEY_DVB_LINK_X86_PATH_ONLY + key, false);
                    }

                    if (sourceSinks != null)
                    {
                        foreach (string sk in sourceSinks.GetSubKeyNames())
                        {
                            if (sk.Equals(deviceName))
                            {
                                sourceName = sd;
                                break;
                            }
                        }
                        sourceSinks.Close();
                        // The inner break leaves only the sink loop; this check ends the source
                        // loop at the first match.
                        if (sourceName.Length > 0)
                        {
                            break;
                        }
                    }
                }
                sources.Close();
            }
            return sourceName;
        }

        /// <summary>
        /// Succeeds only when the library loads and ReadConfig gets a positive result from it.
        /// ReadConfig writes its message straight into m_lastError through the out parameter.
        /// </summary>
        public override bool Initialize()
        {
            bool bRetVal;

            try
            {
                bRetVal = LoadMCConfigProviderDll();
                if (bRetVal == false)
                {
                    goto RetPoint;
                }

                bRetVal = ReadConfig(out m_lastError);
                if (bRetVal == false)
                {
                    bRetVal = false;
                    goto RetPoint;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }

            bRetVal = true;

        RetPoint:
            return bRetVal;
        }

        /// <summary>
        /// Collects the names of tuners the library reports as alive, reading indexes 0 to count-1
        /// into 1024-character buffers. A count of zero or less is not an error: it returns true
        /// with an empty list.
        /// </summary>
        public override bool GetDVBLinkActiveDeviceNames(out List<string> deviceNames)
        {
            deviceNames = new List<string>();
            bool bRetVal;

            try
            {
                Int32 count = getAliveTunerCount();
                if (count <= 0)
                {
                    bRetVal = true;
                    goto RetPoint;
                }

                for (Int32 index = 0; index < count; index++)
                {
                    StringBuilder sb = new StringBuilder(1024);
                    getAliveTunerName(index, sb, 1024);

                    deviceNames.Add(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }
            bRetVal = true;
        RetPoint:
            return bRetVal;
        }


        /// <summary>
        /// Finds the alive tuner whose name equals device.DeviceName and reads every channel for
        /// that alive-tuner index, which is passed as the nSatOrder argument. No alive tuners, or
        /// no name match, gives true with an empty list. Example: with alive tuners A and B and
        /// DeviceName B, the loop stops at index 1 and channels are read with index 1.
        /// </summary>
        public override bool GetDVBLinkChannels(DVBLinkDevice device, out List<DVBLinkChannel> channels)
        {
            channels = new List<DVBLinkChannel>();

            bool bRetVal;

            try
            {
                Int32 tunerCount = getAliveTunerCount();
                if (tunerCount <= 0)
                {
                    bRetVal = true;
                    goto RetPoint;
                }

                Int32 tunerIndex;
                for (tunerIndex = 0; tunerIndex < tunerCount; tunerIndex++)
                {
                    StringBuilder sb = new StringBuilder(1024);
                    getAliveTunerName(tunerIndex, sb, 1024);
                    string tunerName = sb.ToString();

                    if (device.DeviceName.Equals(tunerName) == true)
                    {
                        break;
                    }
                }

                // The loop runs all the way to tunerCount only when no name matched.
                if (tunerIndex == tunerCount)
                {
                    bRetVal = true;
                    goto RetPoint;
                }

                Int32 channelCount = getChannelCount(tunerIndex);
                for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
                {
                    DVBLinkChannel channel = new DVBLinkChannel();

                    StringBuilder sbChan = new StringBuilder(1024);
                    getChannelName(tunerIndex, channelIndex, sbChan, 1024);

                    channel.Name = sbChan.ToString();
                    // The cast to UInt32 is unchecked, so a non-negative native value keeps its
                    // number.
                    channel.Frequency =  (UInt32) getChannelFreq(tunerIndex, channelIndex);
                    channel.Number =  getChannelNumber(tunerIndex, channelIndex);
                    channel.Type = getChannelType(tunerIndex, channelIndex);

                    channels.Add(channel);
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }
            bRetVal = true;
            RetPoint:
            return bRetVal;
        }

        /// <summary>
        /// Lists every installed tuner, optionally keeping only those whose name appears among the
        /// alive tuner names. Unlike the alive-name lookup, zero installed tuners counts as a
        /// failure with a message. Source names come from the registry through GetSourceName.
        /// Satellite names come from the library, using the index in the full tuner list rather
        /// than the alive list.
        /// </summary>
        public override bool GetDVBLinkDevices(out List<DVBLinkDevice> devices, bool bActiveDevicesOnly)
        {
            devices = new List<DVBLinkDevice>();

            bool bRetVal;
            try
            {
                Int32 count = getTunerCount();
                if (count <= 0)
                {
                    m_lastError = "No DVBLink devices are installed";
                    bRetVal = false;
                    goto RetPoint;
                }

                List<string> deviceNames = new List<string>();
                // The alive names are fetched once, before the loop, and each tuner name is
                // matched against them by exact string comparison.
                if (bActiveDevicesOnly == true)
                {
                    bRetVal = GetDVBLinkActiveDeviceNames(out deviceNames);
                    if (bRetVal == false)
                    {
                        goto RetPoint;
                    }
                }

                for (int index = 0; index < count; index++)
                {
                    DVBLinkDevice device = new DVBLinkDevice();

                    StringBuilder sb = new StringBuilder(1024);
                    getTunerName(index, sb, 1024);
                    device.DeviceName = sb.ToString();

                    if (bActiveDevicesOnly == true)
                    {
                        bool found = false;

                        foreach (string deviceName in deviceNames)
                        {
                            if (device.DeviceName.Equals(deviceName))
                            {
                                found = true;
                                break;
                            }
                        }
                        
                        if (found == false)
                        {
                            continue;
                        }
                    }
                    
                    device.SourceName = GetSourceName(device.DeviceName);

                    sb = new StringBuilder(1024);
                    getSatelliteName(index, sb, 1024);
                    device.SatelliteName = sb.ToString();

                    devices.Add(device);
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }
            bRetVal = true;
        RetPoint:
            return bRetVal;
        }

        /// <summary>
        /// Builds the device list from the registry alone, without the library. Each Sinks subkey
        /// that has a SAT Name value becomes a device, and its source is the Sources subkey whose
        /// own Sinks lists that device first. Always returns true, with an empty list when the
        /// DVBLink keys or the Sinks key are missing.
        /// </summary>
        public override bool GetDVBLinkDevicesFromRegistry(out List<DVBLinkDevice> devices, bool bActiveDevicesOnly)
        {
            devices = new List<DVBLinkDevice>();

            string key;
            string rootPath = RKEY_DVB_LINK_X64_PATH_ONLY;
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootPath, false);
            if (rootKey == null)
            {
                rootPath = RKEY_DVB_LINK_X86_PATH_ONLY;
                rootKey = Registry.LocalMachine.OpenSubKey(rootPath, false);
            }

            if (rootKey != null)
            {
                Dictionary<string, string> deviceNamesToSatellites = new Dictionary<string, string>();

                key = rootPath + @"\Sinks";
                RegistryKey sinks = Registry.LocalMachine.OpenSubKey(key, false);
                if (sinks != null)
                {
                    foreach (string sk in sinks.GetSubKeyNames())
                    {
                        RegistryKey satInfo = Registry.LocalMachine.OpenSubKey(rootPath + @"\Sinks\" + sk, false);
                        if (satInfo != null)
                        {
                            string satName = (string)satInfo.GetValue("SAT Name", null);
                            if (satName != null)
                            {
                                deviceNamesToSatellites[sk] = satName;
                            }
                            satInfo.Close();
                        }
                    }

                    Dictionary<string, string> deviceNamesToSources = new Dictionary<string, string>();

                    RegistryKey sources = Registry.LocalMachine.OpenSubKey(rootPath + @"\Sources", false);
                    if (sources != null)
                    {
                        foreach (string sk in sources.GetSubKeyNames())
                        {
                            RegistryKey sourceInfo = Registry.LocalMachine.OpenSubKey(rootPath + @"\Sources\" + sk + @"\Sinks", false);
                            if (sourceInfo != null)
                            {
                                // Only the first child of each source's Sinks is mapped; when two
                                // sources list the same device first, the one enumerated later
                                // replaces the earlier entry.
                                if (sourceInfo.SubKeyCount >= 1)
                                {
                                    string deviceStr = sourceInfo.GetSubKeyNames()[0];
                                    deviceNamesToSources[deviceStr] = sk;
                                }
                                sourceInfo.Close();
                            }
                        }
                        sources.Close();
                    }

                    foreach (KeyValuePair<string, string> pair in deviceNamesToSatellites)
                    {
                        DVBLinkDevice device = new DVBLinkDevice();
                        device.DeviceName = pair.Key;
                        device.SatelliteName = pair.Value;
                        device.SourceName = deviceNamesToSources.ContainsKey(device.DeviceName) ? deviceNamesToSources[device.DeviceName] : string.Empty;

                        // In this path, a device counts as active when some source maps to it.
                        if (bActiveDevicesOnly == true)
                        {
                            if (device.SourceName.Length == 0)
                            {
                                continue;
                            }
                        }

                        devices.Add(device);
                    }
                    sinks.Close();
                }
                rootKey.Close();
            }

            return true;
        }

        /// <summary>
        /// Requests the channel configuration into a 65535-byte buffer and retries once, with the
        /// size written back, when the first call returns a negative value. A result of zero or
        /// less after that is reported as the server not running, and any positive result is
        /// success. Example: if the first call returns -1 and sets size to 100000, a 100000-byte
        /// buffer is allocated and the call is repeated.
        /// </summary>
        public bool ReadConfig(out string errorMsg)
        {
            errorMsg = string.Empty;

            Int32 size = 65535;
            bool bRetVal;

            try
            {
                Byte[] bytes = new Byte[size];

                Int32 result = GetChannelConfiguration(bytes, ref size);
                if (result < 0)
                {
                    bytes = new Byte[size];
                    result = GetChannelConfiguration(bytes, ref size);
                }

                if (result <= 0)
                {
                    errorMsg = "DVBLink server is not running";
                    bRetVal = false;
                    goto RetPoint;
                }

                string channelConfiguration = Encoding.UTF8.GetString(bytes);

            }
            catch (Exception ex)
            {
                errorMsg = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }

            bRetVal = true;

        RetPoint:
            return bRetVal;
        }

    }
}
