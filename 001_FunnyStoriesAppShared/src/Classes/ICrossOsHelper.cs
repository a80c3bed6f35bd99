/*
 * Platform hooks for closing the app and showing long or short toasts.
 */
namespace FunnyStories.AppShared.Classes
{
    public interface ICrossOsHelper
    {
        void CloseApplication();
        void ShowToastLong(string msg);
        void ShowToastShort(string msg);


    }
}
