/*
 * Tests the team cmdlets: creating and finding teams, changing name, mode and primary and
 * secondary adapters, adding and removing members, team settings, and removal together with the
 * team's VLANs. NewTeam1 builds Team1 in AdapterFaultTolerance mode from X710 and I350, and most
 * tests start from it. The extern alias reaches the Stubs registry, so one test can clear a key
 * mid-test and watch the team query refuse. Refusals are checked through Errors, which Run refills
 * on each call, and are often followed by a query showing that nothing changed.
 */
extern alias Stubs;
using Xunit;

namespace ObvaLin.Tests
{
    public class TeamTests : ModuleTest
    {
        /// <summary>
        /// Later tests rely on I350 and X710 being in Team1 while I350_2 and X710_2 stay free.
        /// </summary>
        private const string NewTeam1 = "New-IntelNetTeam -TeamMemberNames '" + X710 + "','" + I350 + "' -TeamMode AdapterFaultTolerance -TeamName Team1";

        [Fact]
        public void NewIntelNetTeam_MakesTeamsThatGetShows()
        {
            Assert.Equal(new[] { "Team1|AdapterFaultTolerance" }, Run(NewTeam1 + " | Value TeamName,TeamMode"));
            // Members can also be given as adapter objects; here a single adapter forms an
            // AdaptiveLoadBalancing team.
            Assert.Equal(new[] { "Team2" }, Run($"New-IntelNetTeam -TeamMembers (Get-IntelNetAdapter -Name '{I350_2}') -TeamMode AdaptiveLoadBalancing -TeamName Team2 | Value TeamName"));

            // Team name matching ignores case, since 'team*' finds Team1 and Team2.
            Assert.Equal(new[] { "Team1", "Team2" }, Run("Get-IntelNetTeam -TeamName 'team*' | Value TeamName"));
            Assert.Equal(new[] { "Team1" }, Run($"Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name '{I350}') | Value TeamName"));
            // An adapter in no team gives empty output with no error, unlike the wrong-type case
            // below.
            Assert.Empty(Run($"Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name '{X710_2}')"));
            Assert.Empty(Errors);
            // A team object given instead of an adapter is refused with a type error and no
            // output.
            Assert.Empty(Run("Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetTeam -TeamName Team1)"));
            Assert.Equal(new[] { "The object given for the MemberOfTheTeam parameter is not of the right type." }, Errors);

            // Without Intel's install key, ANS does not count as installed.
            Stubs::Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel").Clear();
            // Once the key above is cleared, the team query returns nothing and writes the
            // not-installed message instead.
            Assert.Empty(Run("Get-IntelNetTeam"));
            Assert.Equal(new[] { "Intel(R) Advanced Network Services (ANS) is not installed; teams and VLANs need it." }, Errors);
        }

        [Fact]
        public void NewIntelNetTeam_WithAProfileSetsItOnTheMembers()
        {
            // -ProfileName StorageServer changes the members' own settings; the next line expects
            // a jumbo packet size of 9014 on both X710 adapters.
            Assert.Equal(new[] { "Storage" }, Run("New-IntelNetTeam -TeamMembers (Get-IntelNetAdapter -Name '*X710*') -TeamMode StaticLinkAggregation -TeamName Storage -ProfileName StorageServer | Value TeamName"));
            Assert.Equal(new[] { "9014", "9014" }, Run("Get-IntelNetAdapterSetting -Name '*X710*' -RegistryKeyword '*JumboPacket' | Value CurrentValue"));

            // I350 does not support LowLatency, so the team is not created, as the team list below
            // shows.
            Run($"New-IntelNetTeam -TeamMemberNames '{I350}' -TeamMode AdapterFaultTolerance -TeamName Copper -ProfileName LowLatency");
            Assert.Equal(new[] { I350 + " does not support this performance profile." }, Errors);
            Assert.Equal(new[] { "Storage" }, Run("Get-IntelNetTeam | Value TeamName"));
        }

