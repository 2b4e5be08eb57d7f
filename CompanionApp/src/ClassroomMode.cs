/*
 * Extends the companion app for classroom use. It picks the first controller by whether ADAL
 * sign-in is used, tracks the connected client's IP from API events, and on shutdown sends close
 * telemetry with the session length and role.
 */
using System;

namespace CompanionApp
{
	/// <summary>
	/// Inherited version of CompanionApp that has thins specific to Classroom Mode too add.
	/// </summary>
	public class ClassroomMode : CompanionApp
	{
		public const int RequiredCompanionProtocol = 4;
		public ClassroomCredentials	Credentials	{ get; private set; }
		public string ConnectedIp { get; private set; }
		public Telemetry CMTelemetry { get; private set; } = new Telemetry();

		public const string UriScheme = "classroommode";
		MCAPISubscriber	mSubscriber;
		/// <summary>
		/// Recorded at construction, so the reported session length includes the time before Init.
		/// </summary>
		System.DateTime mTimeStarted = System.DateTime.UtcNow;
		public ClassroomMode(IAppPlatform platform, IADAuthenticator authenticator) : base(platform)
		{
			Credentials = new ClassroomCredentials(authenticator);
		}

		public override void Init()
		{
			base.Init();
			if (!SharedConstants.UseAdal)
			{
				PushController(new TestRootController());
			}
			else
			{
				PushController(new AuthenticationRootController());
			}
			
			mSubscriber = new MCAPISubscriber(CompanionApp.Get().API, CompanionApp.Get().Platform.DebugLog);
			
			// Classroom mode cleans up its resources when the websocket closes
			mSubscriber.OnWebSocketClose += OnClose;
			mSubscriber.OnMessageError += OnMessageError;

			CompanionApp.Get().API.ClientConnected += OnConnected;

			Version = "1.61";
			AppName = "Classroom Mode";
		}

		public override void UnInit(Action callback)
		{
			var timeEnded = System.DateTime.UtcNow;
			// Whole seconds since construction, truncated: a session of 5 minutes 30.7 seconds
			// reports 330.
			int activeSeconds = (int)(timeEnded - mTimeStarted).TotalSeconds;
			// The callback runs on a pool thread only after the telemetry finishes, while the
			// teardown below goes ahead without waiting.
			System.Threading.Tasks.Task.Run(async () =>
			{
				await CMTelemetry.fireClose(activeSeconds, Credentials.Role);
				callback();
			});

			CompanionApp.Get().API.ClientConnected -= OnConnected;
			base.UnInit(null);

			mSubscriber.UnInit();
			mSubscriber = null;
		}

		void OnConnected(object sender, MCAPI.ClientConnectedEventArgs args)
		{
			ConnectedIp = args.Message;
		}

		void OnClose(string unused)
		{
			ConnectedIp = null;
		}

		void OnMessageError(MCMessage req, MCAPI.MessageError error)
		{
			// Only a failed close request with a known client IP leads to closing the websocket
			// directly by that IP.
			if(req.GetType() == typeof(CloseRequest) && ConnectedIp != null)
			{
				API.CloseWebsocket(ConnectedIp);
			}
		}
	}
}
