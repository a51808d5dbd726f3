/*
 * Named-pipe addresses for the local service; the disks address extends the base.
 */
namespace VeldeDor.Diskache.Service
{
    public static class DiskacheService
    {
        public const string BaseEndpointUriString = "net.pipe://localhost/VeldeDor/DiskacheService/";
        public const string DisksEndpointUriString = BaseEndpointUriString + "Disks/";
    }
}
