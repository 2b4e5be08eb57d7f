/*
 * Defines the sign-in contract. A login or a refresh reports the identity token, the access token
 * and a success flag through an ADLoginCallback.
 */
namespace CompanionApp
{
    // Interface for handling Azure Directory authentication
    public interface IADAuthenticator
    {
        void BeginADLogin(ADLoginCallback callback);
        void RefreshADLogin(ADLoginCallback callback);
        bool IsLoginExpired();
    }

    // Callback when we end the ADLogin
    public delegate void ADLoginCallback(
        string identityToken,
        string accessToken,
        bool success);
}
