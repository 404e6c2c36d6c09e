/*
 * Holds one row of the key-value store: a type, a key and a raw byte value. The value can be read
 * or written as plain UTF-8 text, or encrypted and decrypted through Utils with a class-wide key.
 * encryptString is also used by PersistUtils.SetRecordEncrypted.
 */
using System;
using System.Text;

using Prireria.DotNetUtils;

namespace Prireria.JiveTalk.Persist
{
	public class Record
	{
		private string _type;
		private string _key;
		private byte[] _value;

		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		public byte[] Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public string ValueAsString
		{
			get
			{
				if(_value == null)
					return null;
				return System.Text.Encoding.UTF8.GetString(_value, 0, _value.Length);
			}
			set
			{
				_value = System.Text.Encoding.UTF8.GetBytes(value);
			}
		}

		private static byte[] key = System.Text.Encoding.UTF8.GetBytes("RECORD_KEY_PLACEHOLDER");

		internal static byte[] encryptString(string s)
		{
			return Utils.twofishEncrypt(key, s, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Returns null when no value is set. Only bytes written by encryptString or this setter
		/// decrypt correctly.
		/// </summary>
		public string DecryptedString
		{
			get
			{
				if(_value == null)
					return null;
				return Utils.twofishDecrypt(key, _value, System.Text.Encoding.UTF8);
			}
			set
			{
				_value = encryptString(value);
			}
		}
	}
}
