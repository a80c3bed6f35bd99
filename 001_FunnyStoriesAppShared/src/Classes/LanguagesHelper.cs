/*
 * Supplies the app's user-facing texts in English or Swedish, keyed by the eLangString enum. The
 * constructor settles the language and fills a dictionary once from one of two hard-coded tables.
 * Get then looks up a key and returns an empty string when the key is missing. Both tables hold an
 * entry for every enum member, so adding a member means adding a text to each branch of
 * SetupLanguage.
 */
using FunnyStories.Shared.Dto;
using System.Collections.Generic;
using System.Linq;

namespace FunnyStories.AppShared.Classes
{
    /// <summary>
    /// Keys for every translatable text, numbered 0 to 31 in order; each key needs an entry in both
    /// tables of SetupLanguage, or Get returns an empty string for it.
    /// </summary>
    public enum eLangString
    {
        ApplicationName = 0,
        pickerCategory = 1,
        FailedCheckConnection = 2,
        FailedToGetCategories = 3,
        FailedToGetStories = 4,
        EnterFunnyStory = 5,
        FailedToUploadUserstory = 6,
        FailedToUpdateStory = 7,
        Ok = 8,
        Cancel = 9,
        Menu = 10,
        MenuSettings = 11,
        HeaderSettings = 12,
        ChooseLanguage = 13,
        CategoryMixed = 14,
        CloseApp = 15,
        MenuEditStory = 16,
        HeaderUserStory = 17,
        UserStoryInfo = 18,
        MenuUserStory = 19,
        ChooseCatgory = 20,
        FunnyStory = 21,
        SendUserstory = 22,
        UserstoryUploaded = 23,
        HeaderUpdateStory = 24,
        btnUpdateStory = 25,
        StoryUpdated = 26,
        StoryLiked = 27,
        StoryDisLiked = 28,
        Search = 29,
        lblShowImages= 30,
        FailedToGetLanguages = 31

    }

    public class LanguagesHelper
    {
        public string UseLanguage { get; set; }

        /// <summary>
        /// Allowed language codes; the first entry, "en", is the fallback when the constructor gets
        /// any other code.
        /// </summary>
        string[] supportedLanguages = new[] {"en","sv"};

        /// <summary>
        /// Filled only by SetupLanguage from the constructor, so later changes to UseLanguage do
        /// not swap the loaded texts.
        /// </summary>
        Dictionary<eLangString, string> dic = new Dictionary<eLangString, string>();

