namespace Utilities
{
    public static class Cryptography
    {
        /// <summary>The MD5 of a file's bytes as lowercase hex, to tell whether a file changed.</summary>
        public static string CalculateMD5(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // ToHexString gives uppercase, and it is lowered here. The 16 hash bytes become 32
                // hex characters.
                return Convert.ToHexString(md5.ComputeHash(stream)).ToLowerInvariant();
            }
        }
    }
}
