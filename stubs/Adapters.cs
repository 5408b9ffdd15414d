// Part of the stand-in CIM provider: the adapters (IANet_PhysicalEthernetAdapter) of the machine, their
// settings and performance profiles, identify (this file keeps each adapter's LED blink state) and the
// diagnostic tests. Two partitions of an X710 fibre port, two copper I350 ports (the second in low power)
// and an X520 whose hardware is missing.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        private const uint HW_MISSING = 4;

        // Settings each performance profile sets on the X710 partitions, by profile id.
        private static readonly string[] X710Profiles =
        {
            "2: *RSS=1, *InterruptModeration=1, *ReceiveBuffers=512",
            "3: *RSS=1, *InterruptModeration=1, *ReceiveBuffers=2048",
            "4: *RSS=1, *JumboPacket=9014, *ReceiveBuffers=4096",
            "5: *RSS=0, *InterruptModeration=1, *ReceiveBuffers=1024",
            "6: *RSS=1, *InterruptModeration=0, *ReceiveBuffers=256",
            "7: *RSS=0, *JumboPacket=9014, *ReceiveBuffers=2048"
        };

        // The profile id that each IANet_PartialData profile filter names.
        private static readonly Dictionary<int, int> ProfileFilters = new Dictionary<int, int>
        {
            { 2048, 2 }, { 4096, 3 }, { 8192, 4 }, { 16384, 5 }, { 32768, 6 }, { 65536, 7 }
        };

        private static HashSet<string> Blinking;
        private static Dictionary<string, Dictionary<int, Dictionary<string, string>>> Profiles;

        // Whether the identify LED of an adapter blinks.
        public static bool IsBlinking(string deviceId)
        {
            lock (Sync)
                return Blinking.Contains(deviceId);
        }

        private static void SeedAdapters()
        {
            Declare(IntelNcs2, "IANet_EthernetAdapter : CIM_EthernetPort", "DeviceID key, Name, Caption");
            Declare(IntelNcs2, "IANet_PhysicalEthernetAdapter : IANet_EthernetAdapter",
                "OriginalDisplayName, AdapterStatus UInt32, Capabilities UInt16Array, PortNumber UInt16, PartitionNumber UInt16, Speed UInt64, SpeedString, " +
                "MediaType UInt16, MediaTypeString, DeviceStatus UInt16, DeviceStatusString, Temperature UInt16, TemperatureString, EEE UInt16, EEEString",
                "IdentifyAdapter(nSeconds UInt16)", "ValidateCreateVLAN(VLANNumbers, Name)",
                "ValidateSettingOnNewTeamEx(Adapters ReferenceArray, PerformanceProfile SInt32)");
            Declare(IntelNcs2, "IANet_AdapterSetting : IANet_Setting", "",
                "ValidateSettingModification(CurrentValue, CurrentValues StringArray)", "ValidateSettingModificationEx(DisplayValue)");
            Declare(IntelNcs2, "IANet_AdapterSettingEnum : IANet_AdapterSetting", "");
            Declare(IntelNcs2, "IANet_AdapterSettingInt : IANet_AdapterSetting", "");
            Declare(IntelNcs2, "IANet_AdapterSettingMultiString : IANet_AdapterSetting", "CurrentValues StringArray");
            Declare(IntelNcs2, "IANet_Dependency : CIM_Dependency", "Antecedent Reference key, Dependent Reference key");
            Declare(IntelNcs2, "IANet_DiagTest : CIM_DiagnosticTest", "Name key, Caption, TestCategoryId UInt32", "RunTest(SystemElement Reference)");
            Declare(IntelNcs2, "IANet_DiagResult : CIM_DiagnosticResult", "DiagnosticName key, ExtendedResult");

            Blinking = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Profiles = new Dictionary<string, Dictionary<int, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

            Adapter("{2B8E4A10-7C31-4F6A-9E52-0D5C1A710001}", "Intel(R) Ethernet Converged Network Adapter X710", 0, 1, 10, false, 41, 65, 66);
            Adapter("{2B8E4A10-7C31-4F6A-9E52-0D5C1A710002}", "Intel(R) Ethernet Converged Network Adapter X710 #2", 0, 2, 10, false, 65, 66);
            Adapter("{5F03C9D2-1E47-4B8C-A6F1-3E9B0D350001}", "Intel(R) Ethernet Server Adapter I350-T2", 0, 0, 1, true, 41);
            Adapter("{5F03C9D2-1E47-4B8C-A6F1-3E9B0D350002}", "Intel(R) Ethernet Server Adapter I350-T2 #2", 1, 0, 0, true, 41);
            Adapter("{9C6A2E54-8B13-4D07-B2E8-71F4C0520001}", "Intel(R) Ethernet Server Adapter X520-2", 0, 0, 0, false, 41)["AdapterStatus"] = HW_MISSING;
            Store(SettingsOf("{5F03C9D2-1E47-4B8C-A6F1-3E9B0D350002}").First(s => s.Text("Caption") == "LowPowerState"), new[] { "1" });

            On("IANet_AdapterSetting", "ValidateSettingModification", c => Validate(c, c.Target, c["CurrentValues"] ?? c["CurrentValue"], null));
            On("IANet_AdapterSetting", "ValidateSettingModificationEx", c => Validate(c, c.Target, null, c["DisplayValue"]));
            On("IANet_PhysicalEthernetAdapter", "IdentifyAdapter", c =>
            {
                if (Convert.ToUInt16(c["nSeconds"]) > 0)
                    Blinking.Add(c.Target.Text("DeviceID"));
                else
                    Blinking.Remove(c.Target.Text("DeviceID"));
            });
            On("IANet_PhysicalEthernetAdapter", "ValidateSettingOnNewTeamEx", c => CheckProfile(c, Refs(c["Adapters"]), Convert.ToInt32(c["PerformanceProfile"])));
            On("IANet_DiagTest", "RunTest", c =>
            {
                CimInstance adapter = Find((CimInstance)c["SystemElement"], true);
                bool bLink = (ulong)adapter["Speed"] > 0;
                string result;
                switch (Convert.ToUInt32(c.Target["TestCategoryId"]))
                {
                    case 1:
                        result = SettingsOf(adapter.Text("DeviceID")).Any(s => s.Text("Caption") == "LowPowerState" && s.Text("CurrentValue") == "1")
                            ? "Failed: the adapter is in its low power state." : "Passed: EEPROM, registers, FIFO and interrupt tests.";
                        break;
                    case 2:
                        result = bLink ? "Passed: all four cable pairs are good." : "Failed: no cable is connected, or a pair is open.";
                        break;
                    default:
                        result = bLink ? "Passed: link is up at " + adapter["SpeedString"] + "." : "Failed: no link; check the cable and the link partner.";
                        break;
                }
                Instances.Remove(One("IANet_DiagResult", "DiagnosticName", c.Target.Text("Name")));
                New("IANet_DiagResult", "DiagnosticName", c.Target["Name"], "ExtendedResult", result);
            });
        }

        private static CimInstance Adapter(string deviceId, string name, ushort portNumber, ushort partition, ulong gbps, bool bCopper, params ushort[] capabilities)
        {
            CimInstance adapter = New("IANet_PhysicalEthernetAdapter", "DeviceID", deviceId, "Name", name, "Caption", name, "OriginalDisplayName", name,
                "AdapterStatus", 0u, "Capabilities", capabilities, "PortNumber", portNumber, "PartitionNumber", partition,
                "Speed", gbps * 1000000000, "SpeedString", gbps == 0 ? "Not available" : gbps + " Gbps/Full Duplex",
                "MediaType", bCopper ? 1 : 2, "MediaTypeString", bCopper ? "Copper" : "Fiber",
                "DeviceStatus", 1, "DeviceStatusString", "The device is working properly.", "Temperature", 1, "TemperatureString", "Normal", "EEE", bCopper ? 2 : 0,
                "EEEString", bCopper ? "Enabled" : "Not Supported");

            string setting = "IANet_AdapterSetting";
            NewSetting(setting + "Enum", deviceId, "*JumboPacket", "Jumbo Packet", "1514=Disabled,4088=4088 Bytes,9014=9014 Bytes", "1514");
            NewSetting(setting + "Enum", deviceId, "*InterruptModeration", "Interrupt Moderation", "0=Disabled,1=Enabled", "1");
            NewSetting(setting + "Int", deviceId, "*ReceiveBuffers", "Receive Buffers", "128..4096/8", "512");
            NewSetting(setting + "MultiString", deviceId, "LLIPorts", "Low Latency Interrupts Ports", "1..65535/1", "");
            NewSetting(setting + "Enum", deviceId, "LowPowerState", "Low Power State", "0=Off,1=On", "0", exposeLevel: 3);
            if (partition > 0)
            {
                NewSetting(setting + "Enum", deviceId, "*RSS", "Receive Side Scaling", "0=Disabled,1=Enabled", "1");
                NewSetting(setting + "Enum", deviceId, "*SRIOV", "SR-IOV", "0=Disabled,1=Enabled", "0", "1", groupId: 11);
                NewSetting(setting + "Enum", deviceId, "*QOS", "Quality of Service", "0=Disabled,1=Enabled", "1", groupId: 8);
                NewSetting(setting + "Enum", deviceId, "DcbxWilling", "DCBX Willing Mode", "0=Disabled,1=Enabled", "1", groupId: 8);
                NewSetting(setting + "Int", deviceId, "*NumaNodeId", "Preferred NUMA Node", "0..7/1", null, "0", detailId: 8);
                NewSetting(setting + "MultiString", deviceId, "VMQ_QueueID", "VMQ Queue ID", null, "0,1,2", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "VMQ_CPUID", "VMQ CPU", null, "0,2,4", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "VMQ_RxPackets", "VMQ Received Packets", null, "10235,884,90", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "VMQ_TxPackets", "VMQ Sent Packets", null, "8845,201,17", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "SRIOV_QueueID", "SR-IOV Virtual Function", null, "0,1,2", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "SRIOV_RxPackets", "SR-IOV Received Packets", null, "0,5120,48", exposeLevel: 3);
                NewSetting(setting + "MultiString", deviceId, "SRIOV_TxPackets", "SR-IOV Sent Packets", null, "0,3301,12", exposeLevel: 3);
                Profiles[deviceId] = X710Profiles.Select(p => p.Split(':')).ToDictionary(p => int.Parse(p[0]),
                    p => p[1].Split(',').Select(s => s.Trim().Split('=')).ToDictionary(s => s[0], s => s[1]));
            }

            DiagTest(adapter, "Hardware", 1);
            DiagTest(adapter, "Connection", 4);
            if (bCopper)
                DiagTest(adapter, "Cable", 2);
            return adapter;
        }

        private static void DiagTest(CimInstance adapter, string kind, uint category)
        {
            CimInstance test = New("IANet_DiagTest", "Name", kind + " Test (" + adapter["Name"] + ")", "Caption", kind + " Test", "TestCategoryId", category);
            New("IANet_Dependency", "Antecedent", adapter, "Dependent", test);
        }

        // The machine's adapters that a reference array names.
        private static List<CimInstance> Refs(object references)
        {
            return ((CimInstance[])references ?? new CimInstance[0]).Select(r => Find(r, true)).ToList();
        }

        private static bool CheckProfile(Call c, IEnumerable<CimInstance> adapters, int profile)
        {
            foreach (CimInstance adapter in adapters.Where(a => !Profiles.ContainsKey(a.Text("DeviceID")) || !Profiles[a.Text("DeviceID")].ContainsKey(profile)))
                c.Stop(adapter["Name"] + " does not support this performance profile.");
            return !c.Stopped;
        }

        // Sets the settings a performance profile names on an adapter.
        private static void ApplyProfile(CimInstance adapter, int profile)
        {
            foreach (KeyValuePair<string, string> value in Profiles[adapter.Text("DeviceID")][profile])
                Store(SettingsOf(adapter.Text("DeviceID")).First(s => s.Text("RegistryKeyword") == value.Key), new[] { value.Value });
        }

        // An adapter setting query made with a profile filter: the settings that profile sets, with its values.
        private static List<CimInstance> ProfileSettings(List<CimInstance> settings, int filter)
        {
            int profile;
            ProfileFilters.TryGetValue(filter, out profile);
            List<CimInstance> result = new List<CimInstance>();
            foreach (CimInstance setting in settings)
            {
                Dictionary<int, Dictionary<string, string>> profiles;
                Dictionary<string, string> values;
                string value;
                if (Profiles.TryGetValue(setting.Text("ParentId"), out profiles) && profiles.TryGetValue(profile, out values)
                    && values.TryGetValue(setting.Text("RegistryKeyword"), out value))
                {
                    Store(setting, new[] { value });
                    result.Add(setting);
                }
            }
            return result;
        }
    }
}