        [Fact]
        public void NewIntelNetTeam_RefusesATakenNameATeamedAdapterAndAMemberCountTheModeDoesNotAllow()
        {
            Run(NewTeam1);
            // team1 differs from Team1 only in case and is still taken, so the uniqueness check
            // ignores case.
            Run($"New-IntelNetTeam -TeamMemberNames '{I350_2}' -TeamMode AdapterFaultTolerance -TeamName team1");
            Assert.Equal(new[] { "The team name team1 is in use already." }, Errors);
            // I350 is already in Team1, so the request fails and I350_2 is not teamed either,
            // which the next call relies on.
            Run($"New-IntelNetTeam -TeamMemberNames '{I350}','{I350_2}' -TeamMode AdapterFaultTolerance -TeamName Team2");
            Assert.Equal(new[] { I350 + " is a member of a team already." }, Errors);
            // SwitchFaultTolerance takes exactly two adapters, as the quoted range of 2 to 2 says,
            // so a single member is refused.
            Run($"New-IntelNetTeam -TeamMemberNames '{I350_2}' -TeamMode SwitchFaultTolerance -TeamName Team3");
            Assert.Equal(new[] { "A team in SwitchFaultTolerance mode takes from 2 to 2 adapters." }, Errors);

            // All three refusals left Team1 as the only team.
            Assert.Equal(new[] { "Team1" }, Run("Get-IntelNetTeam | Value TeamName"));
        }

        [Fact]
        public void SetIntelNetTeam_RenamesChangesTheModeAndSetsPrimaryAndSecondary()
        {
            Run(NewTeam1);
            // Rename, mode change and primary and secondary assignment happen in one call, and the
            // returned team shows all of them.
            Assert.Equal(new[] { $"TeamOne|AdaptiveLoadBalancing|{I350}|{X710}" },
                Run($"Set-IntelNetTeam -TeamName Team1 -NewTeamName TeamOne -NewTeamMode AdaptiveLoadBalancing -PrimaryAdapterName '{I350}' -SecondaryAdapterName '{X710}' | Value TeamName,TeamMode,PrimaryAdapter,SecondaryAdapter"));
            Assert.Equal(new[] { "TeamOne|AdaptiveLoadBalancing" }, Run("Get-IntelNetTeam -TeamName TeamOne | Value TeamName,TeamMode"));

            // A primary adapter must be a member of the team, and I350_2 is not in TeamOne.
            Run($"Get-IntelNetTeam | Set-IntelNetTeam -PrimaryAdapter (Get-IntelNetAdapter -Name '{I350_2}')");
            Assert.Equal(new[] { I350_2 + " is not a member of TeamOne." }, Errors);
            // Changing the mode to SwitchFaultTolerance keeps I350, set earlier, as the primary
            // adapter, as the next line expects.
            Run("Set-IntelNetTeam -TeamName TeamOne -NewTeamMode SwitchFaultTolerance -NewTeamName Team1");
            Assert.Equal(new[] { "Team1|SwitchFaultTolerance|" + I350 }, Run("Get-IntelNetTeam | Value TeamName,TeamMode,PrimaryAdapter"));
        }

