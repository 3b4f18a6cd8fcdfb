/*
 * Checks a server's TLS certificate and records why it was rejected in ErrorType,
 * X509ChainStatusFlagsError and PolicyError. An instance created with a request object appends its
 * own callback to the process-wide ServicePointManager callback. That callback defers to the
 * earlier callback for other requests and runs ValidateSSLCertificate for the given one, and
 * Dispose removes it again. The parameterless constructor registers nothing, so such an instance
 * is used by calling ValidateSSLCertificate directly. The static constructor caps connections per
 * host at 15 for the whole process.
 */
using IXVEVO.SupportFramework.Common.Utilities;

using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace IXVEVO.SupportFramework.ServiceManager.Utilities
{
    public class ServerCertificateValidationScope : IDisposable
    {
        private int _ErrorType;
        /// <summary>
        /// 0: Valid certificate;
        /// 1: X509ChainStatusFlags;
        /// 2: SslPolicyErrors;
        /// 3: Invalid certificate subject;
        /// 4: Exception;
        /// </summary>
        public int ErrorType
        {
            get { return _ErrorType; }
        }

        /// <summary>
        /// Raw X509ChainStatusFlags value of the first failing chain element, set only when
        /// ErrorType is 1.
        /// </summary>
        private int _ChainStatusFlagsError;
        public int X509ChainStatusFlagsError
        {
            get { return _ChainStatusFlagsError; }
        }

        /// <summary>
        /// SslPolicyErrors value, set only when ErrorType is 2.
        /// </summary>
        private int _PolicyError;
        public int PolicyError
        {
            get { return _PolicyError; }
        }

        private readonly RemoteCertificateValidationCallback _callback;

        static ServerCertificateValidationScope()
        {
            ServicePointManager.DefaultConnectionLimit = 15;

        }

        public ServerCertificateValidationScope()
        {
        }

        private bool _ignoreCertSubjectCheck;
        /// <summary>
        /// Runs the request-only constructor first, so the callback is registered before the flag
        /// is set; the callback reads the flag at call time, so the flag still applies.
        /// </summary>
        public ServerCertificateValidationScope(object request, bool ignoreCertSubjectCheck = false) : this(request)
        {
            this._ignoreCertSubjectCheck = ignoreCertSubjectCheck;
        }

        public ServerCertificateValidationScope(object request)
        {
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage("ServerCertificateValidationScope: setting up callback"); }
                // Captured once here, so the chain of earlier callbacks is fixed at construction.
                var previous = ServicePointManager.ServerCertificateValidationCallback;
                _callback = (sender, certificate, chain, errors) =>
                {

                    // When request is non-null and sender differs, the result is the earlier
                    // callback's answer, or acceptance only with no policy errors. Otherwise,
                    // including a null request, the full check runs on this instance.
                    return (sender != request) && (null != request) ?
                        previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors) :
                        ValidateSSLCertificate(sender, certificate, chain, errors);

                };
            }
            // A multicast delegate with a return value returns its last member's result, so the
            // appended _callback decides the outcome.
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, _callback);

        }

        #region IDisposable Members

        public void Dispose()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage("ServerCertificateValidationScope: removing callback"); }
                // Delegate.Remove drops the last occurrence of _callback; with a null _callback it
                // returns the list unchanged.
                ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, _callback);
            }
        }

        #endregion

        /// <summary>
        /// Returns true only with no policy errors, or with chain errors that show no failing
        /// status, followed by either the ignore flag or a subject match.
        /// </summary>
        public bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage("Enter into function ValidateSSLCertificate"); }
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    // When chain errors are set together with other policy errors, only this
                    // branch runs, so the other errors are not recorded.
                    if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    {
                        if (chain != null && chain.ChainStatus != null)
                        {
                            foreach (X509ChainStatus status in chain.ChainStatus)
                            {
                                if (status.Status != X509ChainStatusFlags.NoError)
                                {
                                    if (DebugLog.IsDebug)
                                    { DebugLog.LogDebugMessage("There're ssl errors: " + status.StatusInformation); }
                                    _ErrorType = 1;
                                    _ChainStatusFlagsError = (int)status.Status;
                                    // Stops at the first failing status; if none is found, the
                                    // method goes on to the subject check.
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        { DebugLog.LogDebugMessage("There're other ssl policy errors: " + sslPolicyErrors); }
                        _ErrorType = 2;
                        _PolicyError = (int)sslPolicyErrors;
                        return false;
                    }
                }
                if (_ignoreCertSubjectCheck)
                {
                    return true;
                }
                var request = sender as HttpWebRequest;
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage("check certificate subject"); }
                X509Certificate2 cert2 = new X509Certificate2(certificate);
                string buffer = cert2.Subject;
                if (DebugLog.IsDebug)
                { DebugLog.LogDebugMessage(buffer); }
                // Case-insensitive substring test of the subject's distinguished name against a
                // fixed list; any one match accepts the certificate.
                if (buffer.ToLowerInvariant().Contains("o=hp inc")
                    || buffer.ToLowerInvariant().Contains(".hpicorp.net")
                    || buffer.ToLowerInvariant().Contains(".hp.com")
                    || buffer.ToLowerInvariant().Contains(".hpcloud.hp.net")
                    || buffer.ToLowerInvariant().Contains(".hpicloud.net"))
                {
                    if (request != null && DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("current certificate is a valid hp certificate, the request is from: "
                            + request.Address);
                    }
                    _ErrorType = 0;
                    return true;
                }
                // No match; falls through to the return false below.
                _ErrorType = 3;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception in ValidateSSLCertificate: " + ex.Message);
                    DebugLog.LogDebugMessage("Stacktrace: " + ex.StackTrace);
                }
                _ErrorType = 4;
            }
            return false;
        }
    }
}
