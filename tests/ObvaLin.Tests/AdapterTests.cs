/*
 * xUnit tests that run the adapter cmdlets as PowerShell scripts against the stub Machine and
 * check what they print, warn and report: lookup by wildcard name, settings, performance profiles,
 * status views, identify and diagnostics. Run takes a script and gives its output lines; the Value
 * command turns each object into its named properties joined by '|'. The back-to-back
 * single-message checks rely on Errors and Warnings holding only what the latest Run reported.
 * Tests expect the seeded values at their start, such as Jumbo Packet 1514. The extern alias lets
 * a test reach the stub assembly's Microsoft.Win32.Registry.
 */
extern alias Stubs;
using System.Threading;
using ObvaLin.Stubs;
using Xunit;

namespace ObvaLin.Tests
{
    public class AdapterTests : ModuleTest
    {
        [Fact]
        public void GetIntelNetAdapter_ListsThePresentAdapters()
        {
            // All four adapters come back in this order. A name matching nothing gives an empty
            // result rather than an error, as the Errors check below confirms.
            Assert.Equal(new[] { X710, X710_2, I350, I350_2 }, Run("Get-IntelNetAdapter | Value Name"));
            Assert.Equal(new[] { X710, X710_2 }, Run("Get-IntelNetAdapter -Name '*X710*' | Value Name"));
            Assert.Empty(Run("Get-IntelNetAdapter -Name NoSuchAdapter"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void GetIntelNetAdapter_TakesWildcardsAndQuotesInNames()
        {
            // '?' stands for one character, so this pattern matches I350_2's name; the parentheses
            // stay literal because PowerShell wildcards give them no meaning.
            Assert.Equal(new[] { I350_2 }, Run("Get-IntelNetAdapter -Name 'Intel(R) Ethernet Server Adapter I350-T2 ?2' | Value Name"));
            // PowerShell sees a double-quoted name holding a single quote and a trailing
            // backslash, both literal there. Such a name must match nothing and must not raise an
            // error.
            Assert.Empty(Run("Get-IntelNetAdapter -Name \"Intel(R) Ethernet Server Adapter I350-T2 '2\\\""));
            Assert.Empty(Errors);
        }

        [Fact]
        public void GetIntelNetAdapterSetting_ListsTheVisibleSettingsAndNarrows()
        {
            // These are I350's visible settings, in the order the cmdlet emits them; any other
            // setting it holds must not appear.
            Assert.Equal(new[] { "*JumboPacket", "*InterruptModeration", "*ReceiveBuffers", "LLIPorts" },
                Run($"Get-IntelNetAdapter -Name '{I350}' | Get-IntelNetAdapterSetting | Value RegistryKeyword"));
            // '*X710*' matches both X710 names, so one row comes back for each, both at the seeded
            // 1514.
            Assert.Equal(new[] { "1514|Disabled", "1514|Disabled" },
                Run("Get-IntelNetAdapterSetting -Name '*X710*' -DisplayName 'Jumbo Packet' | Value CurrentValue,DisplayValue"));
            Assert.Equal(new[] { "Receive Buffers|512" }, Run($"Get-IntelNetAdapterSetting -Name '{I350}' -RegistryKeyword '*ReceiveBuffers' | Value DisplayName,DisplayValue"));
        }

        [Fact]
        public void SetIntelNetAdapterSetting_ChangesAndResetsValues()
        {
            // The lowercase '9014 bytes' is accepted and comes back as '9014 Bytes', so display
            // values match regardless of case; 9014 is the registry value behind that display
            // value.
            Assert.Equal(new[] { "9014|9014 Bytes" }, Run($"Set-IntelNetAdapterSetting -Name '{X710}' -DisplayName 'Jumbo Packet' -DisplayValue '9014 bytes' | Value CurrentValue,DisplayValue"));
            Assert.Equal(new[] { "1024|1024" }, Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*ReceiveBuffers' -RegistryValue 1024 | Value CurrentValue,DisplayValue"));
            // LLIPorts takes a list: the comma in the script passes two ports, and CurrentValues
            // shows both.
            Assert.Equal(new[] { "80,443" }, Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword LLIPorts -RegistryValue 80,443 | Value CurrentValues"));
            // Only X710 was changed; X710_2 keeps Disabled.
            Assert.Equal(new[] { "9014 Bytes", "Disabled" }, Run("Get-IntelNetAdapterSetting -Name '*X710*' -RegistryKeyword '*JumboPacket' | Value DisplayValue"));

            // Piping the setting object into -Reset restores the seeded 1514.
            Assert.Equal(new[] { "1514|Disabled" }, Run($"Get-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*JumboPacket' | Set-IntelNetAdapterSetting -Reset | Value CurrentValue,DisplayValue"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetIntelNetAdapterSetting_RefusesWhatTheSettingDoesNotTake()
        {
            Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*ReceiveBuffers' -RegistryValue 1025");
            // Valid values run from 128 in steps of 8: 1024 is 128 + 112 × 8 and passes, but 1025
            // falls between steps.
            Assert.Equal(new[] { "1025 is not a valid value for Receive Buffers. Possible values: 128 to 4096 in steps of 8." }, Errors);
            Run($"Set-IntelNetAdapterSetting -Name '{X710}' -DisplayName 'Jumbo Packet' -DisplayValue '9000 Bytes'");
            Assert.Equal(new[] { "9000 Bytes is not a valid value for Jumbo Packet. Possible values: Disabled, 4088 Bytes, 9014 Bytes." }, Errors);
            // The reset of *NumaNodeId fails, so nothing is returned and exactly one error names
            // the keyword.
            Assert.Empty(Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*NumaNodeId' -Reset"));
            Assert.StartsWith("Failed to set the setting *NumaNodeId on ", Assert.Single(Errors));
            // A value and -Reset in one call are refused outright.
            Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*ReceiveBuffers' -RegistryValue 1024 -Reset");
            Assert.Contains("cannot be used together", Assert.Single(Errors));

            // None of the refused calls changed anything, so the values are still 1514, 512 and 0.
            // The doubled braces are C# interpolation escapes and reach PowerShell as single
            // braces. The rows follow the cmdlet's setting order, not the order of the -in list.
            Assert.Equal(new[] { "1514", "512", "0" }, Run($"Get-IntelNetAdapterSetting -Name '{X710}' | Where-Object {{ $_.CimInstanceProperties['RegistryKeyword'].Value -in '*ReceiveBuffers','*JumboPacket','*NumaNodeId' }} | Value CurrentValue"));
        }

        [Fact]
        public void SetIntelNetAdapterSetting_WarnsOfTheRestartAndSkipsWhatIsUnchanged()
        {
            // Setting SR-IOV to Disabled stores 0 and warns that a restart is needed.
            Assert.Equal(new[] { "0" }, Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*SRIOV' -DisplayValue Disabled | Value CurrentValue"));
            Assert.Equal(new[] { "The computer must restart for the SR-IOV change to take effect." }, Warnings);

            // Setting the same value again yields no output, no warning and no error, because an
            // unchanged setting is skipped.
            Assert.Empty(Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*SRIOV' -RegistryValue 0"));
            Assert.Empty(Warnings);
            Assert.Empty(Errors);
        }

        [Fact]
        public void GetIntelNetAdapterProfileSettings_ShowsTheProfilesValues()
        {
            // The StorageServer profile's values are listed per registry keyword, with no change
            // made to the adapter.
            Assert.Equal(new[] { "*JumboPacket|9014", "*ReceiveBuffers|4096", "*RSS|1" },
                Run($"Get-IntelNetAdapterProfileSettings -Name '{X710}' -ProfileName StorageServer | Value RegistryKeyword,CurrentValue"));
            Assert.Equal(new[] { "*InterruptModeration|0", "*ReceiveBuffers|256", "*RSS|1" },
                Run($"Get-IntelNetAdapter -Name '{X710_2}' | Get-IntelNetAdapterProfileSettings -ProfileName LowLatency | Value RegistryKeyword,CurrentValue"));
            // Jumbo Packet is still 1514 after the listings above, so listing a profile does not
            // apply it.
            Assert.Equal(new[] { "1514" }, Run($"Get-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*JumboPacket' | Value CurrentValue"));

            // I350 refuses profiles, giving no output and one error that names it.
            Assert.Empty(Run($"Get-IntelNetAdapterProfileSettings -Name '{I350}' -ProfileName 'Storage+VirtualizationServer'"));
            Assert.Equal(new[] { I350 + " does not support performance profiles." }, Errors);
        }

        [Fact]
        public void GetIntelNetAdapterStatus_GeneralShowsEachAdapter()
        {
            // In PowerShell the comma binds tighter than -join, so the four properties form one
            // array and become one row per adapter. I350_2 has no link, which is why it shows 'Not
            // available'.
            Assert.Equal(new[] { X710 + "|10 Gbps/Full Duplex|Fiber|Not Supported", X710_2 + "|10 Gbps/Full Duplex|Fiber|Not Supported", I350 + "|1 Gbps/Full Duplex|Copper|Enabled", I350_2 + "|Not available|Copper|Enabled" },
                Run("Get-IntelNetAdapterStatus -Status General | ForEach-Object { $_.Name, $_.LinkStatus, $_.MediaTypeString, $_.EEEString -join '|' }"));
        }

        [Fact]
        public void GetIntelNetAdapterStatus_DcbAndFcoeNeedTheirCapability()
        {
            // Only X710 answers, with two DCB rows. The error comes from I350, since X710 still
            // succeeds until the registry key is cleared below.
            Assert.Equal(new[] { "Quality of Service|Enabled", "DCBX Willing Mode|Enabled" },
                Run($"Get-IntelNetAdapterStatus -Status DCB -Name '{X710}','{I350}' | ForEach-Object {{ $_.DisplayName, $_.DisplayValue -join '|' }}"));
            Assert.Equal(new[] { "Data Center Bridging (DCB) is not installed or not supported by this adapter." }, Errors);
            // Without -Name the command returns four rows and no error, so an adapter lacking DCB
            // is skipped silently unless it was named.
            Assert.Equal(4, Run("Get-IntelNetAdapterStatus -Status DCB").Count);
            Assert.Empty(Errors);

            // Both X710 names report FCoE receive frames; I350, named alone, must fail.
            Assert.Equal(new[] { "184230", "368460" }, Run("Get-IntelNetAdapterStatus -Status FCoE -Name '*X710*' | Value RxFrames"));
            Run($"Get-IntelNetAdapterStatus -Status FCoE -Name '{I350}'");
            Assert.Equal(new[] { "Fibre Channel over Ethernet (FCoE) is not installed or not supported by this adapter." }, Errors);

            // Without Intel's install key, neither DCB nor FCoE counts as installed.
            Stubs::Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel").Clear();
            Run($"Get-IntelNetAdapterStatus -Status DCB -Name '{X710}'");
            Assert.Equal(new[] { "Data Center Bridging (DCB) is not installed or not supported by this adapter." }, Errors);
            Run($"Get-IntelNetAdapterStatus -Status FCoE -Name '{X710}'");
            Assert.Equal(new[] { "Fibre Channel over Ethernet (FCoE) is not installed or not supported by this adapter." }, Errors);
        }

        [Fact]
        public void GetIntelNetAdapterStatus_VirtualizationNeedsSRIOV()
        {
            // X710's virtualization view has one Default row, two VMQ rows and two SR-IOV rows,
            // whose CPUID reads VCPU.
            Assert.Equal(new[] { "Default|0|0|10235", "VMQ|1|2|884", "VMQ|2|4|90", "SR-IOV|1|VCPU|5120", "SR-IOV|2|VCPU|48" },
                Run($"Get-IntelNetAdapterStatus -Status Virtualization -Name '{X710}' | ForEach-Object {{ $_.Type, $_.VportID, $_.CPUID, $_.RxPackets -join '|' }}"));

            // With SR-IOV off on X710, both named adapters give no rows, and each gives its own
            // copy of the message.
            Run($"Set-IntelNetAdapterSetting -Name '{X710}' -RegistryKeyword '*SRIOV' -RegistryValue 0");
            Assert.Empty(Run($"Get-IntelNetAdapterStatus -Status Virtualization -Name '{X710}','{I350}'"));
            Assert.Equal(2, Errors.FindAll(e => e == "SR-IOV is not supported or not enabled on this adapter.").Count);
        }

        [Fact]
        public void TestIntelNetIdentifyAdapter_BlinksForTheSecondsGiven()
        {
            // X710's device ID, which Machine.IsBlinking takes to report the blink state.
            const string X710Id = "{2B8E4A10-7C31-4F6A-9E52-0D5C1A710001}";
            // AddScript appends to the shell's command list, so it is cleared first to run only
            // this script.
            Shell.Commands.Clear();
            Shell.AddScript($"Test-IntelNetIdentifyAdapter -Name '{X710}' -Seconds 1");
            // The script runs asynchronously so the loop can watch the blink state while the
            // cmdlet waits out its second.
            var run = Shell.BeginInvoke();
            bool bBlinked = false;
            while (!run.IsCompleted)
            {
                // Polling every 20 ms catches the blink well within the one second, and the OR
                // keeps it once it has been seen.
                bBlinked |= Machine.IsBlinking(X710Id);
                Thread.Sleep(20);
            }
            Shell.EndInvoke(run);

            Assert.True(bBlinked);
            // Once the run has ended, the adapter must have stopped blinking.
            Assert.False(Machine.IsBlinking(X710Id));
            // This run bypasses Run, so its errors are read from the shell's own error stream.
            Assert.Empty(Shell.Streams.Error);
        }

        [Fact]
        public void TestIntelNetIdentifyAdapter_RefusesLowPowerBadSecondsAndNoCapability()
        {
            // I350_2 is in low power, which blocks identify before the Seconds value matters.
            Run($"Test-IntelNetIdentifyAdapter -Name '{I350_2}' -Seconds 1");
            Assert.Equal(new[] { "The adapter is in its low power state; bring it out of low power and try again." }, Errors);
            // 0 and 121, just outside both ends of the accepted range, are refused with the same
            // message.
            Run($"Test-IntelNetIdentifyAdapter -Name '{X710}' -Seconds 121");
            Assert.Equal(new[] { "The value of the Seconds parameter is not a valid integer." }, Errors);
            Run($"Test-IntelNetIdentifyAdapter -Name '{X710}' -Seconds 0");
            Assert.Equal(new[] { "The value of the Seconds parameter is not a valid integer." }, Errors);
            // X710_2 lacks the identify capability, even though X710 has it.
            Run($"Test-IntelNetIdentifyAdapter -Name '{X710_2}' -Seconds 1");
            Assert.Equal(new[] { "This test is not supported by the adapter." }, Errors);
        }

        [Fact]
        public void TestIntelNetDiagnostics_RunsTheChosenTestsOnTheAdaptersState()
        {
            // Each DiagnosticName carries the adapter name in parentheses. X710's link passes and
            // reports its speed, while I350_2, with no link, fails.
            Assert.Equal(new[] { $"Connection Test ({X710})|Passed: link is up at 10 Gbps/Full Duplex.", $"Connection Test ({I350_2})|Failed: no link; check the cable and the link partner." },
                Run($"Test-IntelNetDiagnostics -Name '{X710}','{I350_2}' -Test Connection | Value DiagnosticName,ExtendedResult"));
            Assert.Equal(new[] { "Failed: the adapter is in its low power state." }, Run($"Test-IntelNetDiagnostics -Name '{I350_2}' -Test Hardware | Value ExtendedResult"));
            // -Test All runs three tests on I350, one result each.
            Assert.Equal(3, Run($"Get-IntelNetAdapter -Name '{I350}' | Test-IntelNetDiagnostics -Test All").Count);

            // The Cable test cannot run on X710, so nothing is returned and the error names the
            // adapter.
            Assert.Empty(Run($"Test-IntelNetDiagnostics -Name '{X710}' -Test Cable"));
            Assert.Equal(new[] { $"The requested diagnostic test cannot be run on {X710}." }, Errors);
        }
    }
}
