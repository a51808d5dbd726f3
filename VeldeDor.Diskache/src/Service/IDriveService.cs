/*
 * WCF contract to list drives, create one from a DriveConfig, and remove one.
 */
using System;
using System.ServiceModel;

namespace VeldeDor.Diskache.Service
{
    [ServiceContract]
    public interface IDriveService
    {
        [OperationContract]
        string[] GetDrives();
        [OperationContract]
        String CreateDrive(DriveConfig driveConfig);
        [OperationContract]
        void RemoveDrive(string drive);
    }
  
}
