namespace VeldeDor.Diskache
{
    /// <summary>
    /// States whether a storage stream is opened for reading or for writing.
    /// </summary>
    public enum StreamAccessType
    {
        Read,
        Write
    }
}
