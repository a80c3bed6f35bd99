/*
 * Holds route names as public static strings, each equal to its own field name. The instance
 * constructor does nothing, and all fields are static. The fields are not readonly, so any code
 * can reassign them. A value such as GetLanguages can be passed as a route to WebApi, whose GetUrl
 * appends it to the base address.
 */
using System;

namespace FunnyStories.Shared.Classes
{
    public class UrlFunnyStories
    {
        public UrlFunnyStories() { }


        public static System.String HelloWorld = "HelloWorld";
        public static System.String HelloWorldResponse = "HelloWorldResponse";
        public static System.String CheckConnection = "CheckConnection";
        public static System.String InitialCheckConnection = "InitialCheckConnection";

        public static System.String ReportError = "ReportError";

        public static System.String GetLanguages = "GetLanguages";
        public static System.String GetCategories = "GetCategories";
        public static System.String GetRamdomStories = "GetRamdomStories";
        public static System.String PostUserStory = "PostUserStory";
        public static System.String AdminUpdateUserStory = "AdminUpdateUserStory";

        public static System.String AdminMode = "AdminMode";

        public static System.String StoryVote = "StoryVote";
        public static System.String ImageVote = "ImageVote";

        public static System.String SearchStories = "SearchStories";

        public static System.String AddImageUrl = "AddImageUrl";

        public static System.String GetUnsizedCategoryImages = "GetUnsizedCategoryImages";
        

        public static System.String UpdateCategoryImages = "UpdateCategoryImages";
    }
}
