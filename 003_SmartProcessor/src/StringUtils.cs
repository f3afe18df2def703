namespace SmartProcessor
{
    /// <summary>
    /// Fixed-width text for the customer display, whose two lines are written back to back: each
    /// line is cut or filled with spaces to exactly nLength characters; null counts as "".
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Left-aligned: the first nLength characters, filled with spaces on the right.
        /// </summary>
        public static string left(string strText, int nLength)
        {
            return (strText ?? "").PadRight(nLength).Substring(0, nLength);
        }

        /// <summary>
        /// Right-aligned: the last nLength characters, filled with spaces on the left.
        /// </summary>
        public static string right(string strText, int nLength)
        {
            string str = (strText ?? "").PadLeft(nLength);
            return str.Substring(str.Length - nLength);
        }
    }
}
