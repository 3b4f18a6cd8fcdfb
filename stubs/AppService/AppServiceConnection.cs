// Stand-in for the app-service link to the companion app that runs the health scan. The
// provider is the program that the environment variable named like AppServiceName points at:
// each message goes to it as one JSON object on its standard input, and the JSON object it
// writes to its standard output is the response.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    /// <summary>
    /// Imitates the WinRT app-service types, with methods that return Task and a ValueSet that is a
    /// plain dictionary.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown
    }

    public enum AppServiceResponseStatus
    {
        Success,
        Failure,
        ResourceLimitsExceeded,
        Unknown,
        RemoteSystemUnavailable,
        MessageSizeTooLarge
    }

    public class AppServiceResponse
    {
        public AppServiceResponseStatus Status { get; set; }
        public ValueSet Message { get; set; }
    }

    public class AppServiceClosedEventArgs
    {
    }

    public class AppServiceConnection : IDisposable
    {
        private string _provider;

        public string AppServiceName { get; set; }
        /// <summary>
        /// This stub never reads PackageFamilyName, which the platform uses to find the providing
        /// app.
        /// </summary>
        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            _provider = Environment.GetEnvironmentVariable(AppServiceName ?? "");
            if (string.IsNullOrEmpty(_provider))
                return Task.FromResult(AppServiceConnectionStatus.AppNotInstalled);
            if (!File.Exists(_provider))
                return Task.FromResult(AppServiceConnectionStatus.AppUnavailable);
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// Runs the provider once for the message; the connection closes when it exits.
        /// </summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            return Task.Run(() =>
            {
                AppServiceResponse response = new AppServiceResponse { Status = AppServiceResponseStatus.Failure };
                try
                {
                    ProcessStartInfo start = new ProcessStartInfo(_provider)
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true
                    };
                    using (Process provider = Process.Start(start))
                    {
                        JavaScriptSerializer json = new JavaScriptSerializer();
                        provider.StandardInput.WriteLine(json.Serialize(message));
                        provider.StandardInput.Close();
                        string output = provider.StandardOutput.ReadToEnd();
                        provider.WaitForExit();
                        if (provider.ExitCode == 0)
                        {
                            ValueSet answer = new ValueSet();
                            foreach (var pair in json.Deserialize<Dictionary<string, object>>(output))
                                answer.Add(pair.Key, pair.Value);
                            response = new AppServiceResponse { Status = AppServiceResponseStatus.Success, Message = answer };
                        }
                    }
                }
                catch (Exception)
                {
                }
                // This stub raises ServiceClosed after every message, whether or not it succeeded;
                // the platform raises it when the other endpoint closes the connection.
                ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
                return response;
            });
        }

        /// <summary>
        /// Empty in this stub, unlike the platform, whose Dispose closes the connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
