using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.DotNetUtils;
#if DEBUG
using System.Diagnostics;
#endif

namespace Prireria.JiveTalk {
	
	public class Connection
	{
		#region constructors

		public Connection()
		{
			// defaults
			this.serverAddress = IPAddress.Parse(DEFAULT_ADDRESS);
			this.serverPort = DEFAULT_SOCKET_PORT;
			this.httpUrl = DEFAULT_HTTP_URL;
		}
		#endregion

		#region properties

		public static String DEFAULT_ADDRESS = "203.0.113.10";
		public static int DEFAULT_SOCKET_PORT = 443;
		public static String DEFAULT_HTTP_URL = "http://talk.example";

		private byte[] _key;
		private byte[] key()
		{
			if(_key == null)
			{
				_key = System.Text.Encoding.UTF8.GetBytes("CONNECTION_KEY_PLACEHOLDER");
			}
			return _key;
		}

		private IPAddress serverAddress;
		private int serverPort;

		private System.Text.Encoding encoding = System.Text.Encoding.UTF8;
		private Socket socket;
		private NetworkStream socketStream;

		private string httpUrl;

		#endregion

		#region public methods

		public bool isConnected() {
			return this.socket != null && this.socket.Connected;
		}

		public void connect() {
			if(this.isConnected()) {
#if DEBUG
				Debug.WriteLine("already connected, skipping");
#endif
				return;
			}
			this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try 
			{
				this.socket.Connect(new IPEndPoint(this.serverAddress, this.serverPort));
				this.socketStream = new NetworkStream(this.socket);
#if DEBUG
				Debug.WriteLine("Connected: " + this.socket.Connected);
#endif
			} catch (SocketException e) {
#if DEBUG
				Debug.WriteLine(e.StackTrace);
#endif
				throw e;
			}
		}

		public void disconnect() {
			if(!this.isConnected()) {
#if DEBUG
				Debug.WriteLine("already disconnected, skipping");
#endif
				return;
			}

			this.socket.Close();
			this.socket = null;
		}

		public void ping() {
			if(!this.isConnected()) {
#if DEBUG
				Debug.WriteLine("NOT CONNECTED!");
#endif
				return;
			}
			this.writePacket("call=ping");
#if DEBUG
			Debug.WriteLine("wrote Ping");
#endif
			string res = this.readPacket();
#if DEBUG
			Debug.WriteLine("result: " + res);
#endif
		}

		public string pingHttp() {
			string res;
			res = this.requestHttp("ping", null);
#if DEBUG
			Debug.WriteLine("sent http ping");
#endif
			
#if DEBUG
			Debug.WriteLine("reply: " + res);
#endif

			return res;
		}

		#endregion

		#region private methods

		private string requestHttp(string call, Dictionary<string, string> parameters) {
			Uri endpoint = new Uri(this.httpUrl + "/c");
			WebRequest request = WebRequest.Create(endpoint);
			request.Method = "POST";

			if(parameters == null) {
				parameters = new Dictionary<string, string>();
			}

			parameters.Add("call", call);

			String packet = this.paramsToString(parameters);
			byte[] bytesPacket = stringToBytes(packet);
			if(bytesPacket.Length > 0) {
				request.ContentType = "application/x-www-form-urlencoded";
				// Set the ContentLength property of the WebRequest.
				request.ContentLength = bytesPacket.Length;
				// Get the request stream.
				Stream stream = request.GetRequestStream();
				// Write the data to the request stream.
				stream.Write(bytesPacket, 0, bytesPacket.Length);
				stream.Flush();
				// Close the Stream object.
				stream.Close();
			}

			WebResponse response = null;
			try
			{
				response = request.GetResponse();
				Stream responseStream = response.GetResponseStream();
				MemoryStream responseBuffer = new MemoryStream();
				byte[] received = new byte[4096];
				int read = responseStream.Read(received, 0, received.Length);
				while(read > 0)
				{
					responseBuffer.Write(received, 0, read);
					read = responseStream.Read(received, 0, received.Length);
				}
				return this.bytesToString(responseBuffer.ToArray());
			}
			catch(Exception ex)
			{
#if DEBUG
				Debug.WriteLine("ex: " + ex + ", " + ex.Message);
				Debug.WriteLine(ex.StackTrace);
#endif
				throw ex;
			}
			finally
			{
				if(response != null)
					response.Close();
				
			}
		}

