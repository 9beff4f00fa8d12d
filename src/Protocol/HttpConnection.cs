using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValreLia.WebServer.Protocol
{
	/// <summary>
	/// Stays in the server's domain around the accepted socket; the ASP.NET domain reaches it
	/// through remoting to read the body as it needs it.
	/// </summary>
	internal sealed class HttpConnection : MarshalByRefObject
	{
		private Socket _socket;
		private byte[] _buffer = new byte[4096];
		private int _offset;
		private int _count;
		private int _bodyRemaining;
		private bool _closed;

		internal HttpConnection(Socket socket)
		{
			_socket = socket;
		}

		internal string LocalAddress
		{
			get { return ((IPEndPoint)_socket.LocalEndPoint).Address.ToString(); }
		}

		internal int LocalPort
		{
			get { return ((IPEndPoint)_socket.LocalEndPoint).Port; }
		}

		internal string RemoteAddress
		{
			get { return ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString(); }
		}

		internal int RemotePort
		{
			get { return ((IPEndPoint)_socket.RemoteEndPoint).Port; }
		}

		/// <summary>
		/// Reads the head up to its blank line; the body's length is kept so ReadBytes stops at
		/// its end instead of waiting for bytes the client never sends.
		/// </summary>
		internal HttpRequest ReadRequest()
		{
			string requestLine = ReadLine();
			var headerLines = new List<string>();
			for (string line = ReadLine(); line.Length > 0; line = ReadLine())
				headerLines.Add(line);
			var request = new HttpRequest(requestLine, headerLines);
			int.TryParse(request.Headers[HttpRequestHeader.ContentLength], out _bodyRemaining);
			return request;
		}

		private string ReadLine()
		{
			var line = new StringBuilder();
			for (;;)
			{
				if (_offset == _count)
					Fill();
				char c = (char)_buffer[_offset++];
				if (c == '\n')
					return line.ToString().TrimEnd('\r');
				line.Append(c);
			}
		}

		private void Fill()
		{
			_offset = 0;
			_count = _socket.Receive(_buffer);
			if (_count == 0)
				throw new EndOfStreamException();
		}

		/// <summary>
		/// Hands out the bytes already buffered behind the head first, then reads more; fewer
		/// than size at the end of the body.
		/// </summary>
		internal byte[] ReadBytes(int size)
		{
			if (_closed)
				size = 0;
			else if (_bodyRemaining > 0 && _offset == _count)
				Fill();
			var bytes = new byte[Math.Min(Math.Min(size, _bodyRemaining), _count - _offset)];
			Buffer.BlockCopy(_buffer, _offset, bytes, 0, bytes.Length);
			_offset += bytes.Length;
			_bodyRemaining -= bytes.Length;
			return bytes;
		}

		/// <summary>
		/// Only stops reading: Mono calls this before the server has written the buffered
		/// response, so the server closes the socket once that response is out.
		/// </summary>
		internal void Close()
		{
			_closed = true;
		}
	}
}
