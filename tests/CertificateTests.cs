/*
 * Checks the server-certificate callback of ServerCertificateValidationScope and the signature
 * check of WinTrust, using two embedded self-signed certificates whose subjects differ in
 * organisation. Each refused case is expected to leave its own code in ErrorType, and the policy
 * error or chain status behind it in PolicyError or X509ChainStatusFlagsError, so the tests read
 * those properties right after each call.
 */
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RENROTOR.Tests
{
    public class CertificateTests
    {
        // Self-signed test certificates whose subjects are "CN=support.example.test, O=HP Inc."
        // and "CN=support.example.test, O=Other Corp".
        private static readonly X509Certificate2 Hp = new X509Certificate2(Convert.FromBase64String(
            "MIICQDCCAamgAwIBAgIUGOAffwwjAAz5/sr1NDxvq4KMv8AwDQYJKoZIhvcNAQELBQAwMTEdMBsGA1UEAwwUc3VwcG9ydC5leGFtcGxlLnRlc3QxEDAOBgNVBAoMB0hQIEluYy4wIBcNMjYxMjEzMTA1MzQ4WhgPMjEyNjExMTkxMDUzNDhaMDExHTAbBgNVBAMMFHN1cHBvcnQuZXhhbXBsZS50ZXN0MRAwDgYDVQQKDAdIUCBJbmMuMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDO79VluKmgWVmYR3kJ5+SQPheUOzMJl1AHUTWX1ZF0G8Z9q03m9yczBjPy2hG49MgZVUNCR6ZQEmurNJT4m5EWSQkhoWIKNeF4V0VuqQnSQ9+7mdg7hVhZl8/YZ+vzkBVqbgQrx+ys2Llz+sCvTiPyhrMPA6CR73FfLs32UolYEwIDAQABo1MwUTAdBgNVHQ4EFgQUV/lYQ+AbyR/QiXTnbNt56iKBX70wHwYDVR0jBBgwFoAUV/lYQ+AbyR/QiXTnbNt56iKBX70wDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQBOE4rGmK0x1K2cAN38Z1xhG1ms0ZjI5zD+5QrwZTnoS0dj1/iMKzmpu6JUWIhjyROCUrJ6OycWe26Eh3yspYfCLlFnCvnTpqyYdTwSiMMElHPpcOSqK2UUpdRyDz98oQ3DFBoHV7NLySBjdmdZJCo0/PKg2g3NhbP/0FXNyYDHRg=="));
        private static readonly X509Certificate2 Other = new X509Certificate2(Convert.FromBase64String(
            "MIICRjCCAa+gAwIBAgIUXZYLRipcD3lfvJCjW/ZVuez9D/UwDQYJKoZIhvcNAQELBQAwNDEdMBsGA1UEAwwUc3VwcG9ydC5leGFtcGxlLnRlc3QxEzARBgNVBAoMCk90aGVyIENvcnAwIBcNMjYxMjEzMTA1MzQ4WhgPMjEyNjExMTkxMDUzNDhaMDQxHTAbBgNVBAMMFHN1cHBvcnQuZXhhbXBsZS50ZXN0MRMwEQYDVQQKDApPdGhlciBDb3JwMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDoN6QH7TozWooxVwlLiJVvhuXmQeqCD3MVuZg1qchCRV7D27ik1Di7E3yKW+QzuuVd09r9PNhrcwhi0jQ/5aTlwWrwIRlyiU5p1lVRfB76QNw0uDsjxtj/Bm4+gGUaf+dEGJIJK3OwiCK2DaDf6dVTICGpsnP8bTqjD8wbm5hA1wIDAQABo1MwUTAdBgNVHQ4EFgQUUBZo7dfkgOmoIUWuZJUYe8KWHtMwHwYDVR0jBBgwFoAUUBZo7dfkgOmoIUWuZJUYe8KWHtMwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQASrCHkH4W3dE8jSAsQcePNilpLPM2CGMDxpjs/dPQpl8UuAtjdvkQUj4XmKTUlzx17JiGsdRWEOBVJEsfZMLJvRF+XMfC1LQSkNGNM9moqT1Wb6EkpisfzQ2M/zeIEs1K4szsQ/SiFxMyte/ZfyrIaHYMdj4+5Uq3o7vfOKvF8Lw=="));

        [Fact]
        public void Certificate_IsAcceptedOnlyWithTheMakersSubject()
        {
            // The default scope checks the subject: the Hp certificate passes with ErrorType 0,
            // and Other, with no policy error reported, is refused with ErrorType 3.
            var scope = new ServerCertificateValidationScope();
            Assert.True(scope.ValidateSSLCertificate(null, Hp, null, SslPolicyErrors.None));
            Assert.Equal(0, scope.ErrorType);

            Assert.False(scope.ValidateSSLCertificate(null, Other, null, SslPolicyErrors.None));
            Assert.Equal(3, scope.ErrorType);
        }

        [Fact]
        public void Certificate_WithoutSubjectCheckNeedsOnlyAValidChain()
        {
            // With this scope Other passes when no policy error is reported, so the subject is not
            // checked, yet a name mismatch still refuses it.
            using (var scope = new ServerCertificateValidationScope(null, true))
            {
                Assert.True(scope.ValidateSSLCertificate(null, Other, null, SslPolicyErrors.None));
                Assert.False(scope.ValidateSSLCertificate(null, Other, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            }
        }

        [Fact]
        public void Certificate_ErrorsAreRecorded()
        {
            var scope = new ServerCertificateValidationScope();
            // A policy error refuses even the Hp certificate; a name mismatch leaves ErrorType 2
            // and the SslPolicyErrors value, cast to int, in PolicyError.
            Assert.False(scope.ValidateSSLCertificate(null, Hp, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.Equal(2, scope.ErrorType);
            Assert.Equal((int)SslPolicyErrors.RemoteCertificateNameMismatch, scope.PolicyError);

            using (var chain = new X509Chain())
            {
                // Building the chain of the self-signed Hp certificate is expected to end in
                // UntrustedRoot, which the scope copies to X509ChainStatusFlagsError along with
                // ErrorType 1.
                chain.Build(Hp);
                Assert.False(scope.ValidateSSLCertificate(null, Hp, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.Equal(1, scope.ErrorType);
                Assert.Equal((int)X509ChainStatusFlags.UntrustedRoot, scope.X509ChainStatusFlagsError);
            }

            // A chain error that no chain status confirms falls through to the subject.
            using (var chain = new X509Chain())
            {
                // A new X509Chain that was never built has no status entries.
                Assert.True(scope.ValidateSSLCertificate(null, Hp, chain, SslPolicyErrors.RemoteCertificateChainErrors));
            }

            // A null certificate is refused with ErrorType 4 even though no policy error is given.
            Assert.False(scope.ValidateSSLCertificate(null, null, null, SslPolicyErrors.None));
            Assert.Equal(4, scope.ErrorType);
        }

        [Fact]
        public void Signature_IsRefusedForMissingAndUnsignedFiles()
        {
            // A path with no file and this test assembly, which the test expects to be unsigned,
            // are both refused.
            Assert.False(WinTrust.VerifyHPSignature("/no/such/library.dll"));
            Assert.False(WinTrust.VerifyHPSignature(typeof(CertificateTests).Assembly.Location));
        }
    }
}
