/*
 * Drives the FCoE cmdlets through ModuleTest.Run and checks both their text output and the single
 * error each refusal writes. Every test starts from the same machine state because the ModuleTest
 * constructor resets Machine, so ports added or settings changed in one test never reach another.
 * Results are compared as text from the Value filter, which joins the named properties of each
 * result with '|'. The I350 adapter stands for an adapter without FCoE, and several cmdlets are
 * also checked against it.
 */
using Xunit;

namespace ObvaLin.Tests
{
    public class FcoeTests : ModuleTest
    {
        /// <summary>
        /// Expected text of the error written when an FCoE cmdlet is aimed at an adapter without
        /// FCoE, the case the I350 adapter exercises throughout.
        /// </summary>
        private const string FCoERequired = "Fibre Channel over Ethernet (FCoE) is not installed or not supported by this adapter.";

        [Fact]
        public void GetIntelNetFcoeSetting_ListsTheFcoeAdaptersSettingsAndNarrows()
        {
            // With no filter the test expects two FCoE adapters, each listing Link Down Timeout
            // and then FCoE Boot; the next two lines narrow the list, first by name plus display
            // name, then by piped adapter plus registry keyword.
            Assert.Equal(new[] { "Link Down Timeout|30", "FCoE Boot|Disabled", "Link Down Timeout|30", "FCoE Boot|Disabled" }, Run("Get-IntelNetFcoeSetting | Value DisplayName,DisplayValue"));
            // The disabled FCoE Boot setting reads back as CurrentValue 0, the value the Set test
            // changes to 1.
            Assert.Equal(new[] { "0" }, Run($"Get-IntelNetFcoeSetting -Name '{X710}' -DisplayName 'FCoE Boot' | Value CurrentValue"));
            Assert.Equal(new[] { "30" }, Run($"Get-IntelNetAdapter -Name '{X710_2}' | Get-IntelNetFcoeSetting -RegistryKeyword LinkDownTimeout | Value CurrentValue"));

            // Run clears Errors before each call, so this checks that the I350 query returned
            // nothing and wrote exactly the one FCoE message.
            Assert.Empty(Run($"Get-IntelNetFcoeSetting -Name '{I350}'"));
            Assert.Equal(new[] { FCoERequired }, Errors);
        }

        [Fact]
        public void SetIntelNetFcoeSetting_ChangesAndResetsASetting()
        {
            // Set returns the changed setting, so CurrentValue and DisplayValue can be checked
            // from its own output: Enabled maps to 1.
            Assert.Equal(new[] { "1|Enabled" }, Run($"Set-IntelNetFcoeSetting -Name '{X710}' -DisplayName 'FCoE Boot' -DisplayValue Enabled | Value CurrentValue,DisplayValue"));
            Assert.Equal(new[] { "60" }, Run($"Set-IntelNetFcoeSetting -Name '{X710}' -RegistryKeyword LinkDownTimeout -RegistryValue 60 | Value DisplayValue"));
            // After the line above set 60, -Reset on the piped setting brings LinkDownTimeout back
            // to 30, the value the Get test expects.
            Assert.Equal(new[] { "30" }, Run($"Get-IntelNetFcoeSetting -Name '{X710}' -RegistryKeyword LinkDownTimeout | Set-IntelNetFcoeSetting -Reset | Value CurrentValue"));

            // 256 is one past the top of the range 1 to 255 that the error message quotes, so it
            // is refused.
            Run($"Set-IntelNetFcoeSetting -Name '{X710}' -RegistryKeyword LinkDownTimeout -RegistryValue 256");
            Assert.Equal(new[] { "256 is not a valid value for Link Down Timeout. Possible values: 1 to 255 in steps of 1." }, Errors);
            Run($"Set-IntelNetFcoeSetting -Name '{I350}' -RegistryKeyword LinkDownTimeout -RegistryValue 60");
            Assert.Equal(new[] { FCoERequired }, Errors);
        }

