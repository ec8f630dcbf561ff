/*
 * Reads the appSettings section of App.config once, on first use of the static Instance, into
 * read-only values. Missing text keys become empty strings, and KittingType falls back to the
 * enum's default.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using JalveRen.Constants;

namespace JalveRen.Configures
{
    /// <summary>
    /// Settings of the program, read once from the appSettings of App.config.
    /// </summary>
    public class AppConfig
    {
        public static AppConfig Instance { get; } = new AppConfig();

        public string ApiBaseUrl { get; }
        public string AccessToken { get; }
        public List<Scope> Scopes { get; }
        public E_KittingType KittingType { get; }

        private AppConfig()
        {
            var settings = ConfigurationManager.AppSettings;
            ApiBaseUrl = settings["ApiBaseUrl"] ?? "";
            AccessToken = settings["AccessToken"] ?? "";
            // A missing or empty "Scopes" key gives an empty list. Empty entries are dropped, so
            // "A,,B" yields two names, and each name is trimmed. A name that is not a Scope member
            // makes Enum.Parse throw, so the AppConfig cannot be created.
            Scopes = (settings["Scopes"] ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (Scope)Enum.Parse(typeof(Scope), s.Trim()))
                .ToList();
            // A missing or unparsable value leaves kittingType at its zero-valued default instead
            // of throwing.
            Enum.TryParse(settings["KittingType"], out E_KittingType kittingType);
            KittingType = kittingType;
        }
    }
}
