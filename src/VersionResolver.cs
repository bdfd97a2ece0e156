/*
 * Returns the plugin assembly's four-part version, used as a path segment in the editor script
 * URL.
 */
using System;

namespace Cymevex.Norravan.Plugins.Optimizely
{
   public static class VersionResolver
   {
      public static string Resolve()
      {
         return typeof(CymeVexSettings).Assembly.GetName().Version.ToString(4);
      }
   }
}
