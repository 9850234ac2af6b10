namespace SyriVel
{
    /// <summary>
    /// Hidden strings: gives a marker that names the string's number, never the string itself.
    /// </summary>
    public static class gx
    {
        public static string axa(int n) => "[" + n + "]";
    }
}
