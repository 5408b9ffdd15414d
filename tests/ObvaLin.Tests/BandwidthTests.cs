/*
 * xUnit tests for the NIC partition bandwidth cmdlets on the stub machine. The X710 and X710_2
 * names show partitions 1 and 2, each seeded at 50% minimum and 100% maximum, and I350 has no
 * partitioning. The tests check that the minimums must total 100 or all be 0, that a maximum stays
 * within 1 to 100 and is raised to its partition's minimum, and that a refused call leaves the
 * values as they were.
 */
using Xunit;

namespace ObvaLin.Tests
{
    public class BandwidthTests : ModuleTest
    {
        /// <summary>
        /// The leading space lets this hint be appended straight after the rule's sentence in the
        /// expected error.
        /// </summary>
        private const string SeeGetBwHelp = " See Get-Help Set-IntelNetAdapterMinimumBandwidthPercentage and Set-IntelNetAdapterMaximumBandwidthPercentage for the rules.";

        [Fact]
        public void GetIntelNetAdapterBandwidthPercentages_ShowsThePartitions()
        {
            // Each X710 name contributes one row, partitions 1 and 2, at the seeded 50% minimum
            // and 100% maximum.
            Assert.Equal(new[] { "1|50|100", "2|50|100" }, Run("Get-IntelNetAdapter -Name '*X710*' | Get-IntelNetAdapterBandwidthPercentages | Value PartitionNumber,MinBWPercent,MaxBWPercent"));
            Assert.Equal(new[] { "1", "2" }, Run("Get-IntelNetAdapterBandwidthPercentages -Name '*X710*' -NicPartitionView | Value PartitionNumber"));
            Assert.Empty(Errors);

            Assert.Empty(Run($"Get-IntelNetAdapterBandwidthPercentages -Name '{I350}'"));
            Assert.Equal(new[] { "The adapter does not support NIC partitioning." }, Errors);
        }

        [Fact]
        public void SetIntelNetAdapterMinimumBandwidthPercentage_SetsEachPartition()
        {
            // -Partition1 and -Partition2 given through X710 alone set both rows; 30 + 70 makes
            // 100.
            Assert.Equal(new[] { "1|30", "2|70" }, Run($"Set-IntelNetAdapterMinimumBandwidthPercentage -Name '{X710}' -Partition1 30 -Partition2 70 | Value PartitionNumber,MinBWPercent"));

            // 40 + 50 is only 90, so the call is refused.
            Run($"Set-IntelNetAdapterMinimumBandwidthPercentage -Name '{X710}' -Partition1 40 -Partition2 50");
            Assert.Equal(new[] { "The minimum bandwidth percentages of a port's partitions must add up to 100, or all be 0." + SeeGetBwHelp }, Errors);
            Run($"Set-IntelNetAdapterMinimumBandwidthPercentage -Name '{I350}' -Partition1 100");
            Assert.Equal(new[] { "The adapter does not support NIC partitioning." }, Errors);
            // The refused calls left the 30 and 70 set above.
            Assert.Equal(new[] { "30", "70" }, Run("Get-IntelNetAdapterBandwidthPercentages -Name '*X710*' | Value MinBWPercent"));
        }

        [Fact]
        public void SetIntelNetAdapterMaximumBandwidthPercentage_SetsThePartitionsMaximum()
        {
            // The maximum set through X710 lands on partition 1.
            Assert.Equal(new[] { "1|50" }, Run($"Set-IntelNetAdapterMaximumBandwidthPercentage -Name '{X710}' -MaxBwPercent 50 | Value PartitionNumber,MaxBWPercent"));
            // Raising partition 2's minimum to 70 makes the next maximum of 40 fall below it.
            Run($"Set-IntelNetAdapterMinimumBandwidthPercentage -Name '{X710}' -Partition1 30 -Partition2 70");
            Assert.Equal(new[] { "2|70" }, Run($"Set-IntelNetAdapterMaximumBandwidthPercentage -Name '{X710_2}' -MaxBwPercent 40 | Value PartitionNumber,MaxBWPercent"));
            // The 40 is raised to the minimum of 70, with a warning instead of an error.
            Assert.Equal(new[] { "The maximum bandwidth of partition 2 was raised to its minimum, 70%." }, Warnings);

            // 0 lies outside 1 to 100 and is refused.
            Run($"Set-IntelNetAdapterMaximumBandwidthPercentage -Name '{X710}' -MaxBwPercent 0");
            Assert.Equal(new[] { "Each maximum bandwidth percentage must lie between 1 and 100." + SeeGetBwHelp }, Errors);
            // Partition 1 keeps its 50 and partition 2 keeps the raised 70.
            Assert.Equal(new[] { "50", "70" }, Run("Get-IntelNetAdapterBandwidthPercentages -Name '*X710*' | Value MaxBWPercent"));
        }
    }
}
