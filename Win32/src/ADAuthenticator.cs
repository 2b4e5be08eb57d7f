/*
 * Signs the user in to the school directory through ADAL and hands the tokens to a callback.
 * BeginADLogin always shows an interactive prompt, then stores the signed-in user's unique id and
 * the token expiry. RefreshADLogin reuses that stored user to get a token silently, so it depends
 * on an earlier successful BeginADLogin. Both methods report failure by logging the error and
 * calling the callback with empty tokens and false. Sign-in exceptions, a cancelled prompt or a
 * failed silent refresh among them, and HTTP exceptions are turned into that failed callback.
 */
using System;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using CompanionApp;

namespace Win32
{
    class ADAuthenticator : IADAuthenticator
    {
        /// <summary>
        /// Being async void, the method returns to its caller at the first await, and the outcome
        /// is delivered only through the callback.
        /// </summary>
        async void IADAuthenticator.BeginADLogin(ADLoginCallback callback)
        {
            var authenticationContext = new AuthenticationContext(sAuthority);

            try
            {
                var result = await authenticationContext.AcquireTokenAsync(sResource, sClientId, sRedirect, new PlatformParameters(PromptBehavior.Always));
                // Keeping the unique id lets the later silent refresh pick the same cached
                // account.
                mActiveUser = new UserIdentifier(result.UserInfo.UniqueId, UserIdentifierType.UniqueId);
                // The expiry is converted to local time because IsLoginExpired compares it with
                // DateTime.Now.
                mExpiration = result.ExpiresOn.LocalDateTime;
                callback(result.IdToken, result.AccessToken, true);
            }
            catch (AdalException ex)
            {
                CompanionApp.CompanionApp.Get().Platform.DebugLog(ex.Message);
                callback("", "", false);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                CompanionApp.CompanionApp.Get().Platform.DebugLog(ex.Message);
                callback("", "", false);
            }
        }

        async void IADAuthenticator.RefreshADLogin(ADLoginCallback callback)
        {
            var authenticationContext = new AuthenticationContext(sAuthority);

            try
            {
                var result = await authenticationContext.AcquireTokenSilentAsync(sResource, sClientId, mActiveUser);
                mExpiration = result.ExpiresOn.LocalDateTime;
                callback(result.IdToken, result.AccessToken, true);
            }
            catch (AdalException ex)
            {
                CompanionApp.CompanionApp.Get().Platform.DebugLog(ex.Message);
                callback("", "", false);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                CompanionApp.CompanionApp.Get().Platform.DebugLog(ex.Message);
                callback("", "", false);
            }
        }

        bool IADAuthenticator.IsLoginExpired()
        {
            // Before any login, mExpiration holds default(DateTime), so this reports expired.
            return DateTime.Now > mExpiration;
        }

        readonly string sResource = "https://classroom-services.example";
        readonly string sClientId = "<client-id>";
        readonly Uri sRedirect = new Uri("urn:ietf:wg:oauth:2.0:oob");
        readonly string sAuthority = "https://login.windows.net/common";

        private DateTime mExpiration;
        private UserIdentifier mActiveUser;
    }
}
