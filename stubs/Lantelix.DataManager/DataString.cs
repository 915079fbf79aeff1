// Stand-in for the maker's Lantelix.DataManager.DataString, which cannot be had (see README):
// a byte string with the members the launcher calls, written from its callers.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lantelix.DataManager
{
    public class DataString
    {
        private byte[] data;

        public DataString() : this(new byte[0]) { }

        public DataString(byte[] data)
        {
            this.data = data;
        }

        public DataString(byte value) : this(new byte[] { value }) { }

        /// <summary>Un octet par caractère, l'inverse de StringASCIIBin.</summary>
        public DataString(string value) : this(value.Select(c => (byte)c).ToArray()) { }

        public DataString(ushort value, bool bigEndian)
            : this(bigEndian ? new byte[] { (byte)(value >> 8), (byte)value } : new byte[] { (byte)value, (byte)(value >> 8) }) { }

        public static DataString operator +(DataString left, DataString right)
        {
            return new DataString(left.data.Concat(right.data).ToArray());
        }

        public static implicit operator byte[](DataString value)
        {
            return value.data;
        }

        public byte this[int index]
        {
            get { return data[index]; }
        }

        public int Length
        {
            get { return data.Length; }
        }

        public byte[] ByteArray
        {
            get { return data; }
        }

        public DataString Cut(int start, int length)
        {
            byte[] slice = new byte[length];
            Array.Copy(data, start, slice, 0, length);
            return new DataString(slice);
        }

        /// <summary>Retire les octets avant start, sur place.</summary>
        public void ToCut(int start)
        {
            data = Cut(start, data.Length - start).data;
        }

        public string StringASCIIBin
        {
            get { return new string(data.Select(b => (char)b).ToArray()); }
        }

        public string StringUTF8
        {
            get { return Encoding.UTF8.GetString(data); }
        }

        public string StringUnicode
        {
            get { return Encoding.Unicode.GetString(data); }
        }

        public void EcrireFichier(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, data);
        }

        public static DataString LireFichierS(string path)
        {
            return new DataString(File.ReadAllBytes(path));
        }

        public DataString MD5()
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
                return new DataString(md5.ComputeHash(data));
        }

        public string Hexa()
        {
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        public static bool IsNullOrEmpty(DataString value)
        {
            return value == null || value.Length == 0;
        }

        public static string GetRandomNumber(int n)
        {
            byte[] random = new byte[(n + 1) / 2];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            return new DataString(random).Hexa().Substring(0, n);
        }

        public DataString Crypt_AES_net(DataString key) { return Crypt(Aes.Create(), 1, key); }
        public DataString Crypt_v2(DataString key) { return Crypt(TripleDES.Create(), 2, key); }
        public DataString Crypt(DataString key) { return Crypt(RC2.Create(), 3, key); }

        public DataString Decrypt_AES_net(DataString key) { return Decrypt(Aes.Create(), 1, key); }
        public DataString Decrypt_v2(DataString key) { return Decrypt(TripleDES.Create(), 2, key); }
        public DataString Decrypt(DataString key) { return Decrypt(RC2.Create(), 3, key); }

        // Format : méthode (1 octet) + IV + données chiffrées + HMAC-SHA256 de ce qui précède.
        private DataString Crypt(SymmetricAlgorithm algorithm, byte method, DataString key)
        {
            using (algorithm)
            using (HMACSHA256 hmac = new HMACSHA256(key.data))
            {
                algorithm.Key = DeriveKey(algorithm, method, key);
                algorithm.GenerateIV();
                using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
                {
                    DataString result = new DataString(method) + new DataString(algorithm.IV) + new DataString(encryptor.TransformFinalBlock(data, 0, data.Length));
                    return result + new DataString(hmac.ComputeHash(result.data));
                }
            }
        }

        private DataString Decrypt(SymmetricAlgorithm algorithm, byte method, DataString key)
        {
            using (algorithm)
            using (HMACSHA256 hmac = new HMACSHA256(key.data))
            {
                int iv = algorithm.BlockSize / 8, mac = hmac.HashSize / 8;
                if (Length < 1 + iv + mac || data[0] != method)
                    throw new CryptographicException("Données non chiffrées par cette méthode");
                DataString body = Cut(0, Length - mac);
                if (!hmac.ComputeHash(body.data).SequenceEqual(Cut(Length - mac, mac).data))
                    throw new CryptographicException("Clé ou données invalides");
                algorithm.Key = DeriveKey(algorithm, method, key);
                algorithm.IV = body.Cut(1, iv).data;
                using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
                    return new DataString(decryptor.TransformFinalBlock(body.data, 1 + iv, body.Length - 1 - iv));
            }
        }

        private static byte[] DeriveKey(SymmetricAlgorithm algorithm, byte method, DataString key)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash((new DataString(method) + key).data).Take(algorithm.KeySize / 8).ToArray();
        }
    }
}
