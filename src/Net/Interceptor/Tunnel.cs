/*
 * Copies bytes one way from a source to a destination stream on a thread the constructor starts,
 * flushing each write and closing both streams at end or on error.
 */
namespace XDM.Net.Interceptor {
	using System;
	using System.IO;
	using System.Threading;
	using System.Net.Sockets;

	class Tunnel {
		Stream src;
		Stream dst;
		Thread t;
		TcpClient client;

		private void Close() {
			try {
				src.Close();
			} catch (Exception) {
			}

			try {
				dst.Flush();
			} catch (Exception) {
			}

			try {
				dst.Close();
			} catch (Exception) {
			}
		}

		private void Run() {
			byte[] rb = new byte[8192];
			int read, av;

			try {
				while (true) {
					av = client.Available;
					if (av < 1)
						av = rb.Length;

					// Reads at most the client's available byte count, or the full buffer when it
					// reports none; 300 available gives a 300-byte read.
					int clip = (rb.Length > av) ? av : rb.Length;
					read = src.Read(rb, 0, clip);

					if (read == 0)
						break;
					dst.Write(rb, 0, read);
					dst.Flush();
				}
			} catch (Exception) {
				Console.WriteLine("Connection terminated unexpectedly");
				Close();
				return;
			}

			dst.Flush();
			Close();
			Console.WriteLine("Connection terminated gracefully");
		}

		public Tunnel(TcpClient client, Stream s, Stream d) {
			this.client = client;
			src = s;
			dst = d;

			t = new Thread(Run);
			t.Start();
		}
	}
}