		private string paramsToString(Dictionary<string, string> parameters) {
			if(parameters == null || parameters.Count == 0)
				return "";
			
			StringBuilder sb = new StringBuilder();
			int i = 0;
			foreach(KeyValuePair<string, string> pair in parameters) {
				if(i > 0)
					sb.Append("&");

				sb.Append(pair.Key);
				sb.Append("=");
				sb.Append(Utils.urlEncode(pair.Value));
				
				++i;
			}

			return sb.ToString();
		}
		#endregion


		#region private Network methods

		private String readPacket() {
			try {

				byte[] magicBytes = this.readBytes(2);
				string magic = encoding.GetString(magicBytes, 0, 2);
				if(!magic.Equals("JT")) 
					throw new ConnectionException("Invalid Header");

				byte[] headerLengthBytes = this.readBytes(2);
				short headerLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(headerLengthBytes, 0));

#if DEBUG
				Debug.WriteLine("headerLength: " + headerLength);
#endif
				byte[] headerBytes = this.readBytes(headerLength);
				String header = encoding.GetString(headerBytes, 0, headerBytes.Length);
#if DEBUG
				Debug.WriteLine("header: " + header);
#endif
				
				byte[] bodyLengthBytes = this.readBytes(4);
				int bodyLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bodyLengthBytes, 0));

#if DEBUG
				Debug.WriteLine("bodyLength: " + bodyLength);
#endif
				byte[] bodyBytes = this.readBytes(bodyLength);
				String body = this.bytesToString(bodyBytes);

#if DEBUG
				Debug.WriteLine("body: " + body);
#endif
				return body;
			} catch (IOException ex) {
#if DEBUG
				Debug.WriteLine("read failed");
				Debug.WriteLine(ex.StackTrace);
#endif
				// read failed.
				this.disconnect();
				throw new ConnectionException("read failed", ex);
			}
		}

		private byte[] readBytes(int length)
		{
			if(length < 0)
				throw new ConnectionException("Invalid Header");
			MemoryStream buffer = new MemoryStream();
			byte[] chunk = new byte[4096];
			int remaining = length;
			while(remaining > 0)
			{
				int n = socketStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
				if(n <= 0)
					throw new ConnectionException("read failed");
				buffer.Write(chunk, 0, n);
				remaining -= n;
			}
			return buffer.ToArray();
		}

		private byte[] stringToBytes(string packet)
		{
			return Utils.twofishEncrypt(key(), packet, encoding);
		}
		
		private string bytesToString(byte[] rawBytes)
		{
			return Utils.twofishDecrypt(key(), rawBytes, encoding);
		}

		private void writePacket(String packet) {
			try {

				byte[] magicBytes = encoding.GetBytes("JT");
				socketStream.Write(magicBytes, 0, magicBytes.Length);

				short headerLength = 0;
				byte[] headerLengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(headerLength));
				socketStream.Write(headerLengthBytes, 0, headerLengthBytes.Length);
				
				byte[] bodyBytes = this.stringToBytes(packet);

				// body
				byte[] bodyLengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bodyBytes.Length));
				socketStream.Write(bodyLengthBytes, 0, bodyLengthBytes.Length);
				socketStream.Write(bodyBytes, 0, bodyBytes.Length);

				socketStream.Flush();
				
			} catch (IOException ex) {
#if DEBUG
				Debug.WriteLine("Unable to write packet");
				Debug.WriteLine(ex.StackTrace);
#endif
				// write failed.
				this.disconnect();
				throw ex;
			}
		}
		#endregion		
	}
}
