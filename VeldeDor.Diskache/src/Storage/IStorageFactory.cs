/*
 * Factory contract whose Create method returns a storage Stream.
 */
using System.IO;

namespace VeldeDor.Diskache.Storage
{
    public interface IStorageFactory
    {
        Stream Create();
    }
}
