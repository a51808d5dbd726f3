using System.Globalization;
using VeldeDor.Diskache.Contracts;

namespace VeldeDor.Diskache {
    /// <summary>
    /// Sizes as text: a whole number of bytes, optionally followed by K, M, G or T (binary
    /// multiples). Convert picks the largest suffix that divides the size, so its text reads back
    /// through ParseSize exactly.
    /// </summary>
    public static class BytesToStringConverter {
        const string suffixes = "KMGT";

        /// <summary>
        /// Text that is not a number throws FormatException; a size past UInt64 throws
        /// OverflowException.
        /// </summary>
        public static ulong ParseSize(string size) {
            Arg.IsNotNull(size, "size");

            int power = size.Length == 0 ? 0 : suffixes.IndexOf(char.ToUpperInvariant(size[size.Length - 1])) + 1;
            var result = ulong.Parse(power == 0 ? size : size.Substring(0, size.Length - 1),
                NumberStyles.None, CultureInfo.InvariantCulture);
            for (; power > 0; power--)
                result = checked(result * 1024);
            return result;
        }

        public static string Convert(ulong size) {
            int power = 0;
            while (size != 0 && power < suffixes.Length && size % 1024 == 0) {
                size /= 1024;
                power++;
            }
            var number = size.ToString(CultureInfo.InvariantCulture);
            return power == 0 ? number : number + suffixes[power - 1];
        }
    }
}
