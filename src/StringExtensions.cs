/*
 * Base64 helpers for strings. Encoding turns the text into bytes with a chosen encoding, UTF-8 by
 * default, and Base64-encodes them; the Try methods reverse this and report failure instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Text;

namespace Cymevex.Norravan.Plugins.Optimizely {
   public static class StringExtensions
   {
      /// <summary>
      /// Converts text to base64.
      /// </summary>
      /// <param name="text">The text to convert to base64</param>
      /// <returns>The base64 version of this string.</returns>
      public static string ToBase64(this string text)
      {
         return ToBase64(text, System.Text.Encoding.UTF8);
      }

      /// <summary>
      /// Converts text to base64.
      /// </summary>
      /// <param name="text">The text to convert to base64</param>
      /// <param name="encoding">The used <see cref="Encoding"/></param>
      /// <returns>The base64 version of this string.</returns>
      public static string ToBase64(this string text, System.Text.Encoding encoding)
      {
         // Null and empty input are returned unchanged rather than encoded.
         if (string.IsNullOrEmpty(text))
            return text;
         
         return Convert.ToBase64String(encoding.GetBytes(text));
      }

      /// <summary>
      /// Decodes base64 string to text.
      /// </summary>
      /// <param name="text">The output text from decoding</param>
      /// <returns>True if successful, false if decoding failed.</returns>
      public static bool TryParseBase64(this string text, out string decodedText)
      {
         return TryParseBase64(text, System.Text.Encoding.UTF8, out decodedText);
      }

      /// <summary>
      /// Decodes base64 string to text.
      /// </summary>
      /// <param name="text">The output text from decoding</param>
      /// <param name="encoding">The used <see cref="Encoding"/></param>
      /// <returns>True if successful, false if decoding failed.</returns>
      public static bool TryParseBase64(this string text, System.Text.Encoding encoding, out string decodedText)
      {
         // Null or empty input reports false and passes the input through as decodedText, so the
         // caller may get "" rather than null.
         if (string.IsNullOrEmpty(text))
         {
            decodedText = text;
            return false;
         }
         try
         {
            // Invalid Base64 throws here and lands in the catch, giving null and false. With the
            // default UTF-8 encoding, bytes that are not valid UTF-8 become replacement characters
            // instead of failing.
            var data = Convert.FromBase64String(text);
            decodedText = encoding.GetString(data);
            return true;
         }
         catch (Exception)
         {
            decodedText = null;
            return false;
         }
      }
   }
}
