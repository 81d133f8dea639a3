/*
 * Runs a Telnet-style text session over one TcpClient opened by the constructor; sends go out as
 * ASCII with CRLF line endings, and reads strip Telnet commands while answering option
 * negotiation.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Networking
{
	class TcpSession
	{
		private TcpClient _tcpClient;

		public TcpSession(string hostname, int port)
		{
			_tcpClient = new TcpClient(hostname, port);
		}

		public void SendCommand(string command)
		{
			SendMessage(command + Environment.NewLine);
		}

		public void SendMessage(string message)
		{
			if (_tcpClient.Connected)
			{
				// Converts Environment.NewLine to CRLF, so lines end in CRLF even where the
				// platform newline is LF.
				byte[] data = Encoding.ASCII.GetBytes(message.Replace(Environment.NewLine, "\r\n"));
				_tcpClient.GetStream().Write(data, 0, data.Length);
			}
		}

		public string ReadResponse()
		{
			if (!_tcpClient.Connected)
			{
				return null;
			}

			System.Text.StringBuilder sb = new StringBuilder();

			do
			{
				ReadAvailable(sb);

				// The response ends once a 100 ms pause passes with no new data available.
				Thread.Sleep(100);

			} while (_tcpClient.Available > 0);

			return sb.ToString();
		}

		public void Disconnect()
		{
			_tcpClient.Close();
		}

		public bool IsConnected
		{
			get { return _tcpClient.Connected; }
		}

		private void ReadAvailable(StringBuilder sb)
		{
			while (_tcpClient.Available > 0)
			{
				var b = _tcpClient.GetStream().ReadByte();

				if (b == -1)
				{
					continue;
				}

				if (b == 255)
				{
					var b2 = _tcpClient.GetStream().ReadByte();

					if (b2 == -1)
					{
						continue;
					}

					switch (b2)
					{
						case 251:
						case 252:
						case 253:
						case 254:
							var option = _tcpClient.GetStream().ReadByte();
							if (option == -1)
							{
								break;
							}
							// Accepts only suppress-go-ahead (option 3): DO gets WILL and the
							// other verbs get DO; any other option gets WONT in reply to DO,
							// otherwise DONT.
							_tcpClient.GetStream().WriteByte(255);
							if (option == 3)
							{
								_tcpClient.GetStream().WriteByte(b2 == 253 ? (byte)251 : (byte)253);
							}
							else
							{
								_tcpClient.GetStream().WriteByte(b2 == 253 ? (byte)252 : (byte)254);
							}
							_tcpClient.GetStream().WriteByte((byte)option);
							break;
						// A doubled 255 is an escaped data byte; other commands after 255 are
						// dropped.
						case 255:
							sb.Append((char)b2);
							break;
					}
				}
				else
				{
					sb.Append((char)b);
				}
			}
		}
	}
}