        [Fact]
        public void AddAndRemoveIntelNetFcoeVirtualPort_ChangeThePorts()
        {
            // The lower-case name given is echoed back upper-case, and VirtualPort is True for a
            // port added this way.
            Assert.Equal(new[] { "10:00:00:1B:21:5A:7C:99|True" }, Run($"Add-IntelNetFcoeVirtualPort -Name '{X710}' -WorldWidePortName '10:00:00:1b:21:5a:7c:99' | Value WorldWidePortName,VirtualPort"));
            // With -Generate the cmdlet picks the name itself; the expected
            // 21:00:00:1B:21:5A:7C:01 shares its last seven bytes with the physical port
            // 10:00:00:1B:21:5A:7C:01 listed below.
            Assert.Equal(new[] { "21:00:00:1B:21:5A:7C:01" }, Run($"Get-IntelNetAdapter -Name '{X710}' | Add-IntelNetFcoeVirtualPort -Generate | Value WorldWidePortName"));
            // The physical port and both new virtual ports are listed in ascending name order.
            Assert.Equal(new[] { "10:00:00:1B:21:5A:7C:01", "10:00:00:1B:21:5A:7C:99", "21:00:00:1B:21:5A:7C:01" }, Run($"Get-IntelNetFcoePort -Name '{X710}' | Value WorldWidePortName"));

            Run($"Remove-IntelNetFcoeVirtualPort -Name '{X710}' -WorldWidePortName '10:00:00:1B:21:5A:7C:99'");
            // -Port takes port objects from a wildcard search; '21:*' matches only the generated
            // port.
            Run("Remove-IntelNetFcoeVirtualPort -Port (Get-IntelNetFcoePort -WorldWidePortName '21:*')");
            Assert.Equal(new[] { "10:00:00:1B:21:5A:7C:01" }, Run($"Get-IntelNetFcoePort -Name '{X710}' | Value WorldWidePortName"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void AddAndRemoveIntelNetFcoeVirtualPort_RefuseBadNamesAndPhysicalPorts()
        {
            // Seven bytes instead of eight makes the name malformed.
            Run($"Add-IntelNetFcoeVirtualPort -Name '{X710}' -WorldWidePortName '10:00:00:1B:21:5A:7C'");
            Assert.Equal(new[] { "10:00:00:1B:21:5A:7C is not a World Wide Port Name: eight hexadecimal bytes separated by colons." }, Errors);
            // 10:00:00:1B:21:5A:7C:02 is not among X710's ports listed in the previous test, so
            // the in-use check spans adapters.
            Run($"Add-IntelNetFcoeVirtualPort -Name '{X710}' -WorldWidePortName '10:00:00:1B:21:5A:7C:02'");
            Assert.Equal(new[] { "The World Wide Port Name 10:00:00:1B:21:5A:7C:02 is in use already." }, Errors);
            Run($"Add-IntelNetFcoeVirtualPort -Name '{I350}' -Generate");
            Assert.Equal(new[] { FCoERequired }, Errors);
            // Removing the physical port is refused with a message naming it as not a virtual
            // port.
            Run($"Remove-IntelNetFcoeVirtualPort -Name '{X710}' -WorldWidePortName '10:00:00:1B:21:5A:7C:01'");
            Assert.Equal(new[] { $"10:00:00:1B:21:5A:7C:01 is not a virtual port of {X710}." }, Errors);
            // None of the refused calls changed anything: the two ports present at the start
            // remain.
            Assert.Equal(2, Run("Get-IntelNetFcoePort").Count);
        }

        [Fact]
        public void FcoeFabricPortTargetLunAndVlan_FilterAsAsked()
        {
            // Wildcards match the whole colon-separated name, so '*:82' selects a fabric by its
            // last byte.
            Assert.Equal(new[] { "10:00:00:05:1E:0E:E4:82" }, Run("Get-IntelNetFcoeFabric -FabricName '*:82' | Value FabricName"));
            Assert.Equal(new[] { "10:00:00:1B:21:5A:7C:02" }, Run("Get-IntelNetFcoePort -Fabric (Get-IntelNetFcoeFabric -FabricName '*:82') | Value WorldWidePortName"));
            // The targets of all X710 ports come back together from the piped ports.
            Assert.Equal(new[] { "50:06:01:61:3E:A0:1B:01", "50:06:01:61:3E:A0:1B:02" }, Run($"Get-IntelNetFcoeTarget -Port (Get-IntelNetFcoePort -Name '{X710}') | Value WorldWidePortName"));
            // '*:62:*' matches a byte in the middle of a target name; that target expects LUNs 0
            // and 1.
            Assert.Equal(new[] { "0", "1" }, Run("Get-IntelNetFcoeLun -Target (Get-IntelNetFcoeTarget -WorldWidePortName '*:62:*') | Value ID"));
            // Two results with ID 1 show that the same LUN ID can appear more than once on one
            // adapter.
            Assert.Equal(new[] { "1", "1" }, Run($"Get-IntelNetFcoeLun -Name '{X710}' -ID 1 | Value ID"));
            Assert.Equal(new[] { "1003" }, Run("Get-IntelNetFcoeVLAN -VLANID 1003 | Value VLANID"));
            // Without a filter, four FCoE VLANs come back.
            Assert.Equal(4, Run("Get-IntelNetFcoeVLAN").Count);

            Assert.Empty(Run($"Get-IntelNetFcoeVLAN -Name '{I350}'"));
            Assert.Equal(new[] { FCoERequired }, Errors);
        }
    }
}
