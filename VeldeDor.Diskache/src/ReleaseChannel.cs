/*
 * Release channels a build can follow: release or preview.
 */
namespace VeldeDor.Diskache
{
    public enum ReleaseChannel
    {
        Release,
        Preview
    }
}
