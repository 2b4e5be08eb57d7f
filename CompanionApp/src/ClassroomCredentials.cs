/*
 * Holds the signed-in teacher's tokens and learns their role and tenant through a sign-in call. On
 * each connection attempt it exchanges the tokens for a role guid and passes that guid to the
 * server finder. PopulateCredentials sets the tokens that RequestConnection later reuses.
 */
using System.Threading.Tasks;

namespace CompanionApp
{
	public class ClassroomCredentials
	{
		public IADAuthenticator ADAuthenticator { get; private set; }
		public string TenantId { get; private set; } = "";
		public RoleChecker.Role Role { get; private set; } = RoleChecker.Role.Unknown;

		string mAccessToken;
		string mIdentityToken;

		RoleChecker mRoleChecker = new RoleChecker();


		public ClassroomCredentials(IADAuthenticator adAuthenticator)
		{
			ADAuthenticator = adAuthenticator;
		}

		public async Task<bool> PopulateCredentials(string accessToken, string identityToken)
		{
			mAccessToken = accessToken;
			mIdentityToken = identityToken;

			// Role guids in the admin center are by the WorldId of the world that's requesting the connection.
			// We don't know that id (we can try to get it via MCM later if need be) so we just request to connect with
			// "unused" in this initial sign in and check if AAD loaded the user's profile. If so, we can lookup the actual
			// role guid with the DoA user guid later in the connect process.
			var response = await mRoleChecker.SignIn(new RoleChecker.RequestBody(mIdentityToken, mAccessToken, "unused"));
			// A null response means sign-in failed; Role and TenantId then keep their earlier
			// values.
			if (response == null)
			{
				return false;
			}
			else
			{
				Role = response.UserRole;
				TenantId = response.TenantId;
				return true;
			}
		}

		public async void RequestConnection(ServerFinder finder, string hostname, int port, System.Action<ServerFinder.ConnectStatus> callback)
		{
			string websocketEndpoint = CompanionApp.Get().API.LookupWebsocketEndpoint();

			string roleGuid = "";
			if(SharedConstants.UseAdal)
			{
				if (ADAuthenticator.IsLoginExpired())
				{
					await RefreshLogin();
				}

				// A null result reports FailedToRequest to the callback and returns, so the finder
				// is never asked.
				RoleChecker.UserGuidResult res = await mRoleChecker.GetUserGuid(new RoleChecker.RequestBody(mIdentityToken, mAccessToken, websocketEndpoint));
				if (res == null)
				{
					callback(ServerFinder.ConnectStatus.FailedToRequest);
					return;
				}
				roleGuid = res.RequestJson;
			}
			else
			{
				// Without ADAL the role guid stays empty.
				await Task.Delay(0);
			}
			

			finder.RequestConnection(hostname, port, roleGuid, callback);
		}

		private async Task RefreshLogin()
		{
			bool awaitingAD = true;
			ADAuthenticator.RefreshADLogin(
				delegate (string identityToken, string accessToken, bool success)
				{
					mAccessToken = accessToken;
					mIdentityToken = identityToken;
					awaitingAD = false;
				}
			);
			
			int delays = 0;
			// Polls every 100 ms for up to 100 rounds, about 10 seconds, then continues with
			// whatever tokens are stored at that point.
			while (awaitingAD && delays < 100)
			{
				await Task.Delay(100);
				delays++;
			}
		}
	}
}
