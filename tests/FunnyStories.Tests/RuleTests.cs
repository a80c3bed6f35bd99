/*
 * Tests for the app's shared helpers: the Encryption round trip and its rejection of a wrong
 * secret or a corrupted length, the LanguagesHelper fallback to English, Settings persistence
 * through the CrossSettings store, and email validation. The settings test first resets the
 * settings file through Session, so the values it reads do not depend on other tests.
 */
using System;
using System.Linq;
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Plugin.Settings;
using Xunit;

namespace FunnyStories.Tests
{
    public class RuleTests
    {
        private static readonly byte[] salt = new byte[32];

        [Fact]
        public void EncryptionRoundTripsAndRefusesAWrongSecretOrLength()
        {
            var enc = new Encryption("secret", salt);
            var data = enc.Encrypt("Ett skämt, två skämt");
            Assert.Equal("Ett skämt, två skämt", enc.DecryptToString(data));

            // A wrong secret may either throw, which is swallowed and leaves other null, or return
            // different text; both cases pass the check below.
            string other = null;
            try
            {
                other = new Encryption("other", salt).DecryptToString(data);
            }
            catch (Exception)
            {
            }
            Assert.NotEqual("Ett skämt, två skämt", other);

            // Writing the whole array's length, and then -1, into the first four bytes must each
            // make Decrypt throw; Assert.Throws requires exactly SystemException, not a derived
            // type.
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            Assert.Throws<SystemException>(() => enc.Decrypt(data));
            BitConverter.GetBytes(-1).CopyTo(data, 0);
            Assert.Throws<SystemException>(() => enc.Decrypt(data));
        }

        [Fact]
        public void LanguagesHelperHasEveryTextAndFallsBackToEnglish()
        {
            var sv = new LanguagesHelper("sv");
            // "iv" is not supported, so UseLanguage is expected to become "en".
            var other = new LanguagesHelper("iv");
            Assert.Equal("sv", sv.UseLanguage);
            Assert.Equal("Gilla!", sv.Get(eLangString.StoryLiked));
            Assert.Equal("en", other.UseLanguage);
            Assert.Equal("Like!", other.Get(eLangString.StoryLiked));
            foreach (eLangString text in Enum.GetValues(typeof(eLangString)))
            {
                Assert.NotEqual("", sv.Get(text));
                Assert.NotEqual("", other.Get(text));
            }
        }

        [Fact]
        public void SettingsKeepTheirValuesInTheSettingsFile()
        {
            // A new settings file makes the default values checked below apply.
            Session.UseNewSettingsFile();
            var settings = new Settings();
            Assert.True(settings.ShowImages);
            settings.ShowImages = false;
            string deviceId = settings.DeviceId;

            // Moving away from the default language sets LanguageChanged, and the value is stored
            // as JSON under the "DtoLanguage" key.
            settings.DtoLanguage = new DtoLanguage { Id = 2, Short = "sv", Long = "Svenska" };
            Assert.True(settings.LanguageChanged);
            Assert.Contains("\"Short\":\"sv\"", CrossSettings.Current.GetValueOrDefault("DtoLanguage", null));

            var later = new Settings();
            Assert.Equal("Svenska", later.DtoLanguage.Long);
            // Assigning a language equal to the stored one leaves LanguageChanged false.
            later.DtoLanguage = new DtoLanguage { Id = 2, Short = "sv", Long = "Svenska" };
            Assert.False(later.LanguageChanged);
            Assert.False(later.ShowImages);
            // A second Settings instance must read the same DeviceId, and it must parse as a Guid.
            Assert.Equal(deviceId, later.DeviceId);
            Assert.True(Guid.TryParse(deviceId, out _));
        }

        /// <summary>
        /// A plus sign, a missing at sign and a one-letter top-level domain each make an address
        /// invalid.
        /// </summary>
        [Theory]
        [InlineData("anna@example.org", true)]
        [InlineData("an+na@example.org", false)]
        [InlineData("anna.example.org", false)]
        [InlineData("anna@example.o", false)]
        public void ValidateEmailAddress(string address, bool valid)
        {
            Assert.Equal(valid, Helper.ValidateEmailAddress(address));
        }
    }
}
