/*
 * Runs three separate WMI queries, one each for volumes, disk partitions and logical disks, each
 * on its own Task.Factory.StartNew task. Each returned object goes through ChooseSucceeded with
 * the matching type's From method, and the results are gathered into an array. The methods share
 * no state and can be called in any order.
 */
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using VeldeDor.Diskache.DiskObjects;

namespace VeldeDor.Diskache.Manager
{
    public static class Utils
    {
        public static Task<Volume[]> GetVolumes() => Task.Factory.StartNew(() =>
        {
            var scope = new ManagementScope
            {

            };
            var selectQuery = new ObjectQuery("SELECT * FROM Win32_Volume");

            // The searcher is disposed when the lambda returns, so ToArray must finish enumerating
            // the results before that happens.
            using var searcher = new ManagementObjectSearcher(scope, selectQuery);

            return searcher.Get()
                .OfType<ManagementObject>()
                .ChooseSucceeded(Volume.From)
                .ToArray();
        });

        public static Task<Partition[]> GetPartitions() => Task.Factory.StartNew(() =>
        {
            var scope = new ManagementScope
            {

            };
            // WMI itself drops partitions whose DiskIndex is null.
            var selectQuery = new ObjectQuery("SELECT * FROM Win32_DiskPartition WHERE DiskIndex IS NOT NULL");

            using var searcher = new ManagementObjectSearcher(scope, selectQuery);

            return searcher.Get()
                .OfType<ManagementObject>().Select(o =>
                {
                    foreach (PropertyData p in o.Properties) { }

                    return o;
                })
                .ChooseSucceeded(Partition.From)
                .ToArray();
        });

        public static Task<LogicalDisk[]> GetLogicalDisks() => Task.Factory.StartNew(() =>
        {
            var scope = new ManagementScope
            {

            };
            var selectQuery = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");

            using var searcher = new ManagementObjectSearcher(scope, selectQuery);

            return searcher.Get()
                .OfType<ManagementObject>()
                .ChooseSucceeded(LogicalDisk.From)
                .ToArray();
        });
    }

}
