// Stand-ins for the crypto libraries TransferLibrary calls: CryptoSysAPI (DI Management's .NET
// wrapper), RBSysLibNet82.cCryptoSys and the DESBytes COM interop (the maker's own libraries).
// Each does its work through System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptoSysAPI
{
    public enum Mode
    {
        ECB
    }

    public static class Cnv
    {
        private static readonly Encoding Ansi = Encoding.GetEncoding("iso-8859-1");

        public static string ToHex(string s)
        {
            return BitConverter.ToString(Ansi.GetBytes(s)).Replace("-", "");
        }

        public static string StringFromHex(string hex)
        {
            return Ansi.GetString(FromHex(hex));
        }

        internal static byte[] FromHex(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }

    public static class Des
    {
        // DES without padding on hex data (a multiple of 16 digits) and a 16-digit hex key;
        // returns the plain hex, or "" when the data or key is not valid, as CryptoSys does.
        public static string Decrypt(string dataHex, string keyHex, Mode mode, string ivHex)
        {
            try
            {
                using (DES des = DES.Create())
                {
                    // This stub always decrypts in ECB and ignores the mode and IV arguments,
                    // unlike CryptoSys, which uses the mode given and, for CBC, the IV.
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    byte[] data = Cnv.FromHex(dataHex);
                    if (keyHex.Length != 16 || data.Length % 8 != 0) return "";
                    byte[] plain = des.CreateDecryptor(Cnv.FromHex(keyHex), null).TransformFinalBlock(data, 0, data.Length);
                    return BitConverter.ToString(plain).Replace("-", "");
                }
            }
            catch (CryptographicException)
            {
                return "";
            }
        }
    }
}

namespace RBSysLibNet82
{
    public class cCryptoSys
    {
        // Triple DES (CBC, zero IV) with a key hashed from the given key text; hex output, one line.
        public string stringEncrypt(string plainText, string key)
        {
            using (TripleDES des = TripleDES.Create())
            using (MD5 md5 = MD5.Create())
            {
                byte[] k = new byte[24];
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                Array.Copy(h, k, 16);
                Array.Copy(h, 0, k, 16, 8);
                des.Key = k;
                des.IV = new byte[8];
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] enc = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return BitConverter.ToString(enc).Replace("-", "");
            }
        }
    }
}

namespace DESBytes
{
    // The type library's interface and coclass pair.
    public interface clsDESBytes
    {
        string DecryptBYTES(ref string hex);
    }

    public class clsDESBytesClass : clsDESBytes
    {
        // The COM server carries its own key; this stand-in's key is its own.
        private const string KeyHex = "5652424B55503832";

        public string DecryptBYTES(ref string hex)
        {
            string plain = CryptoSysAPI.Des.Decrypt(hex, KeyHex, CryptoSysAPI.Mode.ECB, null);
            return CryptoSysAPI.Cnv.StringFromHex(plain).TrimEnd(' ', '\0');
        }
    }
}
