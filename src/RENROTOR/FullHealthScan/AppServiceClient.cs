/*
 * Sends one health scan request to a packaged app service over an AppServiceConnection and returns
 * the service's reply as text. CallAppServiceAsync opens the connection by service name and
 * package family name. It then sends a ValueSet with a fixed command and client id, a client token
 * decrypted by GetClientToken, and the caller's credentials and data. Finally it reads
 * HealthScanStatus from the reply. A failed open, a failed send, or a reply without that value all
 * fall through to the literal "Error", the same text as status_Error in FullHealthScanBase. The
 * cause is written to the debug log only when DebugLog.IsDebug is on.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using RENROTOR.Properties;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace RENROTOR.FullHealthScan
{
    class AppServiceClient
    {
        public async Task<string> CallAppServiceAsync(string credentials, string data)
        {
            // The using block disposes the connection on every exit, including the early return of
            // the status, so the connection lasts for this one request only.
            using (var connection = new AppServiceConnection())
            {
                connection.AppServiceName = "HPSFAppService";
                connection.PackageFamilyName = "PUBLISHERID.SupportAssistant_PACKAGEID";
                // Nothing is sent unless OpenAsync reports Success. Any other status goes straight
                // to the logging switch in the else branch.
                AppServiceConnectionStatus status = await connection.OpenAsync();
                if (status == AppServiceConnectionStatus.Success)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - Connection established", DebugLog.IndentType.None);
                    }

                    // Get notified when the service connection closes
                    connection.ServiceClosed += Connection_ServiceClosed;

                    // Send a health scan request to the app service and get a response.
                    var message = new ValueSet();
                    message.Add("Command", "HealthScan");
                    message.Add("ClientID", "RENROTOR");
                    // GetClientToken yields an empty string when decryption fails, and the request
                    // is still sent with that empty token.
                    message.Add("ClientToken", GetClientToken());
                    message.Add("Credential", credentials);
                    message.Add("Data", data);

                    // A Success status only means the message was delivered and answered. The
                    // reply can still lack HealthScanStatus, which is checked next.
                    AppServiceResponse response = await connection.SendMessageAsync(message);
                    if (response.Status == AppServiceResponseStatus.Success)
                    {
                        // Get the responded healthscan status
                        if (response.Message.TryGetValue("HealthScanStatus", out object healthScanStatus) && healthScanStatus != null)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage($"AppServiceClient - CallAppServiceAsync() - App service responded HealthScanStatus：{healthScanStatus.ToString()}", DebugLog.IndentType.None);
                            }
                            // The value is turned into text with ToString, so a non-string status
                            // reaches the caller in its string form.
                            return healthScanStatus.ToString();
                        }
                        else if (DebugLog.IsDebug)
                        {
                            // A reply without the key, or with a null value, is logged here and
                            // ends at the final Error return.
                            DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - App service no response!", DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        // Each failure status only logs a description. None of them returns early,
                        // so all reach the Error return after the using block.
                        switch (response.Status)
                        {
                            case AppServiceResponseStatus.Failure:
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The app service failed to receive and process the message.", DebugLog.IndentType.None);
                                }
                                break;
                            case AppServiceResponseStatus.ResourceLimitsExceeded:
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The app service exited because not enough resources were available.", DebugLog.IndentType.None);
                                }
                                break;
                            case AppServiceResponseStatus.Unknown:
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - An unknown error occurred.", DebugLog.IndentType.None);
                                }
                                break;
                            case AppServiceResponseStatus.MessageSizeTooLarge:
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The app service failed to process the message because it is too large.", DebugLog.IndentType.None);
                                }
                                break;
                            case AppServiceResponseStatus.RemoteSystemUnavailable:
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The device to which the message was sent is not available.", DebugLog.IndentType.None);
                                }
                                break;
                            default:
                                break;
                        }

                    }

                }
                else
                {
                    // Connection failures follow the same pattern: a debug log entry, then the
                    // Error return once the connection is disposed.
                    switch (status)
                    {
                        case AppServiceConnectionStatus.AppNotInstalled:
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The app AppServicesProvider is not installed. Deploy AppServicesProvider to this device and try again.", DebugLog.IndentType.None);
                            }
                            break;
                        case AppServiceConnectionStatus.AppUnavailable:
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - The app AppServicesProvider is not available. This could be because it is currently being updated or was installed to a removable device that is no longer available.", DebugLog.IndentType.None);
                            }
                            break;
                        case AppServiceConnectionStatus.AppServiceUnavailable:
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(string.Format("AppServiceClient - CallAppServiceAsync() - The app AppServicesProvider is installed but it does not provide the app service {0}.", connection.AppServiceName), DebugLog.IndentType.None);
                            }
                            break;
                        case AppServiceConnectionStatus.Unknown:
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("AppServiceClient - CallAppServiceAsync() - An unknown error occurred while we were trying to open an AppServiceConnection.", DebugLog.IndentType.None);
                            }
                            break;
                        default:
                            break;

                    }
                    
                }
            }

            // Reached on every path that did not return a HealthScanStatus.
            return "Error";
        }

        /// <summary>
        /// Only logs that the connection closed; the request's result is not affected.
        /// </summary>
        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("AppServiceClient - CalAppService - App service connection closed", DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Decrypts the resource Token with the resource Key using
        /// EncryptDecryptUtil.DecryptString. DecryptString already returns an empty string on its
        /// own failures. The catch here therefore covers only exceptions outside it, such as
        /// reading the resources.
        /// </summary>
        private string GetClientToken()
        {
            try
            {
                string key = Resources.Key;
                return EncryptDecryptUtil.DecryptString(Resources.Token, key);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AppServiceClient - GetClientToken - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }


            return string.Empty;
        }
    }

}