        public LanguagesHelper(string useLanguage)
        {
            // For example "sv" keeps "sv", while "de" or null falls back to "en".
            if (supportedLanguages.Contains(useLanguage))
            {
                UseLanguage = useLanguage;
            }
            else
            {
                UseLanguage = supportedLanguages.First();
            }

            // The raw argument is passed on, not UseLanguage. SetupLanguage treats every value
            // except "sv" as English, so an unsupported code still loads the English table,
            // matching the fallback above.
            SetupLanguage(useLanguage);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so this must run only once per instance and
        /// each branch must add each key only once.
        /// </summary>
        private void SetupLanguage(string language)
        {

            // This is an exact, case-sensitive match: only "sv" selects Swedish, and "SV" loads
            // English.
            if (language == "sv")
            {
                dic.Add(eLangString.ApplicationName, "Roliga historier");
                dic.Add(eLangString.FailedCheckConnection, "Kunde ej nå server!");                
                dic.Add(eLangString.FailedToGetCategories, "Kunde ej hämta kategorier!");                
                dic.Add(eLangString.FailedToGetLanguages, "Kunde ej hämta språk!");
                dic.Add(eLangString.FailedToGetStories, "Kunde ej hämta nya historier!");
                dic.Add(eLangString.EnterFunnyStory, "Skriv in rolig historia!");
                dic.Add(eLangString.FailedToUploadUserstory, "Fel vid uppladdning av historien! Försök igen!");
                dic.Add(eLangString.FailedToUpdateStory, "Fel vid uppdateringen av historien! Försök igen!");
                
                
                dic.Add(eLangString.pickerCategory, "Välj kategori");
                dic.Add(eLangString.Ok, "Ok");
                dic.Add(eLangString.Cancel, "Avbryt");

                dic.Add(eLangString.Menu, "Meny");
                dic.Add(eLangString.MenuSettings, "Inställningar");

                dic.Add(eLangString.HeaderSettings, "Inställningar");
                dic.Add(eLangString.ChooseLanguage, "Välj språk");
                dic.Add(eLangString.CategoryMixed,"Blandat");

                dic.Add(eLangString.MenuEditStory, "Editera historia");

                dic.Add(eLangString.HeaderUserStory, "Ladda upp historia");
                dic.Add(eLangString.MenuUserStory, "Ladda upp historia");
                dic.Add(eLangString.ChooseCatgory, "Välj kategori");
                dic.Add(eLangString.FunnyStory, "Rolig historia");
                dic.Add(eLangString.SendUserstory, "Skicka");
                dic.Add(eLangString.UserstoryUploaded, "Tack för historien!");
                // The \n embeds a line break in the text; the English version does the same.
                dic.Add(eLangString.UserStoryInfo, "Om du har en riktigt bra och rolig historia så varför inte dela med dig av den till alla!\nVälj språk, kategori, skriv in historian och trycka på 'Skicka'");
                dic.Add(eLangString.CloseApp, "Stäng appen");

                dic.Add(eLangString.HeaderUpdateStory, "Uppdatera historia");
                dic.Add(eLangString.btnUpdateStory, "Uppdatera");

                dic.Add(eLangString.StoryUpdated, "Historien uppdaterad");

               
                dic.Add(eLangString.StoryLiked, "Gilla!");
                dic.Add(eLangString.StoryDisLiked, "Ogilla!");
                dic.Add(eLangString.Search, "Sök");

                dic.Add(eLangString.lblShowImages, "Visa bilder");




            }
            else
            {
                // Every code other than "sv" ends up here, including null and unsupported codes,
                // and gets the English table.
                dic.Add(eLangString.ApplicationName, "Funny stories");
                dic.Add(eLangString.FailedCheckConnection, "Failed to connect to server!");
                dic.Add(eLangString.FailedToGetCategories, "Failed to get categories!");
                dic.Add(eLangString.FailedToGetLanguages, "Failed to get languages!");
                dic.Add(eLangString.FailedToGetStories, "Failed to get new stories!");
                dic.Add(eLangString.EnterFunnyStory, "Enter funny story!");
                dic.Add(eLangString.FailedToUploadUserstory, "Failed to upload story! Please try again!");
                dic.Add(eLangString.FailedToUpdateStory, "Failed to update story! Please try again!");
                
                dic.Add(eLangString.pickerCategory, "Select category");

                dic.Add(eLangString.Ok, "Ok");
                dic.Add(eLangString.Cancel, "Cancel");
                dic.Add(eLangString.Menu, "Menu");
                dic.Add(eLangString.MenuSettings, "Settings");
                dic.Add(eLangString.HeaderSettings, "Settings");
                dic.Add(eLangString.ChooseLanguage, "Choose language");
                dic.Add(eLangString.CategoryMixed, "Mixed");
                dic.Add(eLangString.MenuEditStory, "Edit story");
                dic.Add(eLangString.HeaderUserStory, "Upload funny story");
                dic.Add(eLangString.MenuUserStory, "Upload funny story");
                dic.Add(eLangString.ChooseCatgory, "Choose category");
                dic.Add(eLangString.FunnyStory, "Funny story");
                dic.Add(eLangString.SendUserstory, "Send story");
                dic.Add(eLangString.UserstoryUploaded, "Thank you for the story!");
                dic.Add(eLangString.UserStoryInfo, "If you have a good funny story you can share it to all the users of this app!\nSelect language, category, write (or paste) the story and press 'Send story'!");
                
                dic.Add(eLangString.CloseApp, "Exit");

                dic.Add(eLangString.HeaderUpdateStory, "Update story");
                dic.Add(eLangString.btnUpdateStory, "Update");
                

                dic.Add(eLangString.StoryUpdated, "Story updated");


                dic.Add(eLangString.StoryLiked, "Like!");
                dic.Add(eLangString.StoryDisLiked, "Dislike!");
                dic.Add(eLangString.Search, "Search");
                

                dic.Add(eLangString.lblShowImages, "Show images");



            }

        }


        /// <summary>
        /// Returns the text for the loaded language; a key without an entry, such as an integer
        /// cast to eLangString outside 0 to 31, gives string.Empty rather than null or an
        /// exception.
        /// </summary>
        public string Get(eLangString langStr)
        {
            string result="";
            // TryGetValue sets result to null on a miss, which is why the miss branch returns
            // string.Empty explicitly.
            if (dic.TryGetValue(langStr, out result))
            {
                return result;
            }
            else
            {
                return string.Empty;
            }
        }

       

    }
}
