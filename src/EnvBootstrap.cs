/*
 * Copies KEY=VALUE lines from a .env file into the current process's environment variables. Load
 * finds the file through ResolveEnvFilePath and passes it to LoadFile, which can also be called
 * directly with a path. Once one file has been read, the static _loaded flag makes any later call
 * to either method return without doing anything.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace framework_library
{
    /// <summary>
    /// Loads a .env file into the process environment.
    /// </summary>
    public static class EnvBootstrap
    {
        /// <summary>
        /// Set only after a file has been read, so a Load call that finds no file leaves later
        /// calls free to try again.
        /// </summary>
        private static bool _loaded;
        private static string _loadedPath = string.Empty;

        public static bool IsLoaded => _loaded;
        public static string LoadedPath => _loadedPath;

        /// <summary>
        /// Load KEY=VALUE lines from an env file into the process environment.
        /// </summary>
        public static void Load(string siteRootPath)
        {
            if (_loaded)
                return;

            var envFilePath = ResolveEnvFilePath(siteRootPath);
            if (string.IsNullOrEmpty(envFilePath))
            {
                Debug.WriteLine("EnvBootstrap: no .env file found.");
                return;
            }

            LoadFile(envFilePath);
        }

        public static void LoadFile(string envFilePath)
        {
            if (_loaded || string.IsNullOrEmpty(envFilePath) || !File.Exists(envFilePath))
                return;

            foreach (var rawLine in File.ReadAllLines(envFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                var separatorIndex = line.IndexOf('=');
                // Lines with no '=', or with '=' as their first character, are skipped; only the
                // first '=' splits, so "A=b=c" sets A to "b=c".
                if (separatorIndex <= 0)
                    continue;

                var key = line.Substring(0, separatorIndex).Trim();
                var value = line.Substring(separatorIndex + 1).Trim();

                // Strips one matching pair of surrounding quotes, so "x" becomes x; a lone quote
                // character has length 1 and is kept.
                if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                    value = value.Substring(1, value.Length - 2);
                else if (value.StartsWith("'") && value.EndsWith("'") && value.Length >= 2)
                    value = value.Substring(1, value.Length - 2);

                if (key.Length == 0)
                    continue;

                // Overwrites any process variable with the same key, so a later line in the file
                // wins over an earlier one.
                Environment.SetEnvironmentVariable(key, value, EnvironmentVariableTarget.Process);
            }

            _loaded = true;
            _loadedPath = envFilePath;
            Debug.WriteLine("EnvBootstrap: loaded " + envFilePath);
        }

        /// <summary>
        /// Tries the ENV_FILE variable, then .env in siteRootPath, then .env in up to six
        /// directories walking upward from siteRootPath or the application base directory; starting
        /// from /a/b/c/d/e/f/g it checks g, f, e, d, c and b.
        /// </summary>
        private static string ResolveEnvFilePath(string siteRootPath)
        {
            var explicitPath = Environment.GetEnvironmentVariable("ENV_FILE");
            if (!string.IsNullOrEmpty(explicitPath) && File.Exists(explicitPath))
                return Path.GetFullPath(explicitPath);

            if (!string.IsNullOrEmpty(siteRootPath))
            {
                var nextToSite = Path.Combine(siteRootPath, ".env");
                if (File.Exists(nextToSite))
                    return Path.GetFullPath(nextToSite);
            }

            var baseDir = string.IsNullOrEmpty(siteRootPath)
                ? AppDomain.CurrentDomain.BaseDirectory
                : siteRootPath;

            for (var depth = 0; depth < 6 && !string.IsNullOrEmpty(baseDir); depth++)
            {
                var candidate = Path.Combine(baseDir, ".env");
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);

                var parent = Directory.GetParent(baseDir);
                if (parent == null)
                    break;

                baseDir = parent.FullName;
            }

            return string.Empty;
        }
    }
}
