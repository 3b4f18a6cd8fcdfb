/*
 * Sends signed HTTPS POST and GET calls to an API gateway host whose name and API key are read, on
 * first use of the class, from a DataProvider type in a separately loaded assembly. The static
 * constructor loads that assembly, fetches the host and key into WebHost and APIKey, and sets
 * process-wide TLS and cache settings. WebPost hashes the body, stores its byte length in
 * ContentLength, then calls Sign, which builds an AWS Signature Version 4 style Authorization
 * value from that hash, the shared ContentLength and the same clock reading. Both request methods
 * return the response body as text and return an empty string on any exception.
 */
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.SupportFramework.Service.Utilities
{
    internal static class AWS
    {
        private const string RegionName = "us-west-2";
        private const string ServiceName = "apigateway";
        private const string ContentType = "application/json; charset=utf-8";
        private const string Algorithm = "AWS4-HMAC-SHA256";
        /// <summary>
        /// Must name, lowercase and in the same alphabetical order, the keys Sign puts in its
        /// header dictionary, since both go into the canonical request.
        /// </summary>
        private const string SignedHeaders = "content-length;content-type;host;x-amz-date;x-api-key";

        /// <summary>
        /// Set by WebPost before it calls Sign; Sign reads it as the content-length header value.
        /// </summary>
        private static string ContentLength;

        /// <summary>
        /// Runs once before first use of the class; if any step throws, the error is only logged
        /// and WebHost and APIKey stay null.
        /// </summary>
        static AWS()
        {
            try
            {
                // Process-wide setting that affects every ServicePointManager connection in the
                // application, not only this class's requests.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Default for all HttpWebRequest instances, so responses are neither read from nor
                // stored in the cache.
                HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                // The return value is not used; the method fills commonLoaded, which the next line
                // reads. If the file was not loaded, commonLoaded is null and the next line throws
                // into the catch.
                LoadCommonAssembly();

                var type = commonLoaded.GetType("IXVEVO.SupportFramework.Common.Security.DataProvider", true);
                var method = type.GetMethod("GetSpecificHostAndKey");
                // Static method invoked through reflection with one string argument; its boxed
                // result must unbox as KeyValuePair<string, SecureString> or the cast throws.
                var retValue = method.Invoke(null, new object[] { "" });
                var theHostAndKey = (KeyValuePair<string, SecureString>)retValue;
                WebHost = theHostAndKey.Key;
                APIKey = theHostAndKey.Value;
                if (!string.IsNullOrEmpty(WebHost) && WebHost.Contains("https://"))
                {
                    WebHost = WebHost.Replace("https://", "");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage($"AWS - AWS() - Exception: { ex.Message }"); }
            }
        }

        public static string WebPost(string requestData, string apiName)
        {
            HttpWebResponse response = null;
            Stream stream = null;
            try
            {
                // Lowercase hex SHA-256 of the UTF-8 body; it feeds both the signature and the
                // x-amz-content-sha256 header.
                string hashedRequestPayload = CreateRequestPayload(requestData);
                // Kept in a static field so that Sign can read it. Concurrent calls share this
                // field. It is the UTF-8 byte count, as sent.
                ContentLength = Encoding.UTF8.GetByteCount(requestData).ToString();
                // Basic ISO 8601 form required by the signature scheme, for example
                // 20240131T235959Z. Sign takes the same clock reading, so it signs the time sent.
                DateTime now = DateTime.UtcNow;
                var timestamp = now.ToString("yyyyMMddTHHmmss") + "Z";
                var requestURL = "https://" + WebHost + "/" + apiName;
                // Empty canonical query string, since all data is in the body; Sign returns null
                // if it throws.
                var authorization = Sign(hashedRequestPayload, "POST", apiName, "", WebHost, now);
                HttpWebRequest webrequest = WebRequest.Create(requestURL) as HttpWebRequest;
                // Each validation builds a fresh scope through the parameterless constructor,
                // which registers nothing globally and leaves the subject check on, so the
                // certificate must pass both the policy and the subject checks.
                webrequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
                };
                // A new connection per call; with a timeout of 60000 ms the call gives up after 60
                // seconds.
                webrequest.KeepAlive = false;
                webrequest.Proxy = WebRequest.DefaultWebProxy;
                webrequest.Method = "POST";
                webrequest.Timeout = 60000;
                webrequest.ContentType = "application/json; charset=utf-8";
                webrequest.Headers.Add("X-Amz-date", timestamp);
                webrequest.Headers.Add("x-api-key", SecureStringToString(APIKey));
                webrequest.Headers.Add("Authorization", authorization);
                webrequest.Headers.Add("x-amz-content-sha256", hashedRequestPayload);
                webrequest.Headers.Add("x-api-cacheId", Guid.NewGuid().ToString());
                webrequest.ContentLength = requestData.Length;
                                
                var data = Encoding.UTF8.GetBytes(requestData);
                // Replaces the earlier value with the UTF-8 byte count, which matches the signed
                // ContentLength; for example "é" is one character but two bytes.
                webrequest.ContentLength = data.Length;                
                var dataStream = webrequest.GetRequestStream();
                dataStream.Write(data, 0, data.Length);

                // The body stream is closed before GetResponse is called.
                dataStream.Close();

                response = webrequest.GetResponse() as HttpWebResponse;
                if (DebugLog.IsDebug && response == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the response of webrequest is null");
                }
                // If response is null this throws NullReferenceException, which the catch turns
                // into an empty string.
                stream = response.GetResponseStream();
                if (DebugLog.IsDebug && stream == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the response's stream is null");
                }
                StreamReader sr = new StreamReader(stream);
                if (DebugLog.IsDebug && sr == null)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs WebPost, the streamreader is null");
                }
                return sr.ReadToEnd();
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("In AWSUtil.cs, Exception in WebPost: " + e.Message);
                    DebugLog.LogDebugMessage("In AWSUtil.cs, Exception in WebPost: " + e.StackTrace);
                }
                return string.Empty;
            }
            finally
            {
                // Released in finally so both are closed on the success and the failure path.
                if (stream != null)
                {
                    stream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("====================In AWSUtil.cs, The request end time:" + DateTime.Now.ToString());
                }
            }
        }

        public static string WebGet(string authorization, string apiName)
        {
            try
            {               
                var requestURL = "https://" + WebHost + "/" + apiName;                
                var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "Z";
                HttpWebRequest webrequest = WebRequest.Create(requestURL) as HttpWebRequest;
                webrequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
                };
                webrequest.KeepAlive = false;
                webrequest.Proxy = WebRequest.DefaultWebProxy;
                webrequest.Method = "GET";
                webrequest.Headers.Add("X-Amz-date", timestamp);
                webrequest.Headers.Add("x-api-key", SecureStringToString(APIKey));
                if (!string.IsNullOrEmpty(authorization))
                {
                    webrequest.Headers.Add("Authorization", authorization);
                    // The content hash header carries the SHA-256 hex of the authorization string;
                    // both headers are left out when authorization is null or empty.
                    webrequest.Headers.Add("x-amz-content-sha256", CreateRequestPayload(authorization));
                }
                webrequest.Headers.Add("x-api-cacheId", Guid.NewGuid().ToString());

                var result = string.Empty;
                // Nested using blocks close reader, stream and response in reverse order even when
                // reading throws.
                using (var response = webrequest.GetResponse() as HttpWebResponse)
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage($"AWS - WebGet() - Exception:{ e.Message }"); }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the 64-character lowercase hex SHA-256 digest of the string's UTF-8 bytes.
        /// </summary>
        private static string CreateRequestPayload(string jsonString)
        {
            return HexEncode(Hash(ToBytes(jsonString)));
        }

        /// <summary>
        /// Builds the Authorization value in four steps: the canonical request, its hash, the
        /// string to sign with time and scope, then an HMAC with the derived key. It reads the
        /// ContentLength field, so the caller must set that field for the same body first; returns
        /// null on any exception.
        /// </summary>
        private static string Sign(string hashedRequestPayload, string requestMethod, string apiName, string canonicalQueryString, string Host, DateTime now)
        {
            try
            {
                string AWSSecretKey = "";
                string dateStamp = now.ToString("yyyyMMdd");
                string timeStamp = now.ToString("yyyyMMddTHHmmss") + "Z";
                // Has the form dateStamp/us-west-2/apigateway/aws4_request, with dateStamp in
                // yyyyMMdd form.
                string credentialScope = $"{dateStamp}/{RegionName}/{ServiceName}/aws4_request";
                // SortedDictionary orders the keys as content-length, content-type, host,
                // x-amz-date, x-api-key, the same order as SignedHeaders.
                var Headers = new SortedDictionary<string, string> { { "content-length", ContentLength }, { "content-type", ContentType }, { "host", Host }, { "x-amz-date", timeStamp }, { "x-api-key", SecureStringToString(APIKey) } };
                // Each header becomes name:trimmed-value on its own line, with a newline after the
                // last one, e.g. "content-length:42\ncontent-type:...\n".
                var canonicalizedHeaderNames = string.Join("\n", Headers.Select(x => x.Key.ToLowerInvariant() + ":" + x.Value.Trim()).ToList()) + "\n";
                // Six newline-separated parts; because canonicalizedHeaderNames already ends in a
                // newline, a blank line separates the headers from the SignedHeaders list.
                var canonicalRequest = $"{requestMethod}\n{apiName}\n{canonicalQueryString}\n{canonicalizedHeaderNames}\n{SignedHeaders}\n{hashedRequestPayload}";
                var hashedCanonicalRequest = HexEncode(Hash(ToBytes(canonicalRequest)));
                var stringToSign = $"{Algorithm}\n{timeStamp}\n{credentialScope}\n{hashedCanonicalRequest}";
                var signatureKey = GetSignatureKey(AWSSecretKey, dateStamp, RegionName, ServiceName);
                var signature = HexEncode(HmacSha256(stringToSign, signatureKey));

                // Joins the credential scope, the signed header list and the hex signature into
                // one header value prefixed by the algorithm name.
                return $"{Algorithm} Credential=/{dateStamp}/{RegionName}/{ServiceName}/aws4_request, SignedHeaders={SignedHeaders}, Signature={signature}";
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Sign method of WebPost in AWSUtil.cs: " + ex.Message);
                }
                return null;
            }
        }
        /// <summary>
        /// Chains four HMAC-SHA256 steps, each result keying the next: the date under "AWS4" plus
        /// key, then the region, the service, and the literal aws4_request.
        /// </summary>
        private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
        {
            byte[] kDate = HmacSha256(dateStamp, ToBytes("AWS4" + key));
            byte[] kRegion = HmacSha256(regionName, kDate);
            byte[] kService = HmacSha256(serviceName, kRegion);
            return HmacSha256("aws4_request", kService);
        }

        /// <summary>
        /// UTF-8 encoding of the string; throws on null, which the callers' catch blocks absorb.
        /// </summary>
        private static byte[] ToBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str.ToCharArray());
        }

        /// <summary>
        /// BitConverter gives "AB-01" for bytes 0xAB, 0x01; removing dashes and lowercasing yields
        /// "ab01".
        /// </summary>
        private static string HexEncode(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static byte[] Hash(byte[] bytes)
        {
            return SHA256.Create().ComputeHash(bytes);
        }

        /// <summary>
        /// The key is used as raw bytes; only the data is UTF-8 encoded before hashing.
        /// </summary>
        private static byte[] HmacSha256(string data, byte[] key)
        {
            return new HMACSHA256(key).ComputeHash(ToBytes(data));
        }
        #region private

        private static string WebHost;
        private static System.Reflection.Assembly commonLoaded;
        private static SecureString APIKey;
        #endregion
        #region API for covert SecureString to string
        /// <summary>
        /// Loads the Common assembly from a fixed path under Program Files, and only when the
        /// WinTrust signature check accepts the file. The result goes into commonLoaded; the method
        /// returns null unless the field was already set, so callers read the field.
        /// </summary>
        private static System.Reflection.Assembly LoadCommonAssembly()
        {
            if (commonLoaded != null)
            {
                return commonLoaded;
            }

            string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            // On a system that RENROTOR.Utils.CommonUtils.Is64BitSystem reports as 64-bit, the
            // path is forced to the x86 Program Files folder on the system drive.
            if (RENROTOR.Utils.CommonUtils.Is64BitSystem())
            {
                programFiles = Path.GetPathRoot(System.Environment.SystemDirectory) + @"Program Files (x86)";
            }

            string filename = programFiles + @"\IXVEVO\IXVEVO Support Framework\Resources\IXVEVO.SupportFramework.Common.dll";
            try
            {
                if (WinTrust.VerifyHPSignature(filename))
                {
                    commonLoaded = System.Reflection.Assembly.LoadFile(filename);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage($"LoadCommonAssembly: { ex.Message }"); }
            }
            return null;
        }

        /// <summary>
        /// Copies the secure string into unmanaged memory, builds a managed string from it, and
        /// zero-fills and frees the buffer in finally. Returns an empty string for null input or on
        /// failure, so the x-api-key header is then empty.
        /// </summary>
        private static string SecureStringToString(SecureString secureString)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                if (secureString != null)
                {
                    valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureString);
                    return System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage($"exception in SecureStringToString: { ex.Message }"); }
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage($"StackTrace: { ex.StackTrace }"); }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }

            return string.Empty;
        }
        #endregion
    }
}
