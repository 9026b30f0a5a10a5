using System;
using System.IO;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Holds the path and environment helpers that the other classes call.
    /// </summary>
    internal class AutodynWrapper
    {
        /// <summary>
        /// Joins the path parts; a null part throws ArgumentNullException.
        /// </summary>
        public string CombinePaths(params string[] parts)
        {
            return Path.Combine(parts);
        }

        /// <summary>
        /// Puts the path in double quotes.
        /// </summary>
        public string QuotePath(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Returns the environment variable's value, expanded, or its own %NAME% text when unset.
        /// </summary>
        public string ExpandEnvironmentVariable(string name)
        {
            return Environment.ExpandEnvironmentVariables(Environment.GetEnvironmentVariable(name) ?? "%" + name + "%");
        }
    }
}
