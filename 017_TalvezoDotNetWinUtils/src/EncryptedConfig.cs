/*
 * Saves a string to a file encrypted with RijndaelManaged and reads it back with the same
 * password. The UTF-16 bytes of the password serve as both the key and the IV. Its byte length
 * must therefore be a size Rijndael accepts; for example, 8 characters give 16 bytes. The text
 * itself is stored as UTF-8. Write turns any failure into false, while Read lets exceptions reach
 * the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Talvezo.DotNet.WinUtils
{
    public class EncryptedConfig
    {
        public string Read(string path, string password)
        {
            return DecryptFile(path, password);            
        }

        public bool Write(string path, string password, string text)
        {
            try
            {
                EncryptFile(path, password, text);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void EncryptFile(string outputFile, string password, string plainText)
        {
            try
            {
                UnicodeEncoding uEncode = new UnicodeEncoding();
                byte[] bytKey = uEncode.GetBytes(password);

                using (RijndaelManaged RMCrypto = new RijndaelManaged())
                {
                    using (ICryptoTransform encryptor = RMCrypto.CreateEncryptor(bytKey, bytKey))
                    using (FileStream fsOut = new FileStream(outputFile, FileMode.Create))
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(fsOut,
                            encryptor,
                            CryptoStreamMode.Write))
                        {
                            byte[] buffer = Encoding.UTF8.GetBytes(plainText);
                            csEncrypt.Write(buffer, 0, buffer.Length);

                            // Closing the CryptoStream writes the final padded block, so it must
                            // happen before the file stream closes.
                            csEncrypt.Close();
                            fsOut.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string DecryptFile(string inputFile, string password)
        {
            UnicodeEncoding uEncode = new UnicodeEncoding();
            byte[] bytKey = uEncode.GetBytes(password);
            string plainText;
            // FileMode.Open throws if the file does not exist.
            using (FileStream fsIn = new FileStream(inputFile, FileMode.Open))
            {
                using (RijndaelManaged RMCrypto = new RijndaelManaged())
                {
                    using (CryptoStream csDecrypt = new CryptoStream(fsIn,
                        RMCrypto.CreateDecryptor(bytKey, bytKey),
                        CryptoStreamMode.Read))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int data;
                            // Reads byte by byte until the end of the stream. The decrypting
                            // stream strips the padding from the last block.
                            while ((data = csDecrypt.ReadByte()) != -1)
                                ms.WriteByte((byte)data);

                            plainText = Encoding.UTF8.GetString(ms.ToArray());

                            ms.Close();
                            csDecrypt.Close();
                            fsIn.Close();
                        }
                    }
                }
            }
            return plainText;
        }
    }
}
