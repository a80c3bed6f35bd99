/*
 * Maps image file names to the path each platform loads them from; the instance members only store
 * card counts, an orientation flag and a finished flag given at construction.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace FunnyStories.AppShared.Classes
{
    public class ImageHelper
    {

        Dictionary<string, ImageSource> dicImgDeck = new Dictionary<string, ImageSource>();

        List<ImageSource> listImgEmpty = new List<ImageSource>();
        List<ImageSource> listImgBack = new List<ImageSource>();

        public bool IsFinished { get; set; }

        public bool IsOrientationPortrait { get;  }

        int maxEmptyCards = 52;
        int maxBackCards = 52;

        public ImageHelper(int maxEmptyCards, int maxBackCards, bool isOrientationPortrait)
        {

            this.maxEmptyCards = maxEmptyCards;
            this.maxBackCards = maxBackCards;
            this.IsOrientationPortrait = isOrientationPortrait;
            IsFinished = true;
        }

        /// <summary>
        /// Get correct path of the image
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns></returns>
        public static string GetImage(string imageName)
        {
            // On UWP the name is prefixed with the Images folder, so "Background.png" becomes
            // "Images/Background.png"; other platforms get the bare name.
            if (Device.RuntimePlatform == Device.UWP)
            {
                return "Images/"+imageName;
            }

            return imageName;
        }

    }
}
