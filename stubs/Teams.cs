// Part of the stand-in CIM provider: teams of adapters (IANet_TeamOfAdapters). A team brings its member
// links (IANet_TeamedMemberAdapter), a logical adapter whose DeviceID is the team's Name, a VLAN service
// on that logical adapter and its team settings. There is no team at the start.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        // The least and most members each team mode allows.
        private static readonly Dictionary<string, int[]> TeamModes = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "AdapterFaultTolerance", new[] { 1, 8 } },
            { "AdaptiveLoadBalancing", new[] { 1, 8 } },
            { "StaticLinkAggregation", new[] { 2, 8 } },
            { "IEEE802_3adDynamicLinkAggregation", new[] { 2, 8 } },
            { "SwitchFaultTolerance", new[] { 2, 2 } },
            { "VirtualMachineLoadBalancing", new[] { 1, 8 } }
        };

        private static void SeedTeams()
        {
            Declare(IntelNcs2, "IANet_LogicalEthernetAdapter : IANet_EthernetAdapter", "");
            Declare(IntelNcs2, "IANet_TeamOfAdapters : CIM_RedundancySet", "Name key, TeamName, Team, Caption, TeamMode, PrimaryAdapter, SecondaryAdapter",
                "ValidateNewTeamMembersEx(NewAdapters ReferenceArray, NewTeamMode)", "ValidateTeamName(TeamName)",
                "CreateTeam2Ex(Adapters ReferenceArray, TeamMode, TeamName, PerformanceProfile SInt32)", "ValidateTeamModeEx(TeamMode)",
                "ValidateAddAdaptersEx(Adapters ReferenceArray, TeamMode)",
                "ValidateAndSetAdapterPriority(PrimaryAdapter Reference, SecondaryAdapter Reference, SetValuesOnNoError UInt32)");
            Declare(IntelNcs2, "IANet_TeamedMemberAdapter : CIM_MemberOfCollection", "GroupComponent Reference key, PartComponent Reference key");
            Declare(IntelNcs2, "IANet_TeamSetting : IANet_Setting", "TeamName", "ValidateAndSetSetting(CurrentValue, DisplayValue, SetValuesOnNoError UInt32)");
            Declare(IntelNcs2, "IANet_TeamSettingEnum : IANet_TeamSetting", "");
            Declare(IntelNcs2, "IANet_TeamSettingInt : IANet_TeamSetting", "");

            On("IANet_TeamOfAdapters", "ValidateNewTeamMembersEx", c =>
            {
                List<CimInstance> adapters = Refs(c["NewAdapters"]);
                CheckMembers(c, adapters, c.Text("NewTeamMode"), adapters.Count);
            });
            On("IANet_TeamOfAdapters", "ValidateTeamName", c => CheckTeamName(c, c.Text("TeamName"), c.Target));
            On("IANet_TeamOfAdapters", "ValidateTeamModeEx", c => CheckMembers(c, new CimInstance[0], c.Text("TeamMode"), Members(c.Target).Count));
            On("IANet_TeamOfAdapters", "ValidateAddAdaptersEx", c =>
            {
                List<CimInstance> adapters = Refs(c["Adapters"]);
                CheckMembers(c, adapters, c.Text("TeamMode"), Members(c.Target).Count + adapters.Count);
            });
            On("IANet_TeamOfAdapters", "ValidateAndSetAdapterPriority", c =>
            {
                List<CimInstance> members = Members(c.Target);
                foreach (string role in new[] { "PrimaryAdapter", "SecondaryAdapter" }.Where(r => c[r] != null))
                {
                    CimInstance adapter = Find((CimInstance)c[role], true);
                    if (!members.Contains(adapter))
                        c.Stop(adapter["Name"] + " is not a member of " + c.Target["TeamName"] + ".");
                    else if (Convert.ToUInt32(c["SetValuesOnNoError"]) != 0)
                        c.Target[role] = adapter["Name"];
                }
            });
            On("IANet_TeamOfAdapters", "CreateTeam2Ex", c =>
            {
                List<CimInstance> adapters = Refs(c["Adapters"]);
                int profile = Convert.ToInt32(c["PerformanceProfile"] ?? 0);
                if (!CheckMembers(c, adapters, c.Text("TeamMode"), adapters.Count) || !CheckTeamName(c, c.Text("TeamName"), null)
                    || (profile != 0 && !CheckProfile(c, adapters, profile)))
                    return;

                string id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                CimInstance team = New("IANet_TeamOfAdapters", "Name", id, "TeamMode", c["TeamMode"]);
                foreach (CimInstance adapter in adapters)
                {
                    New("IANet_TeamedMemberAdapter", "GroupComponent", team, "PartComponent", adapter);
                    if (profile != 0)
                        ApplyProfile(adapter, profile);
                }
                NewVlanService(New("IANet_LogicalEthernetAdapter", "DeviceID", id), id);
                NewSetting("IANet_TeamSettingInt", id, "ActivationDelay", "Activation Delay", "0..100/1", "0");
                NewSetting("IANet_TeamSettingEnum", id, "AllowFailback", "Allow Failback", "0=Disabled,1=Enabled", "1");
                RenameTeam(team, c.Text("TeamName"));
                c.Return("TeamPath", Copy(team));
            });
            On("IANet_TeamOfAdapters", "ModifyInstance", c =>
            {
                string name = c.Text("Caption"), mode = c.Text("TeamMode");
                if (name != null && name != c.Target.Text("Caption") && CheckTeamName(c, name, c.Target))
                    RenameTeam(c.Target, name);
                if (mode != null && mode != c.Target.Text("TeamMode") && CheckMembers(c, new CimInstance[0], mode, Members(c.Target).Count))
                    c.Target["TeamMode"] = mode;
            });

            On("IANet_TeamedMemberAdapter", "CreateInstance", c =>
            {
                CimInstance team = Find((CimInstance)c["GroupComponent"], true), adapter = Find((CimInstance)c["PartComponent"], true);
                if (CheckMembers(c, new[] { adapter }, team.Text("TeamMode"), Members(team).Count + 1))
                    c.Created = New("IANet_TeamedMemberAdapter", "GroupComponent", team, "PartComponent", adapter);
            });
            On("IANet_TeamedMemberAdapter", "DeleteInstance", c =>
            {
                CimInstance team = (CimInstance)c.Target["GroupComponent"], adapter = (CimInstance)c.Target["PartComponent"];
                if (Members(team).Count == 1)
                {
                    c.Stop(adapter["Name"] + " is the last member of " + team["TeamName"] + "; remove the team instead.");
                    return;
                }
                Instances.Remove(c.Target);
                foreach (string role in new[] { "PrimaryAdapter", "SecondaryAdapter" }.Where(r => team.Text(r) == adapter.Text("Name")))
                    team[role] = null;
            });

            // Deleting a team's logical adapter removes the team with all it brought.
            On("IANet_LogicalEthernetAdapter", "DeleteInstance", c =>
            {
                string id = c.Target.Text("DeviceID");
                foreach (CimInstance vlan in All("IANet_VLAN").Where(v => v.Text("ParentId") == id))
                    RemoveVlan(vlan);
                foreach (CimInstance setting in SettingsOf(id))
                    Remove(setting);
                foreach (CimInstance service in Linked(c.Target, "IANet_Dependency"))
                    Remove(service);
                Remove(c.Target);
                Remove(One("IANet_TeamOfAdapters", "Name", id));
            });
        }

        private static List<CimInstance> Members(CimInstance team)
        {
            return Linked(team, "IANet_TeamedMemberAdapter");
        }

        // Stops a team change whose adapters are in a team already, or whose member count the mode does not allow.
        private static bool CheckMembers(Call c, IEnumerable<CimInstance> adapters, string mode, int count)
        {
            int[] range;
            if (mode == null || !TeamModes.TryGetValue(mode, out range))
                c.Stop(mode + " is not a team mode.");
            else if (count < range[0] || count > range[1])
                c.Stop(string.Format("A team in {0} mode takes from {1} to {2} adapters.", mode, range[0], range[1]));
            foreach (CimInstance adapter in adapters.Where(a => Linked(a, "IANet_TeamedMemberAdapter").Count > 0))
                c.Stop(adapter["Name"] + " is a member of a team already.");
            return !c.Stopped;
        }

        private static bool CheckTeamName(Call c, string name, CimInstance team)
        {
            if (string.IsNullOrWhiteSpace(name))
                c.Stop("A team needs a name.");
            else if (All("IANet_TeamOfAdapters").Any(t => t != team && name.Equals(t.Text("TeamName"), StringComparison.OrdinalIgnoreCase)))
                c.Stop("The team name " + name + " is in use already.");
            return !c.Stopped;
        }

        private static void RenameTeam(CimInstance team, string name)
        {
            team["TeamName"] = name;
            team["Caption"] = name;
            team["Team"] = "TEAM: " + name;
            CimInstance logical = One("IANet_LogicalEthernetAdapter", "DeviceID", team.Text("Name"));
            logical["Name"] = name;
            logical["Caption"] = name;
            foreach (CimInstance setting in SettingsOf(team.Text("Name")))
                setting["TeamName"] = name;
        }
    }
}
