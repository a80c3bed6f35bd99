/*
 * Defines an empty Xamarin.Forms view with only a parameterless constructor.
 */
using Xamarin.Forms;

namespace FunnyStories.AppShared.Controls
{
    public class AdControlView : View
    {
        public AdControlView()
        {
        }
    }
}