        [Fact]
        public void AddAndRemoveIntelNetTeamMember_ChangeTheMembers()
        {
            Run(NewTeam1);
            // Adding by team name returns the team, which the next line then finds through the new
            // member.
            Assert.Equal(new[] { "Team1" }, Run($"Add-IntelNetTeamMember -TeamName Team1 -Name '{I350_2}' | Value TeamName"));
            Assert.Equal(new[] { "Team1" }, Run($"Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name '{I350_2}') | Value TeamName"));
            Run($"Get-IntelNetAdapter -Name '{X710}' | Add-IntelNetTeamMember -TeamName Team1");
            Assert.Equal(new[] { X710 + " is a member of a team already." }, Errors);
            // An unknown team name gives the general no-match message rather than one about teams.
            Run($"Add-IntelNetTeamMember -TeamName Team9 -Name '{X710_2}'");
            Assert.Equal(new[] { "The value of the TeamName parameter does not match anything." }, Errors);

            // Each piped adapter is removed from its own team, and the team is output once per
            // adapter removed.
            Assert.Equal(new[] { "Team1", "Team1" }, Run($"Get-IntelNetAdapter -Name '{I350_2}','{X710}' | Remove-IntelNetTeamMember | Value TeamName"));
            Assert.Empty(Run($"Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name '{X710}')"));
            // With X710 and I350_2 gone, I350 is the only member left, and removing it fails.
            Run($"Remove-IntelNetTeamMember -Name '{I350}'");
            Assert.Equal(new[] { "Failed to remove the adapter from its team." }, Errors);
        }

        [Fact]
        public void GetAndSetIntelNetTeamSetting_ChangeAndResetASetting()
        {
            Run(NewTeam1);
            // Team1 expects two settings, Activation Delay and Allow Failback, each tagged with
            // its TeamName.
            Assert.Equal(new[] { "Activation Delay|0|Team1", "Allow Failback|Enabled|Team1" }, Run("Get-IntelNetTeamSetting -TeamName Team1 | Value DisplayName,DisplayValue,TeamName"));
            Assert.Equal(new[] { "20" }, Run("Set-IntelNetTeamSetting -TeamName Team1 -DisplayName 'Activation Delay' -DisplayValue 20 | Value CurrentValue"));
            // Registry value 0 for AllowFailback shows as Disabled.
            Assert.Equal(new[] { "Disabled" }, Run("Set-IntelNetTeamSetting -TeamName Team1 -RegistryKeyword AllowFailback -RegistryValue 0 | Value DisplayValue"));
            // A setting piped from Get can go straight into Set, which then needs only the new
            // value.
            Assert.Equal(new[] { "1" }, Run("Get-IntelNetTeam | Get-IntelNetTeamSetting -RegistryKeyword AllowFailback | Set-IntelNetTeamSetting -DisplayValue Enabled | Value CurrentValue"));
            // -Reset brings Activation Delay back to 0, the value listed at the start.
            Assert.Equal(new[] { "0" }, Run("Set-IntelNetTeamSetting -TeamName Team1 -DisplayName 'Activation Delay' -Reset | Value CurrentValue"));

            // 500 is outside the range 0 to 100 that the message quotes.
            Run("Set-IntelNetTeamSetting -TeamName Team1 -RegistryKeyword ActivationDelay -RegistryValue 500");
            Assert.Equal(new[] { "500 is not a valid value for Activation Delay. Possible values: 0 to 100 in steps of 1." }, Errors);
        }

        [Fact]
        public void RemoveIntelNetTeam_RemovesTheTeamWithItsVlans()
        {
            Run(NewTeam1);
            Run($"New-IntelNetTeam -TeamMemberNames '{I350_2}' -TeamMode AdapterFaultTolerance -TeamName Team2");
            // A VLAN can sit on a team, named through -ParentName.
            Run("Add-IntelNetVLAN -ParentName Team1 -VLANID 10");
            Run("Remove-IntelNetTeam -TeamName Team1");
            Assert.Equal(new[] { "Team2" }, Run("Get-IntelNetTeam | Value TeamName"));
            // Removing Team1 also removed its VLAN.
            Assert.Empty(Run("Get-IntelNetVLAN"));

            // Removal also takes piped team objects.
            Run("Get-IntelNetTeam | Remove-IntelNetTeam");
            Assert.Empty(Run("Get-IntelNetTeam"));
            // After removal, the name Team1 and the adapters X710 and I350 are free to form the
            // same team again.
            Assert.Equal(new[] { "Team1" }, Run(NewTeam1 + " | Value TeamName"));
            Assert.Empty(Errors);
        }
    }
}
