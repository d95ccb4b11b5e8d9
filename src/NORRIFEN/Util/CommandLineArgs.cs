using System;
using System.Collections.Generic;
using UnityEngine;

namespace NORRIFEN.Util
{
    public static class CommandLineArgs
    {
        private static Dictionary<string, string> dataStore = new Dictionary<string, string>(32);

        public static void Init()
        {
            if (dataStore.Count != 0)
            {
                return;
            }

            string[] args = Environment.GetCommandLineArgs();

            // Start at index here and check for args as indexed pairs.
            int i = 0;
            while(i < args.Length)
            {
                // If odd arg, just use true as arg.
                if((i >= args.Length - 1) ||
                    // or, if it is arg followed by an arg, just use true as the first 
                    // arg value.
                    ((args[i + 1].StartsWith("-")) && args[i + 1].Length > 1))
                {
                    dataStore[args[i]] = "true";
                    i -= 1;
                }
                // Otherwise its a k/v pair.
                else
                {
                    dataStore[args[i]] = args[i + 1];
                }
                i += 2;
            }
        }

        public static string GetArg(string argName, string defaultValue)
        {
            Init();
            string value;
            if (dataStore.TryGetValue(argName, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Tries to get the value from the commandline args. If that fails,
        /// then sets the argValue to the default.
        /// </summary>
        /// <example>
        /// string retArg;
        /// if(CommandLineArgs.TryGetArg(argName, defaultValue, out retArg))
        /// {
        ///     // Got the argument passed in!
        /// }
        /// else
        /// {
        ///     // Didn't get the argument passed in. retArg will always be defaulted.
        /// }
        /// </example>
        /// <returns>true, if the value was found in the commandline arg. False otherwise.</returns>
        public static bool TryGetArg(string argName, string defaultValue, out string argValue)
        {
            Init();
            if (dataStore.TryGetValue(argName, out argValue))
            {
                return true;
            }
            argValue = defaultValue;
            return false;
        }
    }
}
