/*
 * Keeps the program's local files in a GalriNix folder under the user's application data folder:
 * UTF-8 text lists (.txt) and AES-encrypted data files (.dat). Every path goes through
 * GetAppDataPath, which creates the folder when it is missing. SaveDataForControlItem writes a
 * fresh 16-byte IV followed by the ciphertext, and GetDataFromFile splits the file at byte 16 and
 * decrypts with the same key. Two string helpers give a short hash and strip whitespace.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Core
{
    /// <summary>
    /// 程式在使用者應用程式資料夾內的本機儲存：
    /// 文字清單(*.txt，使用者可自行編輯)與加密保存的控制項資料(*.dat)
    /// </summary>
    public static class Encrypt
    {
        private static Logger iLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SHA-256 of the constant string gives 32 bytes, so Aes runs with a 256-bit key, derived
        /// once when the class is first used.
        /// </summary>
        private static readonly byte[] iKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("GalriNix交易小幫手"));

        #region 路徑

        public static string GetAppDataPath()
        {
            string tPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalriNix");
            // CreateDirectory does nothing when the folder already exists, so calling this on
            // every access is harmless.
            Directory.CreateDirectory(tPath);
            return tPath;
        }

        private static string GetFilePath(string aName, string aExtension)
        {
            return Path.Combine(GetAppDataPath(), aName + aExtension);
        }

        #endregion

        #region 文字清單

        public static List<string> GetStringListFromFile(string aName)
        {
            string tPath = GetFilePath(aName, ".txt");
            if (!File.Exists(tPath))
            {
                // A list that was never saved reads as empty rather than failing.
                return new List<string>();
            }
            return File.ReadAllLines(tPath, Encoding.UTF8).ToList();
        }

        public static void SaveStringToFile(string aName, string aContent)
        {
            File.WriteAllText(GetFilePath(aName, ".txt"), aContent, Encoding.UTF8);
        }

        #endregion

        #region 加密保存的控制項資料

        public static string GetDataFromFile(string aName)
        {
            string tPath = GetFilePath(aName, ".dat");
            if (!File.Exists(tPath))
            {
                return string.Empty;
            }
            try
            {
                byte[] tData = File.ReadAllBytes(tPath);
                using (Aes tAes = Aes.Create())
                {
                    tAes.Key = iKey;
                    // The first 16 bytes are the IV written by SaveDataForControlItem; a file
                    // shorter than that makes the IV assignment throw, which the catch below turns
                    // into an empty result.
                    tAes.IV = tData.Take(16).ToArray();
                    using (ICryptoTransform tDecryptor = tAes.CreateDecryptor())
                    {
                        byte[] tPlain = tDecryptor.TransformFinalBlock(tData, 16, tData.Length - 16);
                        return Encoding.UTF8.GetString(tPlain);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or decryption failure, such as a damaged file or a wrong key, is logged
                // and then treated like a missing file.
                iLogger.Error($"GetDataFromFile {aName} {ex.Message}");
                return string.Empty;
            }
        }

        public static bool SaveDataForControlItem(string aName, string aContent)
        {
            try
            {
                using (Aes tAes = Aes.Create())
                {
                    tAes.Key = iKey;
                    // A new random IV on every save means saving the same content twice gives
                    // different file bytes.
                    tAes.GenerateIV();
                    using (ICryptoTransform tEncryptor = tAes.CreateEncryptor())
                    {
                        byte[] tPlain = Encoding.UTF8.GetBytes(aContent ?? string.Empty);
                        byte[] tCipher = tEncryptor.TransformFinalBlock(tPlain, 0, tPlain.Length);
                        File.WriteAllBytes(GetFilePath(aName, ".dat"), tAes.IV.Concat(tCipher).ToArray());
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                iLogger.Error($"SaveDataForControlItem {aName} {ex.Message}");
                return false;
            }
        }

        public static void DeleteSaveDataForControlItem(string aName)
        {
            // File.Delete does not throw when the file is absent, and GetAppDataPath has already
            // ensured the folder exists.
            File.Delete(GetFilePath(aName, ".dat"));
        }

        #endregion

        #region 字串

        public static string SmallHash(string aText)
        {
            using (SHA256 tSha = SHA256.Create())
            {
                byte[] tHash = tSha.ComputeHash(Encoding.UTF8.GetBytes(aText ?? string.Empty));
                // Only the first 4 bytes of the hash are kept, giving 8 upper-case hex characters.
                return BitConverter.ToString(tHash, 0, 4).Replace("-", string.Empty);
            }
        }

        public static string RemoveAnySpace(string aText)
        {
            // \s matches every whitespace character, including tabs and line breaks; null gives an
            // empty string.
            return Regex.Replace(aText ?? string.Empty, @"\s", string.Empty);
        }

        #endregion
    }
}
