using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FenveTec.Tests
{
	// The server's end of the client's WebSocket, on loopback: it answers the opening handshake,
	// then keeps each short text frame that the client sends
	internal sealed class WebSocketPeer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port; Uri reads it back.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly BlockingCollection<string> received = new BlockingCollection<string>();

		public WebSocketPeer()
		{
			listener.Start();
			// Serve accepts a single connection only.
			Task.Run(() => Serve());
		}

		public Uri Uri => new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");

		// The next text frame that arrives within the timeout, or null
		public string Next(TimeSpan timeout) => received.TryTake(out var text, timeout) ? text : null;

		/// <summary>
		/// A pending accept then throws, which ends Serve.
		/// </summary>
		public void Dispose() => listener.Stop();

		private void Serve()
		{
			try
			{
				using (var tcp = listener.AcceptTcpClient())
				{
					var stream = tcp.GetStream();
					var request = new StringBuilder();
					// Reading one byte at a time stops at the blank line without taking any bytes
					// of the first frame.
					while (!request.ToString().EndsWith("\r\n\r\n"))
						request.Append((char)stream.ReadByte());
					var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key: (\S+)").Groups[1].Value;
					// The client rejects the handshake unless the accept value is Base64 of SHA-1
					// over the key plus the protocol's fixed GUID.
					var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
					var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
					stream.Write(response, 0, response.Length);

					while (true)
					{
						// Client frames are masked, so a 4-byte mask follows the header. The 7-bit
						// length is only valid for payloads up to 125 bytes.
						var head = Read(stream, 2);
						var mask = Read(stream, 4);
						var payload = Read(stream, head[1] & 0x7f);
						for (int i = 0; i < payload.Length; i++)
							payload[i] ^= mask[i % 4];
						// Opcode 1 is text; all other frames are dropped.
						if ((head[0] & 0x0f) == 1)
							received.Add(Encoding.UTF8.GetString(payload));
					}
				}
			}
			catch (Exception) // the peer is disposed, or the client closed the socket
			{
			}
		}

		private static byte[] Read(Stream stream, int count)
		{
			var bytes = new byte[count];
			// Read may return fewer bytes than asked for. A return of 0 means the socket closed,
			// which ends Serve.
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(bytes, read, count - read)) == 0)
					throw new EndOfStreamException();
			return bytes;
		}
	}
}
