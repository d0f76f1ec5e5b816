namespace FenleNo
{
    /// <summary>
    /// Orders null and empty names after all others; the rest compare ordinally ignoring case.
    /// </summary>
    public class NullValueStringComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (string.IsNullOrEmpty(x))
                return string.IsNullOrEmpty(y) ? 0 : 1;
            return string.IsNullOrEmpty(y) ? -1 : StringComparer.OrdinalIgnoreCase.Compare(x, y);
        }
    }
}
