/*
 * Reads and writes the app's persisted preferences through the Plugin.Settings key-value store,
 * one property per key. Every getter reads the shared store afresh, so values survive restarts and
 * separate Settings instances see the same data. The language is kept as a JSON string and
 * deserialized on each read.
 */
using System;
using System.Collections.Generic;
using Plugin.Settings.Abstractions;
using Plugin.Settings;
using FunnyStories.Shared.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace FunnyStories.AppShared.Classes
{
    public class Settings
    {
        static ISettings AppSettings => CrossSettings.Current;


        /// <summary>
        /// Used when reading DtoLanguage back from JSON, with an ISO 8601 date converter added in
        /// the constructor.
        /// </summary>
        JsonSerializerSettings settings = new JsonSerializerSettings();

        /// <summary>
        /// The DtoLanguage setter sets this to true when the stored language id changes. Nothing
        /// here resets it, so it stays true for this instance until a caller clears it.
        /// </summary>
        public bool LanguageChanged;

        public Settings()
        {
            settings.Converters.Add(new IsoDateTimeConverter());
        }


        public DtoLanguage DtoLanguage
        {
            get
            {
                string lang = AppSettings.GetValueOrDefault("DtoLanguage", null);
                // A missing or blank value reads as no language (null); anything else yields a
                // newly deserialized object on each get.
                if (string.IsNullOrWhiteSpace(lang))
                {
                    return null;
                }
                else
                {
                    return JsonConvert.DeserializeObject<DtoLanguage>(lang, settings);
                }
            }
            set
            {
                // Ids are compared through null-conditional access. A stored null and a value with
                // Id 2 compare null with 2, which sets the flag; two languages with the same Id
                // leave it unchanged.
                if (DtoLanguage?.Id!=value?.Id)
                {
                    LanguageChanged = true;
                }
                if (value!=null)
                {
                    AppSettings.AddOrUpdateValue("DtoLanguage", JsonConvert.SerializeObject(value));
                }
                else
                {
                    AppSettings.AddOrUpdateValue("DtoLanguage", null);
                }
            }
        }


        public string Category
        {
            get
            {
                return AppSettings.GetValueOrDefault("Category", string.Empty);
            }
            set
            {
                AppSettings.AddOrUpdateValue("Category", value);
            }
        }

        public bool AdminEnabled
        {
            get
            {
                return AppSettings.GetValueOrDefault("AdminEnabled", false);
            }
            set
            {
              AppSettings.AddOrUpdateValue("AdminEnabled", value);
            }
        }

        public string AdminPassword
        {
            get
            {
                return AppSettings.GetValueOrDefault("AdminPassword", string.Empty);
            }
            set
            {
                AppSettings.AddOrUpdateValue("AdminPassword", value);
            }
        }


        public string DeviceId
        {
            get
            {
                string id = AppSettings.GetValueOrDefault("DeviceId", string.Empty);
                // The first read on a device creates a new GUID and stores it through the setter,
                // so every later read returns that same id.
                if (string.IsNullOrWhiteSpace(id))
                {
                    id = Guid.NewGuid().ToString();
                    DeviceId = id;
                }
                return id;
            }
            set
            {
                AppSettings.AddOrUpdateValue("DeviceId", value);
            }
        }

        public bool ShowImages
        {
            get
            {
                return AppSettings.GetValueOrDefault("ShowImages", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue("ShowImages", value);
            }
        }


    }
}
