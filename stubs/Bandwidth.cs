// Part of the stand-in CIM provider: NIC partition bandwidth. Each partition of the X710 port holds its
// minimum and maximum bandwidth percentages (IANet_PartitionBandwidth); IANet_NetService reads and sets them.
using System;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    public static partial class Machine
    {
        private const uint NPAR_MAX_RULES = 872415423;
        private const uint NPAR_MAX_ADJUSTED = 872415427;
        private const uint NPAR_MIN_RULES = 872415442;

        private static void SeedBandwidth()
        {
            Declare(IntelNcs2, "IANet_PartitionBandwidth : CIM_SettingData", "DeviceGuid key, PartitionNumber UInt16, PortNumber UInt16, MinBWPercent UInt32, MaxBWPercent UInt32");
            foreach (CimInstance adapter in All("IANet_PhysicalEthernetAdapter").Where(a => (ushort)a["PartitionNumber"] > 0))
            {
                New("IANet_PartitionBandwidth", "DeviceGuid", adapter["DeviceID"], "PartitionNumber", adapter["PartitionNumber"],
                    "PortNumber", adapter["PortNumber"], "MinBWPercent", 50u, "MaxBWPercent", 100u);
            }

            On("IANet_NetService", "GetPartitionsForPort", c =>
            {
                CimInstance own = One("IANet_PartitionBandwidth", "DeviceGuid", c.Text("szDeviceID"));
                if (own == null)
                    c.Stop("The adapter does not support NIC partitioning.");
                else
                    c.Return("Partitions", All("IANet_PartitionBandwidth").Where(p => p.Text("PortNumber") == own.Text("PortNumber"))
                        .OrderBy(p => (ushort)p["PartitionNumber"]).Select(Copy).ToArray());
            });
            On("IANet_NetService", "ValidateAndSetBandwidthsForPort", c =>
            {
                CimInstance[] partitions = (CimInstance[])c["partitions"];
                uint[] minimums = partitions.Select(p => (uint)p["MinBWPercent"]).ToArray(), maximums = partitions.Select(p => (uint)p["MaxBWPercent"]).ToArray();
                if (partitions.Any(p => Find(p, false) == null))
                    c.Stop("A partition given is not a partition of this machine.");
                else if (minimums.Sum(m => m) != 100 && minimums.Any(m => m != 0))
                    c.Stop("The minimum bandwidth percentages of a port's partitions must add up to 100, or all be 0.", NPAR_MIN_RULES);
                else if (maximums.Any(m => m < 1 || m > 100))
                    c.Stop("Each maximum bandwidth percentage must lie between 1 and 100.", NPAR_MAX_RULES);
                if (c.Stopped)
                    return;
                for (int i = 0; i < partitions.Length; i++)
                {
                    if (maximums[i] < minimums[i])
                    {
                        maximums[i] = minimums[i];
                        c.Inform(NPAR_MAX_ADJUSTED, string.Format("The maximum bandwidth of partition {0} was raised to its minimum, {1}%.", partitions[i]["PartitionNumber"], minimums[i]));
                    }
                    if (Convert.ToUInt32(c["SetValuesOnNoError"]) != 0)
                    {
                        CimInstance stored = Find(partitions[i], true);
                        stored["MinBWPercent"] = minimums[i];
                        stored["MaxBWPercent"] = maximums[i];
                    }
                }
            });
        }
    }
}
