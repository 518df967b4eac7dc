using LibUtils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Qualenix.Utils
{
    /// <summary>
    /// Wrapper to get the assembly strean. Adds automatically proyect prefix to search resource stream. 
    /// </summary>
    public class ResourcesUtils
    {
        /// <summary>
        /// Wrapper to get resource stream with assembly name automatically.
        /// </summary>
        /// <param name="pResource"></param>
        /// <returns></returns>
        public static Stream GetResourceStream(string pResource)
        {
            Stream vRet = null;
            try
            {
                // Returns null when no resource has that name, or when an exception is thrown; the
                // exception is logged.
                vRet = typeof(ResourcesUtils).GetTypeInfo().Assembly.GetManifestResourceStream(GetResourceName(pResource));
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("{0}", ex);
            }
            return vRet;
        }

        /// <summary>
        /// Get current Assembly Project first prefix (Prefix = App.Xay.Base, output = App.)
        /// Template for embebbed resource, EmbeddedContents.App.Registros.html
        /// </summary>
        /// <param name="pResource"></param>
        /// <returns></returns>
        public static string GetResourceName(string pResource)
        {
            // The prefix is the first two dot-separated segments of the first manifest resource
            // name, e.g. "App.Xay.Base.x" gives "App.Xay.". If that name has fewer than two dots,
            // pResource is returned without a prefix.
            var vMatch = Regex.Match(typeof(ResourcesUtils).GetTypeInfo().Assembly.GetManifestResourceNames().FirstOrDefault(), @"[^\.]+?\.[^\.]+?\.");
            if (vMatch.Success)
            {
                return vMatch.Value + pResource;
            }
            return pResource;
        }
    }
}
