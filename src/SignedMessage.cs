/*
 * Signs a text with HMAC-SHA256 over the message followed by a Unix-time timestamp, and checks
 * both the signature and how far that timestamp lies from the current time.
 */
using System;

using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Api
{
	public class SignedMessage
	{
		public string Message;
		public uint Timestamp;
		public string Signature;
		
		public SignedMessage(string message)
		{
			Message = message;
			// The timestamp is taken at construction, so the signature covers creation time, not
			// signing time.
			Timestamp = GetTimestamp();
		}
		
		public string Sign(string key)
		{
			// The timestamp is appended as decimal text: message "abc" at 1700 signs "abc1700".
			Signature = ComputeHmacSha256(Message + Timestamp.ToString(), key);
			return Signature;
		}

		public string Sign(Server server)
		{
			return Sign(server.Key);
		}
		
		public bool IsSignatureValid(Server server, uint maxAge = 300)
		{
			bool sigOk = Signature == ComputeHmacSha256(Message + Timestamp.ToString(), server.Key);
			// Both checks must pass; by default the timestamp may lie under 300 seconds on either
			// side of now.
			bool timeOk = !IsToolOldOrTooYoung(Timestamp, maxAge);
			return sigOk && timeOk;
		}
		
		public static bool IsToolOldOrTooYoung(uint timestamp, uint maxAge = 300)
		{
			uint now = GetTimestamp();
			// Subtracting the smaller from the larger keeps the unsigned difference from wrapping;
			// now 1000 and timestamp 1300 give 300, which equals the default maxAge and so counts
			// as out of range.
			uint delta = Math.Max(now, timestamp) - Math.Min(now, timestamp);
			return delta >= maxAge;
		}

		public static uint GetTimestamp(DateTime? datetime = null)
		{
			DateTime time = DateTime.UtcNow;
			if (datetime != null)
			{
				time = datetime.Value;
			}
			// Whole seconds since the Unix epoch, truncated; a DateTime passed in is used as
			// given, with no conversion to UTC.
			return (uint)(time - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
		}
		
		public static string ComputeHmacSha256(string message, string key)
		{
			var messageBytes = Encoding.UTF8.GetBytes(message);
			HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
			// The 32-byte digest becomes a 44-character base64 string.
			return Convert.ToBase64String(hmac.ComputeHash(messageBytes));
		}
	}
}
