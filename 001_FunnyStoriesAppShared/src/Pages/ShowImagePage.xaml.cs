/*
 * Shows one remote image full-screen with a tappable back icon, plus a tappable label naming the
 * owner's shortened domain when an owner link is given. The constructor stores the DTO, then
 * builds the layout once. Both the icon and the hardware back button pop the page. Setup and
 * back-button failures are reported through Helper.SendError instead of being thrown.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace FunnyStories.AppShared.Pages
{                 
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShowImagePage : ContentPage
    {
        FunnyStories.Shared.Dto.DtoImageUrl m_ImageUrl;
        public ShowImagePage(FunnyStories.Shared.Dto.DtoImageUrl imgUrl)
        {
            try
            {
                InitializeComponent();

                NavigationPage.SetHasNavigationBar(this, false);
                // This must be assigned before InitLayout runs, because InitLayout reads ImageUrl
                // and ImageOwnerUrl from it.
                m_ImageUrl = imgUrl;
                this.Appearing += Page_Appearing;

                InitLayout();
            }
            catch (Exception e)
            {
                Classes.Helper.SendError("ShowImagePage:Constructor", e.Message, e.ToString());
            }
        }

		void Page_Appearing(object sender, EventArgs e)
		{

		}

        void InitLayout()
        {
            try
            {
                imgBack.Source = FunnyStories.AppShared.Classes.ImageHelper.GetImage("back.png");
				imgBack.GestureRecognizers.Add(new TapGestureRecognizer()
				{
					Command = new Xamarin.Forms.Command(() =>
					{
                        Navigation.PopAsync();
					})
				});

				// new Uri throws on a null or malformed ImageUrl; the catch below then reports it
				// and skips the owner-label setup.
				this.image.Source = new UriImageSource()
				{
					Uri = new Uri(m_ImageUrl.ImageUrl),
					CachingEnabled = true,
					CacheValidity = TimeSpan.FromDays(5)
				};

                //source
                if(!string.IsNullOrEmpty(m_ImageUrl.ImageOwnerUrl)
                    && !m_ImageUrl.ImageOwnerUrl.ToLower().Contains("lanlator"))
                {
                    var uriOwner = new System.Uri(m_ImageUrl.ImageOwnerUrl);
                    //- reformat the uri as a nicer owner link
                    string[] domainParts = 
                        uriOwner.Host.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    var ownerDomain = uriOwner.Host;
                    if (domainParts.Length >= 2)
                    {
                        ownerDomain = $"{domainParts[domainParts.Length - 2]}.{domainParts[domainParts.Length - 1]}";
                    }

					lblInfo.Text = $"@ {ownerDomain}";
					lblInfo.GestureRecognizers.Add(new TapGestureRecognizer()
					{
						Command = new Xamarin.Forms.Command(() =>
						{
							Device.OpenUri(uriOwner);
						})
					});
                }
                else 
                {
					// Reached when the owner URL is empty or contains "lanlator" in any letter
					// case.
					lblInfo.IsVisible = false;
                }            
            }
            catch (Exception err)
            {
                Classes.Helper.SendError("ShowImagePage:InitLayout", err.Message, err.ToString());
            }

        }

		protected override bool OnBackButtonPressed()
		{
            try
            {
                base.OnBackButtonPressed();
                this.Navigation.PopAsync();
                // Returning true marks the press as handled, so the pop above is the only
                // navigation.
                return true;
            }
            catch (Exception ex)
            {
                Classes.Helper.SendError("ShowImagePage:OnBackButtonPressed", ex.Message, ex.ToString());
                return true;
            }
		}
	}
}
