// Stand-in for the WinRT cryptography and buffer types that EncryptDecryptUtil names. It holds no
// cipher and no hash: every operation throws NotSupportedException, so the client token that the
// program keeps hidden stays undecoded.
using System;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Keeps the platform's names and signatures, but IBuffer here has only Length and not the
    /// platform's Capacity, and BinaryStringEncoding has only Utf8, without the platform's two
    /// UTF-16 members.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8
    }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            throw new NotSupportedException();
        }

        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer)
        {
            throw new NotSupportedException();
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            throw new NotSupportedException();
        }

        public static IBuffer DecodeFromBase64String(string value)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class SymmetricAlgorithmNames
    {
        public static string AesEcbPkcs7 => "AES_ECB_PKCS7";
    }

    public static class HashAlgorithmNames
    {
        public static string Md5 => "MD5";
    }

    public class CryptographicKey
    {
    }

    public class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            throw new NotSupportedException();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial)
        {
            throw new NotSupportedException();
        }
    }

    public class HashAlgorithmProvider
    {
        public uint HashLength => throw new NotSupportedException();

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            throw new NotSupportedException();
        }

        public IBuffer HashData(IBuffer data)
        {
            throw new NotSupportedException();
        }
    }

    public static class CryptographicEngine
    {
        public static IBuffer Encrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            throw new NotSupportedException();
        }

        public static IBuffer Decrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            throw new NotSupportedException();
        }
    }
}
