/*
 * Symmetric string encryption with the Windows Runtime crypto APIs. The key text is UTF-8 encoded
 * and MD5-hashed to 16 bytes, which become an AES key used in ECB mode with PKCS7 padding.
 * EncryptString turns UTF-8 plaintext into Base64 ciphertext, and DecryptString reverses those
 * steps. A string only round-trips when both calls get the same key text. Both methods return an
 * empty string on any exception instead of throwing.
 */
using System;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace RENROTOR.FullHealthScan
{
    static class EncryptDecryptUtil
    {
        internal static string EncryptString(string plainString, string key)
        {
            try
            {
                IBuffer keyAsBuffer = GetMD5Hash(key);
                IBuffer plainTextBuffer = CryptographicBuffer.ConvertStringToBinary((plainString), BinaryStringEncoding.Utf8);

                // Open a symmetric algorithm provider for the specified algorithm. 
                SymmetricKeyAlgorithmProvider objAlg = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcbPkcs7);

                // Create a symmetric key. 
                CryptographicKey symmetricKey = objAlg.CreateSymmetricKey(keyAsBuffer);
                // ECB mode takes no initialization vector, so the third argument is null.
                IBuffer cipherBuffer = CryptographicEngine.Encrypt(symmetricKey, plainTextBuffer, null);

                return CryptographicBuffer.EncodeToBase64String(cipherBuffer);
            }
            catch (Exception)
            {
                return "";
            }

        }

        internal static string DecryptString(string encryptedString, string key)
        {
            try
            {

                IBuffer keyAsBuffer = GetMD5Hash(key);
                // Input that is not valid Base64 makes this call throw, which ends in the catch
                // below.
                IBuffer cipherBuffer = CryptographicBuffer.DecodeFromBase64String(encryptedString);

                SymmetricKeyAlgorithmProvider objAlg = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcbPkcs7);
                CryptographicKey symmetricKey = objAlg.CreateSymmetricKey(keyAsBuffer);

                IBuffer decrypted = CryptographicEngine.Decrypt(symmetricKey, cipherBuffer, null);
                return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, decrypted);
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static IBuffer GetMD5Hash(string key)
        {
            IBuffer buff = CryptographicBuffer.ConvertStringToBinary(key, BinaryStringEncoding.Utf8);
            HashAlgorithmProvider alg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);

            IBuffer hashedData;
            hashedData = alg.HashData(buff);
            // Throws if the hash is shorter than the algorithm's full length. Both callers catch
            // this and return an empty string.
            if (hashedData.Length != alg.HashLength)
            {
                throw new Exception("There was an error creating the hash");
            }
            return hashedData;
        }
    }
}
