/*
 * Encodes bytes as URL-safe Base64 tokens and decodes them back. '+' and '/' become '-' and '_',
 * the trailing '=' padding is stripped, and one digit counting the removed padding is appended.
 * For the byte 0x41, Convert gives "QQ==", so the token is "QQ2". Decoding reads the 2, restores
 * "QQ==" and returns the byte again.
 */
using System;
using System.Web;

namespace Cymevex.Norravan.Plugins.Optimizely
{
	public static class HttpServerUtility
	{
	public static string UrlTokenEncode(byte[] input)
	{
		if (input == null)
		{
			throw new ArgumentNullException("input");
		}
		if (input.Length < 1)
		{
			return string.Empty;
		}
		string base64 = Convert.ToBase64String(input);
		if (base64 == null)
		{
			return null;
		}
		int unpaddedLength;
		for (unpaddedLength = base64.Length; unpaddedLength > 0 && base64[unpaddedLength - 1] == '='; unpaddedLength--)
		{
		}
		char[] token = new char[unpaddedLength + 1];
		// Appends the padding count as a digit: two stripped '=' give '2' and none gives '0'.
		token[unpaddedLength] = (char)('0' + base64.Length - unpaddedLength);
		for (int i = 0; i < unpaddedLength; i++)
		{
			char c = base64[i];
			switch (c)
			{
			case '+':
				token[i] = '-';
				break;
			case '/':
				token[i] = '_';
				break;
			default:
				token[i] = c;
				break;
			}
		}
		return new string(token);
	}
		public static byte[] UrlTokenDecode(string input)
	{
		if (input == null)
		{
			throw new ArgumentNullException("input");
		}
		int length = input.Length;
		if (length < 1)
		{
			return new byte[0];
		}
		// The last character must be a count digit; any value outside 0 to 10 makes the method
		// return null instead of throwing.
		int padding = input[length - 1] - '0';
		if (padding < 0 || padding > 10)
		{
			return null;
		}
		char[] base64 = new char[length - 1 + padding];
		for (int i = 0; i < length - 1; i++)
		{
			char c = input[i];
			switch (c)
			{
			case '-':
				base64[i] = '+';
				break;
			case '_':
				base64[i] = '/';
				break;
			default:
				base64[i] = c;
				break;
			}
		}
		for (int j = length - 1; j < base64.Length; j++)
		{
			base64[j] = '=';
		}
		return Convert.FromBase64CharArray(base64, 0, base64.Length);
	}
	}
}
