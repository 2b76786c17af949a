// Stand-in for NationalInstruments.WIF.Utils' EncryptPassword, which can't be had here: the keys
// that the page posts to the device for a new admin password, computed from the password.
using System;
using System.Text;

namespace NationalInstruments.WIF.Utils
{
    public static class EncryptPassword
    {
        /// <summary>
        /// Four keys, the MD5 of the password read as four little-endian words.
        /// </summary>
        public static uint[] Encrypt(string password)
        {
            byte[] hash = new MD5Managed().ComputeHash(Encoding.UTF8.GetBytes(password));
            uint[] keys = new uint[4];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = BitConverter.ToUInt32(hash, i * 4);
            }
            return keys;
        }
    }
}
