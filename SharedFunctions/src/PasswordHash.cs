using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Linq;

namespace SharedFunctions
{
    /// <summary>
    /// Hash format: 49 bytes in Base64, byte 0 a zero marker, bytes 1-16 the salt, bytes 17-48 a
    /// 32-byte PBKDF2 key from 1000 iterations.
    /// </summary>
    public static class PasswordHash
    {
        /// <summary>
        /// returns a bool indicating whether the password is valid against that supplied
        /// with the hash we can not retrieve the password from the supplied value, only
        /// check it with the supplied password
        /// </summary>
        /// <param name="hashedPassword">the password hash</param>
        /// <param name="password">the password input</param>
        /// <returns>returns whether the password is valid</returns>
        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            // A missing stored hash means no match rather than an error, but a null password still
            // throws.
            if (hashedPassword == null)
            {
                return false;
            }
            if (password == null) throw new ArgumentNullException(nameof(password));

            byte[] generatedKey;
            // Throws FormatException if the stored value is not valid Base64.
            byte[] src = Convert.FromBase64String(hashedPassword); //we convert our hashed password from base64

            //return false
            if ((src.Length != 0x31) || (src[0] != 0))
            {
                return false;
            }

            byte[] salt = new byte[0x10];
            byte[] storedKey = new byte[0x20];
            Buffer.BlockCopy(src, 1, salt, 0, 0x10);
            Buffer.BlockCopy(src, 0x11, storedKey, 0, 0x20);

            // The same salt and iteration count as HashPassword, or equal passwords would not give
            // equal keys.
            using (var bytes = new Rfc2898DeriveBytes(password, salt, 0x3e8))
            {
                generatedKey = bytes.GetBytes(0x20);
            }
            return storedKey.SequenceEqual(generatedKey);
        }

        public static string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            byte[] salt;
            byte[] key;
            // A fresh 16-byte random salt per call, so hashing the same password twice gives
            // different strings.
            using (var bytes = new Rfc2898DeriveBytes(password, 0x10, 0x3e8))
            {
                salt = bytes.Salt;
                key = bytes.GetBytes(0x20);
            }
            byte[] dst = new byte[0x31];
            Buffer.BlockCopy(salt, 0, dst, 1, 0x10);
            Buffer.BlockCopy(key, 0, dst, 0x11, 0x20);
            return Convert.ToBase64String(dst);
        }
    }
}
