namespace VeldeDor.Diskache.Licensing
{
    /// <summary>
    /// The licensee's identity, kept as JSON in the file that LicenseeInfoPathFile points to.
    /// </summary>
    public class LicenseeInfo
    {
        public string Licensee { get; set; }
        public string Secret { get; set; }
    }
}
