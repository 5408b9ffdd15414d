/*
 * Tests the VLAN cmdlets on adapters and teams: adding one or several IDs, finding them by parent
 * or ID, renumbering and renaming, per-VLAN jumbo packet settings, and removal by parent and ID or
 * through the pipeline. An ID is refused only when it is already on the same parent, so one number
 * can sit on an adapter and on a team at once. Each test starts from the ModuleTest reset, with no
 * VLANs present.
 */
using Xunit;

namespace ObvaLin.Tests
{
    public class VlanTests : ModuleTest
    {
        [Fact]
        public void AddIntelNetVLAN_MakesVlansOnAdaptersAndTeamsThatGetShows()
        {
            // -VLANID takes a list, and each new VLAN gets the default name VLAN followed by its
            // number.
            Assert.Equal(new[] { "VLAN15|15", "VLAN16|16" }, Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15,16 | Value VLANName,VLANNumber"));
            Run($"New-IntelNetTeam -TeamMemberNames '{X710}' -TeamMode AdapterFaultTolerance -TeamName Team1");
            // VLAN 16 is allowed on the team although I350 already has it, because IDs are checked
            // per parent.
            Assert.Equal(new[] { "VLAN16" }, Run("Get-IntelNetTeam | Add-IntelNetVLAN -VLANID 16 | Value VLANName"));

            Assert.Equal(3, Run("Get-IntelNetVLAN").Count);
            Assert.Equal(new[] { "15", "16" }, Run($"Get-IntelNetVLAN -ParentName '{I350}' | Value VLANNumber"));
            // Filtering by ID spans parents, so 16 matches on both I350 and the team.
            Assert.Equal(2, Run("Get-IntelNetVLAN -VLANID 16").Count);
            Assert.Equal(new[] { "16" }, Run("Get-IntelNetTeam | Get-IntelNetVLAN | Value VLANNumber"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void AddIntelNetVLAN_RefusesAnIdTakenOrOutOfRange()
        {
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15");
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15");
            // The repeated add is refused, and the count below confirms that only the first VLAN
            // 15 exists.
            Assert.Equal(new[] { "VLAN 15 is on this parent already." }, Errors);
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 4095");
            // 4095 is one past the top of the range 1 to 4094.
            Assert.Equal(new[] { "4095 is not a VLAN ID: IDs run from 1 to 4094." }, Errors);
            Assert.Single(Run("Get-IntelNetVLAN"));
        }

        [Fact]
        public void SetIntelNetVLAN_ChangesIdAndName()
        {
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15,16");
            // Set finds the VLAN by parent and old ID, and returns it with its new ID and name.
            Assert.Equal(new[] { "Storage|17" }, Run($"Set-IntelNetVLAN -ParentName '{I350}' -VLANID 16 -NewVLANID 17 -NewVLANName Storage | Value VLANName,VLANNumber"));
            // Renumbering to an ID already on the same parent is refused, and VLAN 17 stays as it
            // was.
            Run("Get-IntelNetVLAN -VLANID 17 | Set-IntelNetVLAN -NewVLANID 15");
            Assert.Equal(new[] { "VLAN 15 is on this parent already." }, Errors);
            // VLAN15 keeps its default name, and the renamed VLAN keeps its new ID 17.
            Assert.Equal(new[] { "VLAN15|15", "Storage|17" }, Run("Get-IntelNetVLAN | Value VLANName,VLANNumber"));
        }

        [Fact]
        public void GetAndSetIntelNetVLANJumboPacket_ChangeAndReset()
        {
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15,16");
            // Each new VLAN starts at 1514 with the display value Disabled.
            Assert.Equal(new[] { "1514|Disabled", "1514|Disabled" }, Run($"Get-IntelNetVLANJumboPacket -ParentName '{I350}' | Value CurrentValue,DisplayValue"));
            // A value can be set by its display text, which maps to the registry value 9014.
            Assert.Equal(new[] { "9014" }, Run($"Set-IntelNetVLANJumboPacket -ParentName '{I350}' -VLANID 15 -DisplayValue '9014 Bytes' | Value CurrentValue"));
            Assert.Equal(new[] { "4088 Bytes" }, Run($"Set-IntelNetVLANJumboPacket -ParentName '{I350}' -VLANID 16 -RegistryValue 4088 | Value DisplayValue"));
            Assert.Equal(new[] { "9014 Bytes", "4088 Bytes" }, Run("Get-IntelNetVLAN | Get-IntelNetVLANJumboPacket | Value DisplayValue"));

            // 4000 is not one of the three values the message lists, so it is refused.
            Run($"Set-IntelNetVLANJumboPacket -ParentName '{I350}' -VLANID 15 -RegistryValue 4000");
            Assert.Equal(new[] { "4000 is not a valid value for Jumbo Packet. Possible values: 1514, 4088, 9014." }, Errors);
            // -Reset on the piped settings returns both VLANs to 1514.
            Assert.Equal(new[] { "1514", "1514" }, Run($"Get-IntelNetVLANJumboPacket -ParentName '{I350}' | Set-IntelNetVLANJumboPacket -Reset | Value CurrentValue"));
        }

        [Fact]
        public void RemoveIntelNetVLAN_RemovesByParentAndIdAndPiped()
        {
            Run($"Add-IntelNetVLAN -ParentName '{I350}' -VLANID 15,16,17");
            Run($"Remove-IntelNetVLAN -ParentName '{I350}' -VLANID 15");
            Assert.Equal(new[] { "16", "17" }, Run("Get-IntelNetVLAN | Value VLANNumber"));
            // A piped VLAN object is removed without the parent being named.
            Run("Get-IntelNetVLAN -VLANID 16 | Remove-IntelNetVLAN");
            Assert.Equal(new[] { "17" }, Run("Get-IntelNetVLAN | Value VLANNumber"));

            Run($"New-IntelNetTeam -TeamMemberNames '{X710}' -TeamMode AdapterFaultTolerance -TeamName Team1");
            Run($"New-IntelNetTeam -TeamMemberNames '{X710_2}' -TeamMode AdapterFaultTolerance -TeamName Team2");
            // Adding to piped teams makes one VLAN per team, each with ID 17, alongside the 17
            // still on I350.
            Assert.Equal(2, Run("Get-IntelNetTeam | Add-IntelNetVLAN -VLANID 17").Count);
            // Removing by ID on the piped teams deletes only the teams' VLANs and leaves the one
            // on I350.
            Run("Get-IntelNetTeam | Remove-IntelNetVLAN -VLANID 17");
            Assert.Equal(new[] { "17" }, Run("Get-IntelNetVLAN | Value VLANNumber"));
            Assert.Empty(Errors);
        }
    }
}
