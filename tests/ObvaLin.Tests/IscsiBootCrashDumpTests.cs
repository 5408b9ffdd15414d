/*
 * Checks that Set with exactly one of -Enable or -Disable flips the iSCSI boot crash dump state,
 * which Get then reports as a sentence, and that both cmdlets refuse when the processor
 * architecture is IA64. Each test begins with the dump disabled and PROCESSOR_ARCHITECTURE set to
 * AMD64 by the ModuleTest constructor.
 */
using System;
using Xunit;

namespace ObvaLin.Tests
{
    public class IscsiBootCrashDumpTests : ModuleTest
    {
        [Fact]
        public void SetIntelNetIscsiBootCrashDump_EnablesAndDisablesIt()
        {
            Assert.Equal(new[] { "iSCSI boot crash dump is disabled." }, Run("Get-IntelNetIscsiBootCrashDump"));
            Assert.Equal(new[] { "The iSCSI boot crash dump was set." }, Run("Set-IntelNetIscsiBootCrashDump -Enable"));
            Assert.Equal(new[] { "iSCSI boot crash dump is enabled." }, Run("Get-IntelNetIscsiBootCrashDump"));
            Assert.Equal(new[] { "The iSCSI boot crash dump was set." }, Run("Set-IntelNetIscsiBootCrashDump -Disable"));
            Assert.Equal(new[] { "iSCSI boot crash dump is disabled." }, Run("Get-IntelNetIscsiBootCrashDump"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetIntelNetIscsiBootCrashDump_TakesExactlyOneSwitch()
        {
            // Giving both switches together and giving neither are both refused with this same
            // message.
            const string InvalidParameterSet = "The parameters given cannot be used together, or a required parameter is missing.";
            Run("Set-IntelNetIscsiBootCrashDump -Enable -Disable");
            Assert.Equal(new[] { InvalidParameterSet }, Errors);
            Run("Set-IntelNetIscsiBootCrashDump");
            Assert.Equal(new[] { InvalidParameterSet }, Errors);
            // The refused calls leave the dump disabled.
            Assert.Equal(new[] { "iSCSI boot crash dump is disabled." }, Run("Get-IntelNetIscsiBootCrashDump"));
        }

        [Fact]
        public void IscsiBootCrashDump_IsNotForItaniumSystems()
        {
            // The ModuleTest constructor sets AMD64 again before the next test, and tests run one
            // at a time, so this change does not carry over.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "IA64");
            Run("Set-IntelNetIscsiBootCrashDump -Enable");
            Assert.Equal(new[] { "iSCSI boot crash dump is not supported on this operating system." }, Errors);
            Run("Get-IntelNetIscsiBootCrashDump");
            Assert.Equal(new[] { "iSCSI boot crash dump is not supported on this operating system." }, Errors);
        }
    }
}
