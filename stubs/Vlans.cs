// Part of the stand-in CIM provider: VLANs (IANet_VLAN) on the adapters and teams, made through the parent's
// IANet_802dot1QVLANService; each VLAN holds its *JumboPacket setting (IANet_VLANSettingEnum).
// There is no VLAN at the start.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        private static void SeedVlans()
        {
            Declare(IntelNcs2, "IANet_802dot1QVLANService : CIM_Service", "Name key, Caption, SystemName",
                "ValidateCreateVLAN(VLANNumbers, Name)", "CreateMultipleVLANs(VLANNumbers)");
            Declare(IntelNcs2, "IANet_VLAN : CIM_LogicalDevice", "Name key, Caption, ParentId, VLANNumber SInt64, VLANName",
                "ValidateUpdate(VLANName, VLANNumber SInt64)", "ValidateSetting(SettingName, Value SInt64)", "ValidateSettingEx(SettingName, DisplayValue)");
            Declare(IntelNcs2, "IANet_VLANSetting : IANet_Setting", "RegistryValue");
            Declare(IntelNcs2, "IANet_VLANSettingEnum : IANet_VLANSetting", "");

            foreach (CimInstance adapter in All("IANet_PhysicalEthernetAdapter").Where(a => ((uint)a["AdapterStatus"] & HW_MISSING) == 0))
                NewVlanService(adapter, adapter.Text("DeviceID"));

            // On an adapter the parent is the adapter; on a service, the adapter or team it serves.
            On("IANet_EthernetAdapter", "ValidateCreateVLAN", c => CheckVlans(c, c.Target.Text("DeviceID"), c.Text("VLANNumbers"), c.Text("Name")));
            On("IANet_802dot1QVLANService", "ValidateCreateVLAN", c => CheckVlans(c, c.Target.Text("SystemName"), c.Text("VLANNumbers"), c.Text("Name")));
            On("IANet_802dot1QVLANService", "CreateMultipleVLANs", c =>
            {
                string parentId = c.Target.Text("SystemName");
                List<long> ids = CheckVlans(c, parentId, c.Text("VLANNumbers"), null);
                if (c.Stopped)
                    return;
                c.Return("VLANpath", ids.Select(id =>
                {
                    CimInstance vlan = New("IANet_VLAN", "Name", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", "Caption", "VLAN" + id,
                        "ParentId", parentId, "VLANNumber", id, "VLANName", "VLAN" + id);
                    NewSetting("IANet_VLANSettingEnum", vlan.Text("Name"), "*JumboPacket", "Jumbo Packet", "1514=Disabled,4088=4088 Bytes,9014=9014 Bytes", "1514");
                    return Copy(vlan);
                }).ToArray());
            });

            On("IANet_VLAN", "ValidateUpdate", c => CheckVlanUpdate(c, c.Target, c.Text("VLANName"), Convert.ToInt64(c["VLANNumber"])));
            On("IANet_VLAN", "ValidateSetting", c => Validate(c, VlanSetting(c), c["Value"], null));
            On("IANet_VLAN", "ValidateSettingEx", c => Validate(c, VlanSetting(c), null, c["DisplayValue"]));
            On("IANet_VLAN", "ModifyInstance", c =>
            {
                long id = Convert.ToInt64(c["VLANNumber"]);
                if (CheckVlanUpdate(c, c.Target, c.Text("VLANName"), id))
                {
                    c.Target["VLANName"] = c["VLANName"];
                    c.Target["VLANNumber"] = id;
                }
            });
            On("IANet_VLAN", "DeleteInstance", c => RemoveVlan(c.Target));
        }

        private static void NewVlanService(CimInstance adapter, string parentId)
        {
            CimInstance service = New("IANet_802dot1QVLANService", "Name", parentId + "::802.1Q", "Caption", "IEEE 802.1Q VLAN service", "SystemName", parentId);
            New("IANet_Dependency", "Antecedent", adapter, "Dependent", service);
        }

        private static CimInstance VlanOn(string parentId, long id)
        {
            return All("IANet_VLAN").FirstOrDefault(v => v.Text("ParentId") == parentId && (long)v["VLANNumber"] == id);
        }

        // The VLAN IDs that "15,16" names. Stops on an ID outside 1..4094 or on the parent already, and on an empty name.
        private static List<long> CheckVlans(Call c, string parentId, string numbers, string name)
        {
            List<long> ids = new List<long>();
            if (name != null && name.Trim().Length == 0)
                c.Stop("A VLAN needs a name.");
            foreach (string number in (numbers ?? "").Split(','))
            {
                long id;
                if (!long.TryParse(number, out id) || id < 1 || id > 4094)
                    c.Stop(number + " is not a VLAN ID: IDs run from 1 to 4094.");
                else if (ids.Contains(id) || VlanOn(parentId, id) != null)
                    c.Stop("VLAN " + id + " is on this parent already.");
                ids.Add(id);
            }
            return ids;
        }

        private static bool CheckVlanUpdate(Call c, CimInstance vlan, string name, long id)
        {
            CimInstance other = VlanOn(vlan.Text("ParentId"), id);
            if (string.IsNullOrWhiteSpace(name))
                c.Stop("A VLAN needs a name.");
            else if (id < 1 || id > 4094)
                c.Stop(id + " is not a VLAN ID: IDs run from 1 to 4094.");
            else if (other != null && other != vlan)
                c.Stop("VLAN " + id + " is on this parent already.");
            return !c.Stopped;
        }

        private static CimInstance VlanSetting(Call c)
        {
            return SettingsOf(c.Target.Text("Name")).First(s => s.Text("Caption") == c.Text("SettingName"));
        }

        private static void RemoveVlan(CimInstance vlan)
        {
            foreach (CimInstance setting in SettingsOf(vlan.Text("Name")))
                Remove(setting);
            Remove(vlan);
        }
    }
}
