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
		char[] array = null;
		string text = Convert.ToBase64String(input);
		if (text == null)
		{
			return null;
		}
		int num;
		for (num = text.Length; num > 0 && text[num - 1] == '='; num--)
		{
		}
		array = new char[num + 1];
		// Appends the padding count as a digit: 48 is the character '0', so two stripped '=' give
		// '2' and none gives '0'.
		array[num] = (char)(48 + text.Length - num);
		for (int i = 0; i < num; i++)
		{
			char c = text[i];
			switch (c)
			{
			case '+':
				array[i] = '-';
				break;
			case '/':
				array[i] = '_';
				break;
			default:
				array[i] = c;
				break;
			}
		}
		return new string(array);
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
		int num = (int)(input[length - 1] - '0');
		if (num < 0 || num > 10)
		{
			return null;
		}
		char[] array = new char[length - 1 + num];
		for (int i = 0; i < length - 1; i++)
		{
			char c = input[i];
			switch (c)
			{
			case '-':
				array[i] = '+';
				break;
			case '_':
				array[i] = '/';
				break;
			default:
				array[i] = c;
				break;
			}
		}
		for (int j = length - 1; j < array.Length; j++)
		{
			array[j] = '=';
		}
		return Convert.FromBase64CharArray(array, 0, array.Length);
	}
	}
}
