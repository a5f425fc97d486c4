using System;
using System.Security.Cryptography;

namespace Mimerex.ImportPortraitsFiles
{
    /// <summary>
    /// A person's portrait and the hash stored beside it.
    /// </summary>
    public class Person
    {
        public byte[] Portrait { get; set; }

        /// <summary>
        /// SHA-256 of the portrait bytes as hex, null when there is no portrait.
        /// </summary>
        public string Hash
        {
            get { return Portrait == null ? null : Convert.ToHexString(SHA256.HashData(Portrait)); }
        }
    }
}
