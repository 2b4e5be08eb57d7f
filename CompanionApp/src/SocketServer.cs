/*
 * Runs a WebSocket listener on a random free port from 1024 to 1899 and puts every received
 * message, as a byte array, into a synchronized queue that the caller supplies. Init binds and
 * starts the listener, then launches an accept loop on a background task. Each accepted socket
 * gets its own read loop, and Broadcast sends outgoing traffic to every open socket. The socket
 * list and the accept-callback list each have their own Mutex, because the accept loop, the read
 * loops and outside callers reach them from different threads. Log lines and close notifications
 * go through the main-thread callback, and when a client disconnects the server stops and restarts
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;

public class SocketServer
{
	private const int sMinPort = 1024;
	private const int sMaxPort = 1899;
	/// <summary>
	/// Subprotocols the listener advertises during the WebSocket handshake.
	/// </summary>
	private readonly string[] sSubprotocols = new[] {"com.microsoft.minecraft.wsencrypt", "text" };

	/// <summary>
	/// Receives the remote IP address without its port; returning false rejects the connection.
	/// </summary>
	public delegate bool ShouldAcceptConnection(string address);

	private CancellationTokenSource mCancellation;
	private WebSocketListener mServer;
	private Task mAcceptingTask;
	private Action<Action> mCallOnMainThread;
	private Action<string> mLogger;
	/// <summary>
	/// Owned by the caller and required to be synchronized, because read loops enqueue into it from
	/// pool threads.
	/// </summary>
	private Queue mMessages;

	public int BoundPort { get; private set; }
	public Action<byte[]> OnReceive { get; set; } = (a) => { };

	// Called when a socket is opened
	public Action<string> OnStart { get; set; } = (a) => { };

	// Called when a socket is closed
	public Action<string> OnClose { get; set; } = (a) => { };

	private List<WebSocket> mSockets = new List<WebSocket>();
	private Mutex mSocketMutex = new Mutex();

	private List<ShouldAcceptConnection> mShouldAccept = new List<ShouldAcceptConnection>();
	private Mutex mShouldAcceptMutex = new Mutex();



	public bool HasConnections
	{
		get
		{
			return mSockets != null && mSockets.Count > 0;
		}
	}



	// Starts the websocket server
	public void Init(Queue threadsafeMessageQueue, Action<Action> callOnMainThread, Action<string> logger)
	{
		mCallOnMainThread = callOnMainThread;
		mLogger = logger;

		// A Queue.Synchronized wrapper reports IsSynchronized as true; a plain Queue is rejected
		// with ArgumentException before anything is bound.
		if(!threadsafeMessageQueue.IsSynchronized)
		{
			throw new ArgumentException();
		}
		mMessages = threadsafeMessageQueue;

		PostLog("Starting Echo Server");
		AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

		mCancellation = new CancellationTokenSource();

		// The port is probed and chosen anew on every Init, so BoundPort changes on each restart,
		// including the one after a client disconnects.
		BoundPort = GetFreePortInRange(sMinPort, sMaxPort);
		IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, BoundPort);

		// The buffer manager pools up to 9,216,000 bytes in buffers of at most 9,216 bytes, room
		// for 1,000 maximum-size buffers; up to 16 handshakes run in parallel, with 256 more
		// queued.
		mServer = new WebSocketListener(
			endpoint,
			new WebSocketListenerOptions()
			{
				SubProtocols = sSubprotocols,
				PingTimeout = TimeSpan.FromSeconds(50),
				NegotiationTimeout = TimeSpan.FromSeconds(50),
				ParallelNegotiations = 16,
				NegotiationQueueCapacity = 256,
				TcpBacklog = 1000,
				BufferManager = System.ServiceModel.Channels.BufferManager.CreateBufferManager(9216000, 9216),
			});

		// RFC 6455 is the only standard registered, and per-message deflate is enabled on it.
		var rfc6455 = new vtortola.WebSockets.Rfc6455.WebSocketFactoryRfc6455(mServer);
		rfc6455.MessageExtensions.RegisterExtension(new vtortola.WebSockets.Deflate.WebSocketDeflateExtension());
		mServer.Standards.RegisterStandard(rfc6455);
		mServer.Start();
		PostLog("Socket server started at " + endpoint.ToString());

		// The accept loop runs until mCancellation is cancelled; UnInit waits on this task.
		mAcceptingTask = Task.Run(() => AcceptWebSocketClients(mServer, mCancellation.Token));
	}



	// Stops the websocket server
	public void UnInit()
	{
		PostLog("Server stopping");
		// The listener is stopped, then the token is cancelled, and Wait blocks the caller until
		// the accept loop has returned.
		mServer.Stop();
		mCancellation.Cancel();
		mAcceptingTask.Wait();
		mCancellation.Dispose();
		AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
	}



	// Registers a callback to inspect the IP address of incoming connections to determine if
	// the connections should be rejected.
	public void RegisterShouldAccept(ShouldAcceptConnection callback)
	{
		mShouldAcceptMutex.WaitOne();
		mShouldAccept.Add(callback);
		mShouldAcceptMutex.ReleaseMutex();
	}



	// Unregisters a callback to inspect the IP address of incoming connections to determine if
	// the connections should be rejected.
	public void UnregisterShouldAccept(ShouldAcceptConnection callback)
	{
		mShouldAcceptMutex.WaitOne();
		mShouldAccept.Remove(callback);
		mShouldAcceptMutex.ReleaseMutex();
	}



	// Sends to all clients. Returns true if at least one packet was successfully sent.
	public bool Broadcast(string packet)
	{
		return BroadcastType(packet, null);
	}



	// Sends to all clients. Returns true if at least one packet was successfully sent.
	public bool Broadcast(byte[] packet)
	{
		return BroadcastType(null, packet);
	}




	// Attempts to close a websocket on the underlying server
	public void Close(string endpoint)
	{
		// Expects "address:port" and uses only the first two colon-separated pieces; a malformed
		// string throws from Parse before the mutex is taken.
		var split = endpoint.Split(':');
		IPEndPoint targetEndpoint = new IPEndPoint(IPAddress.Parse(split[0]), int.Parse(split[1]));

		mSocketMutex.WaitOne();
		// Only the first socket whose remote endpoint matches is closed, and the list itself is
		// not modified here.
		foreach (WebSocket ws in mSockets)
		{
			if (targetEndpoint.Equals(ws.RemoteEndpoint))
			{
				ws.Close();
				break;
			}
		}
		mSocketMutex.ReleaseMutex();
	}



	private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		PostLog(string.Format("Unhandled Exception: {0}", e.ExceptionObject as Exception));
	}


	private bool BroadcastType(string strPacket, byte[] bytePacket)
	{
		// The mutex is held for the whole send loop, so a slow client delays other broadcasts,
		// accepts and removals.
		mSocketMutex.WaitOne();
		bool retVal = false;
		try
		{
			foreach(WebSocket sock in mSockets)
			{
				try
				{
					// A non-null string selects a text message; otherwise the byte array is sent as
					// one binary message, which ends when the using block disposes its stream.
					if(strPacket != null)
					{
						sock.WriteString(strPacket);
					}
					else
					{
						using( WebSocketMessageWriteStream msg = sock.CreateMessageWriter(WebSocketMessageType.Binary))
						{
							msg.Write(bytePacket, 0, bytePacket.Length);
						}
					}
					retVal = true;
				}
				catch(WebSocketException e)
				{
					PostLog("Socket error: " + e.Message);
				}
			}
		}
		finally
		{
			mSocketMutex.ReleaseMutex();
		}
		return retVal;
	}



	// A task body thats accepts new web socket connections
	private async Task AcceptWebSocketClients(WebSocketListener server, CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			try
			{
				// ConfigureAwait(false) keeps the loop on pool threads; a null result is skipped.
				var ws = await server.AcceptWebSocketAsync(token).ConfigureAwait(false);
				if (ws != null)
				{
					// Every registered callback must return true, and the first false stops the
					// scan; with no callbacks registered the flag stays false, so every connection
					// is rejected.
					bool shouldAccept = false;
					string connectAddr = ws.RemoteEndpoint.Address.ToString();
					mShouldAcceptMutex.WaitOne();
					foreach (ShouldAcceptConnection callback in mShouldAccept)
					{
						shouldAccept = callback(connectAddr);
						if (!shouldAccept)
						{
							break;
						}
					}
					mShouldAcceptMutex.ReleaseMutex();

					if (!shouldAccept)
					{
						PostLog("Rejected connection: " + ws.RemoteEndpoint.ToString());
						ws.Close();
						continue;
					}

					PostLog("Accepted connection: " + ws.RemoteEndpoint.ToString());
					mSocketMutex.WaitOne();
					mSockets.Add(ws);
					mSocketMutex.ReleaseMutex();
					// The read loop is started without being awaited and shares the server token,
					// so cancelling the server also ends it.
					Task.Run(() => HandleConnectionAsync(ws, token));
				}
			}
			catch (Exception e)
			{
				// Any accept failure is logged, and the loop then checks the token again.
				Exception baseException = e.GetBaseException();
				PostLog("Error Accepting client: " + baseException.GetType().Name + ": " + baseException.Message);
			}
		}
		PostLog("Server Stop accepting clients");
	}



	// The task body that handles messages that come in from the websocket
	async void HandleConnectionAsync(WebSocket ws, CancellationToken cancellation)
	{
		OnStart(ws.RemoteEndpoint.ToString());
		try
		{
			// Reads one whole message at a time, copies it into a byte array and queues it; a null
			// message stream is skipped.
			while (ws.IsConnected && !cancellation.IsCancellationRequested)
			{
				using (WebSocketMessageReadStream msg = await ws.ReadMessageAsync(cancellation).ConfigureAwait(false))
				{
					if (msg != null)
					{
						byte[] bytes = null;
						using (MemoryStream ms = new MemoryStream())
						{
							await msg.CopyToAsync(ms);
							bytes = ms.ToArray();
						}

						if (bytes != null)
						{
							PostOnReceived(bytes);
						}
					}
				}
			}
			// The close notification happens only when the peer has disconnected; a loop that ends
			// through cancellation or an error skips it, and leaves the list in the finally below.
			if (!ws.IsConnected)
			{
				ws.Close();
				string remoteEndpoint = ws.RemoteEndpoint.ToString();
				mSocketMutex.WaitOne();
				mSockets.Remove(ws);
				mSocketMutex.ReleaseMutex();
				PostOnClosed(remoteEndpoint);
			}
		}
		catch (TaskCanceledException)
		{
		}
		catch (Exception e)
		{
			PostLog("Error Handling connection: " + e.GetBaseException().Message);
			try
			{
				ws.Close();
			}
			catch
			{
			}
		}
		finally
		{
			// The socket is removed from the list and disposed on every exit path.
			mSocketMutex.WaitOne();
			mSockets.Remove(ws);
			mSocketMutex.ReleaseMutex();
			ws.Dispose();
		}
	}



	// Posts a callback to be executed inside the game, reacting to a message received
	// from a client
	void PostOnReceived(byte[] message)
	{
		// Only the raw bytes are queued; whoever drains the queue decides when to process them.
		mMessages.Enqueue(message);
	}



	// Posts a callback to be executed inside the game containing a log message
	void PostLog(string message)
	{
		// The logger runs later on the main thread, not on the calling thread.
		mCallOnMainThread( () => mLogger(message) );
	}



	// Posts a callback to be executed inside the game, reacting to the closing of a websocket
	void PostOnClosed(string closedIp)
	{
		// After the notification, the whole server is torn down and started again: it binds a new
		// random port and subscribes the unhandled-exception logger once more.
		mCallOnMainThread(() => OnClose(closedIp));
		UnInit();
		Init(mMessages, mCallOnMainThread, mLogger);
	}



	// Returns the number of a port in a specific range, that is not currently bound to anything
	int GetFreePortInRange(int startInclusive, int endInclusive)
	{
		IPEndPoint LocalEndPoint = new IPEndPoint(IPAddress.Any, 0);

		Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		Random generator = new Random();
		while (true)
		{
			try
			{
				// The upper bound of Next is exclusive, so the +1 makes the range inclusive: 1024
				// to 1899 gives 876 candidates.
				LocalEndPoint.Port = generator.Next(startInclusive, endInclusive + 1);
				// A successful bind shows the port was free at that moment, and the probe socket
				// is then released. A SocketException means the port is taken, and another random
				// port is tried with no limit on retries.
				s.Bind(LocalEndPoint);
				s.Dispose();
				return LocalEndPoint.Port;
			}
			catch (SocketException)
			{
				// the port was already taken try again
			}
		}
	}

}
