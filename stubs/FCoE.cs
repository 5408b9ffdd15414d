// Part of the stand-in CIM provider: FCoE on each adapter with capability 66: its HBA (IANet_FCoEHBA) with
// the virtual ports made on it, its ports, fabric, targets, LUNs, FCoE VLANs, statistics and FCoE settings.
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        private static void SeedFCoE()
        {
            Declare(IntelNcs2, "IANet_FCoESetting : IANet_Setting", "", "ValidateAndSetSetting(CurrentValue, DisplayValue, SetValuesOnNoError UInt32)");
            Declare(IntelNcs2, "IANet_FCoESettingEnum : IANet_FCoESetting", "");
            Declare(IntelNcs2, "IANet_FCoESettingInt : IANet_FCoESetting", "");
            Declare(IntelNcs2, "IANet_FCoEHBA : CIM_PortController", "DeviceID key, Name, WorldWideNodeName, WorldWidePortName, FabricName",
                "CreateVirtualPort(WorldWidePortName)", "DeleteVirtualPort(WorldWidePortName)");
            Declare(IntelNcs2, "IANet_FCoEPort : CIM_FCPort", "DeviceID key, WorldWidePortName key, FabricName, VirtualPort Boolean");
            Declare(IntelNcs2, "IANet_FCoEFabric : CIM_ConnectivityCollection", "DeviceID key, FabricName key, SwitchName");
            Declare(IntelNcs2, "IANet_FCoETarget : CIM_SCSIProtocolEndpoint", "DeviceID key, WorldWidePortName key, WorldWideNodeName, Port");
            Declare(IntelNcs2, "IANet_FCoELun : CIM_StorageExtent", "DeviceID key, Target key, ID UInt64 key, Capacity UInt64");
            Declare(IntelNcs2, "IANet_FCoEVlan : CIM_VLAN", "DeviceID key, VLANID UInt16 key");
            Declare(IntelNcs2, "IANet_FCoEStatistics : CIM_StatisticalData", "DeviceID key, RxFrames UInt64, TxFrames UInt64, RxWords UInt64, TxWords UInt64, LinkFailureCount UInt32");

            int n = 0;
            foreach (CimInstance adapter in All("IANet_PhysicalEthernetAdapter").Where(a => ((ushort[])a["Capabilities"]).Contains((ushort)66)))
                SeedFCoE(adapter, ++n);

            On("IANet_FCoEHBA", "CreateVirtualPort", c =>
            {
                string wwpn = c.Text("WorldWidePortName");
                if ("Generate".Equals(wwpn, System.StringComparison.OrdinalIgnoreCase))
                {
                    wwpn = Enumerable.Range(0x21, 0xDF).Select(b => b.ToString("X2") + c.Target.Text("WorldWidePortName").Substring(2))
                        .First(w => One("IANet_FCoEPort", "WorldWidePortName", w) == null);
                }
                if (wwpn == null || !Regex.IsMatch(wwpn, "^([0-9A-Fa-f]{2}:){7}[0-9A-Fa-f]{2}$"))
                    c.Stop(wwpn + " is not a World Wide Port Name: eight hexadecimal bytes separated by colons.");
                else if (One("IANet_FCoEPort", "WorldWidePortName", wwpn) != null)
                    c.Stop("The World Wide Port Name " + wwpn + " is in use already.");
                else
                    c.Return("PortPath", Copy(New("IANet_FCoEPort", "DeviceID", c.Target["DeviceID"], "WorldWidePortName", wwpn.ToUpperInvariant(),
                        "FabricName", c.Target["FabricName"], "VirtualPort", true)));
            });
            On("IANet_FCoEHBA", "DeleteVirtualPort", c =>
            {
                CimInstance port = All("IANet_FCoEPort").FirstOrDefault(p => p.Text("DeviceID") == c.Target.Text("DeviceID")
                    && p.Text("WorldWidePortName").Equals(c.Text("WorldWidePortName"), System.StringComparison.OrdinalIgnoreCase));
                if (port == null || !(bool)port["VirtualPort"])
                    c.Stop(c.Text("WorldWidePortName") + " is not a virtual port of " + c.Target["Name"] + ".");
                else
                    Remove(port);
            });
        }

        // The FCoE side of the n-th FCoE adapter: its own port on one fabric, 3 - n targets with two LUNs each, two FCoE VLANs.
        private static void SeedFCoE(CimInstance adapter, int n)
        {
            string id = adapter.Text("DeviceID"), wwpn = "10:00:00:1B:21:5A:7C:0" + n, fabric = "10:00:00:05:1E:0E:E4:8" + n;
            CimInstance hba = New("IANet_FCoEHBA", "DeviceID", id, "Name", adapter["Name"], "WorldWideNodeName", "20:00:00:1B:21:5A:7C:0" + n,
                "WorldWidePortName", wwpn, "FabricName", fabric);
            New("IANet_Dependency", "Antecedent", adapter, "Dependent", hba);
            CimInstance port = New("IANet_FCoEPort", "DeviceID", id, "WorldWidePortName", wwpn, "FabricName", fabric, "VirtualPort", false);
            New("IANet_FCoEFabric", "DeviceID", id, "FabricName", fabric, "SwitchName", "fcf-switch-" + n);
            for (int t = 1; t <= 3 - n; t++)
            {
                CimInstance target = New("IANet_FCoETarget", "DeviceID", id, "WorldWidePortName", "50:06:01:6" + n + ":3E:A0:1B:0" + t,
                    "WorldWideNodeName", "50:06:01:60:BE:A0:1B:0" + t, "Port", Path(port));
                for (ulong lun = 0; lun < 2; lun++)
                    New("IANet_FCoELun", "DeviceID", id, "Target", Path(target), "ID", lun, "Capacity", (lun + 1) * 107374182400);
            }
            New("IANet_FCoEVlan", "DeviceID", id, "VLANID", 1000 + 2 * n);
            New("IANet_FCoEVlan", "DeviceID", id, "VLANID", 1001 + 2 * n);
            New("IANet_FCoEStatistics", "DeviceID", id, "RxFrames", 184230 * n, "TxFrames", 172114 * n, "RxWords", 44215200 * n, "TxWords", 41307360 * n, "LinkFailureCount", 0);

            NewSetting("IANet_FCoESettingInt", id, "LinkDownTimeout", "Link Down Timeout", "1..255/1", "30");
            NewSetting("IANet_FCoESettingEnum", id, "FCoEBoot", "FCoE Boot", "0=Disabled,1=Enabled", "0");
            NewSetting("IANet_FCoESettingInt", id, "FCoEDebugLevel", "Debug Level", "0..3/1", "0", exposeLevel: 3);
        }
    }
}
