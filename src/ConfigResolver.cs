/*
 * Looks up settings by trying named environment variables before the application config file, and
 * returns an empty string rather than null when nothing is found. GetAppSetting sends keys listed
 * in SecretKeyEnvMap through GetSecretSetting and reads all other keys straight from appSettings.
 * GetConnectionString picks an environment variable from DbKeyEnvMap and falls back to the
 * connectionStrings section. ConfigureSmtp sets up an SmtpClient from SMTP_* variables alone.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Mail;

namespace framework_library
{
    /// <summary>
    /// Resolves settings from environment variables first, then web.config appSettings as fallback.
    /// </summary>
    public static class ConfigResolver
    {
        /// <summary>
        /// Keys that GetAppSetting reads from an environment variable first; the lookup ignores
        /// case, so "CONN" also matches.
        /// </summary>
        private static readonly Dictionary<string, string> SecretKeyEnvMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "conn", "DB_CONNECTION_STRING" },
                { "connExt", "DB_EXT_CONNECTION_STRING" },
                { "connLive", "DB_LIVE_CONNECTION_STRING" },
                { "smsU", "SMS_USERNAME" },
                { "smsP", "SMS_PASSWORD" }
            };

        /// <summary>
        /// "Quotes" shares DB_CONNECTION_STRING with "conn", and aliases missing from this map also
        /// fall back to that variable.
        /// </summary>
        private static readonly Dictionary<string, string> DbKeyEnvMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "conn", "DB_CONNECTION_STRING" },
                { "Quotes", "DB_CONNECTION_STRING" },
                { "connExt", "DB_EXT_CONNECTION_STRING" },
                { "connLive", "DB_LIVE_CONNECTION_STRING" }
            };

        public static string GetAppSetting(string appSettingsKey)
        {
            string envVar;
            if (SecretKeyEnvMap.TryGetValue(appSettingsKey, out envVar))
                return GetSecretSetting(appSettingsKey, envVar);

            // Keys outside the secret map never consult the environment.
            return ConfigurationManager.AppSettings[appSettingsKey] ?? string.Empty;
        }

        public static string GetSecretSetting(string appSettingsKey, string envVarName)
        {
            var fromEnv = Environment.GetEnvironmentVariable(envVarName);
            // An environment variable set to an empty string counts as unset, but an appSettings
            // entry with an empty value is still returned.
            if (!string.IsNullOrEmpty(fromEnv))
                return fromEnv;

            var fromConfig = ConfigurationManager.AppSettings[appSettingsKey];
            if (fromConfig != null)
                return fromConfig;

            return string.Empty;
        }

        /// <summary>
        /// Get database connection string for a given alias (e.g. conn, Quotes).
        /// </summary>
        public static string GetConnectionString(string appSettingsKey = "conn")
        {
            string envVarName;
            if (!DbKeyEnvMap.TryGetValue(appSettingsKey, out envVarName))
                envVarName = "DB_CONNECTION_STRING";

            var value = GetSecretSetting(appSettingsKey, envVarName);

            // connectionStrings is read only when both the environment variable and appSettings
            // gave nothing; for example, "connExt" with DB_EXT_CONNECTION_STRING unset and no
            // appSettings key reads connectionStrings["connExt"].
            if (string.IsNullOrEmpty(value) &&
                ConfigurationManager.ConnectionStrings[appSettingsKey] != null)
            {
                value = ConfigurationManager.ConnectionStrings[appSettingsKey].ConnectionString;
            }

            return value ?? string.Empty;
        }

        /// <summary>
        /// Configure System.Net.Mail.SmtpClient from environment variables when set.
        /// </summary>
        public static void ConfigureSmtp(SmtpClient client)
        {
            var host = Environment.GetEnvironmentVariable("SMTP_HOST");
            // Without SMTP_HOST the client keeps its existing settings and no other SMTP variable
            // is read.
            if (string.IsNullOrEmpty(host))
                return;

            client.Host = host;
            // The port defaults to 587, and a non-numeric value makes int.Parse throw; SSL stays
            // on unless SMTP_ENABLE_SSL holds something other than "true" in any letter case.
            client.Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587");
            client.EnableSsl = (Environment.GetEnvironmentVariable("SMTP_ENABLE_SSL") ?? "true")
                .Equals("true", StringComparison.OrdinalIgnoreCase);

            var user = Environment.GetEnvironmentVariable("SMTP_USER");
            var pass = Environment.GetEnvironmentVariable("SMTP_PASSWORD");

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
                throw new InvalidOperationException("SMTP_USER and SMTP_PASSWORD must be set when SMTP_HOST is set.");

            client.Credentials = new System.Net.NetworkCredential(user, pass);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
        }
    }
}
