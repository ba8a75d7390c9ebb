/*
 * Checks three parts of the client that no command reaches directly: the remember-me token
 * encryption, the queue of account events for the server, and the keep-alive ping over the
 * WebSocket. The last two reach private fields and methods by reflection and restore them in
 * finally blocks, so later tests meet the state they expect.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace FenveTec.Tests
{
	public class ClientTests : HostTests
	{
		private static readonly byte[] key = Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef");
		private static readonly byte[] iv = Encoding.UTF8.GetBytes("fedcba9876543210");

		[Fact]
		public void RememberMeTokenRoundTrips()
		{
			// The token must not show the plain text and must decrypt back to it with the same key
			// and iv; a 16-byte key and an empty token are both expected to throw.
			var token = FenveTecClient.Encrypt("uuid:::me@example.com:::secret:::True", key, iv);

			Assert.DoesNotContain("secret", token);
			Assert.Equal("uuid:::me@example.com:::secret:::True", FenveTecClient.Decrypt(token, key, iv));
			Assert.Throws<ArgumentException>(() => FenveTecClient.Encrypt("x", new byte[16], iv));
			Assert.Throws<ArgumentNullException>(() => FenveTecClient.Decrypt("", key, iv));
		}

		[Fact]
		public void SubscribedAccountEventsAreQueuedForTheServer()
		{
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			var queue = (ConcurrentQueue<JObject>)typeof(FenveTecClient).GetField("httpRequestQueue", flags).GetValue(client);
			// Drained first so items queued earlier do not count, and again at the end so none are
			// left for later tests.
			while (queue.TryDequeue(out _)) { }
			typeof(FenveTecClient).GetMethod("SubscribeToEvents", flags).Invoke(client, new object[] { "orders, positions" });
			try
			{
				var order = Place(MarketOrder());
				client.ClosePosition(Args(new { account = "Sim101", instrument = "ES 03-27" }));

				// Placing the order and closing the position are expected to queue exactly one
				// order event, showing the order as Working, and then one position event.
				var events = queue.ToArray();
				Assert.Equal(new[] { "order", "position" }, events.Select(e => (string)e["type"]));
				Assert.Equal(order.OrderId, (string)events[0]["order"]["id"]);
				Assert.Equal("Working", (string)events[0]["order"]["orderState"]);
				Assert.Equal("ES 03-27", (string)events[1]["position"]["instrument"]);
			}
			finally
			{
				typeof(FenveTecClient).GetMethod("UnsubscribeFromEvents", flags).Invoke(client, null);
				while (queue.TryDequeue(out _)) { }
			}
		}

		[Fact]
		public void KeepAlivePingWaitsWhileAMessageIsBeingSent()
		{
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			var webSocket = typeof(FenveTecClient).GetField("webSocket", BindingFlags.NonPublic | BindingFlags.Static);
			var pingInterval = typeof(FenveTecClient).GetField("pingInterval", flags);
			var semaphore = (SemaphoreSlim)typeof(FenveTecClient).GetField("semaphore", flags).GetValue(client);
			using (var server = new WebSocketPeer())
			using (var socket = new ClientWebSocket())
			using (var stop = new CancellationTokenSource())
			{
				socket.ConnectAsync(server.Uri, CancellationToken.None).Wait();
				webSocket.SetValue(null, socket);
				pingInterval.SetValue(client, 1);
				semaphore.Wait(); // SendMessageAsync holds it while it sends
				try
				{
					// With the interval set to 1 and the semaphore already held, no ping may
					// arrive within two seconds; after the release one 'ping' is expected within
					// five, and cancelling must end the task.
					var keepAlive = (Task)typeof(FenveTecClient).GetMethod("KeepAliveAsync", flags).Invoke(client, new object[] { stop.Token });

					Assert.Null(server.Next(TimeSpan.FromSeconds(2)));
					semaphore.Release();
					Assert.Equal("ping", server.Next(TimeSpan.FromSeconds(5)));
					stop.Cancel();
					Assert.True(keepAlive.Wait(TimeSpan.FromSeconds(5)));
				}
				finally
				{
					// The static WebSocket field and the interval go back to null and 30 for the
					// tests that follow.
					stop.Cancel();
					webSocket.SetValue(null, null);
					pingInterval.SetValue(client, 30);
				}
			}
		}
	}
}
