/*
 * Declares the two-call contract, Start then Stop, for a hosted service.
 */
namespace VeldeDor.Diskache.Service
{
    using System.ServiceModel.Channels;
    using log4net;
    using VirtualDisk;

    interface IWindowsService
    {
        void Start();
        void Stop();
    }
}
