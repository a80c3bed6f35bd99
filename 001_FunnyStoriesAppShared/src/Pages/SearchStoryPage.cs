/*
 * Runs a story search: the user picks a category and types text, and the page posts an encrypted
 * search request through a WebApi instance. The reply arrives through the WebApi_Completed or
 * WebApi_Failed events. A successful reply stores the stories, the trimmed search text and the
 * chosen category in public fields, then pops the page, so the results stay readable on the page
 * object. IsWorking drives the spinner and tells the back button whether a request is in flight.
 * Errors are reported through Helper.SendError rather than rethrown.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;
using Color = Xamarin.Forms.Color;
using Image = Xamarin.Forms.Image;

namespace FunnyStories.AppShared.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchStoryPage : ContentPage
    {
        /// <summary>
        /// Assigned only when a search reply is Ok; until then it keeps its default null.
        /// </summary>
        public List<DtoStory> Stories;
        public string SearchString;
        private WebApi webApi;
        private List<DtoCategory> categories;
        public string SelectedCategory;

        /// <summary>
        /// The cats list is sorted into the picker and searched on each click, so a null list makes
        /// InitLayout and the search click fail inside their catch blocks.
        /// </summary>
        public SearchStoryPage(List<DtoCategory> cats, string selectedCat)
        {
            try
            {
                InitializeComponent();
                NavigationPage.SetHasNavigationBar(this, false);

                // The handler is empty, so appearing has no effect yet.
                Appearing += Page_Appearing;

                // The handlers are attached here, before any request can be posted, so no reply
                // can arrive unobserved.
                webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                webApi.Completed += WebApi_Completed;
                webApi.Failed += WebApi_Failed;

                categories = cats;
                SelectedCategory = selectedCat;

                // InitLanguage must run first: it sets the picker Title, and InitLayout then
                // clears that Title on UWP; swapping the calls would bring the title back there.
                InitLanguage();
                InitLayout();
            }
            catch (Exception e)
            {
                Helper.SendError("SearchStoryPage:Constructor", e.Message, e.ToString());
            }
        }

        private void InitLayout()
        {
            try
            {
                // On UWP the frame outline, background and drop-down arrow are hidden, leaving the
                // bare picker.
                if (Device.RuntimePlatform == "UWP") 
                {
                    pickerCategory.Title = null;
                    pickerCategoryFrame.BackgroundColor = Color.Transparent;
                    pickerCategoryFrame.OutlineColor = Color.Transparent;
                    imgDropDownCategory.IsVisible = false;
                }

                ActivityIndicator.IsVisible = false;

                imgBackground.Source = ImageHelper.GetImage("background.png");
                imgBack.Source = ImageHelper.GetImage("back.png");
                var back_tapGestureRecognizer = new TapGestureRecognizer { Command = new Command(() =>
                    {
                        Navigation.PopAsync();
                    })};
                imgBack.GestureRecognizers.Add(back_tapGestureRecognizer);

                imgDropDownCategory.Source = ImageHelper.GetImage("dropdown.png");
                var tapCategoryGestureRecognizer = new TapGestureRecognizer { Command = new Command(() =>
                {
                    // Focusing the picker opens its list, so the arrow image acts as part of the
                    // picker.
                    pickerCategory.Focus();
                })};
                imgDropDownCategory.GestureRecognizers.Add(tapCategoryGestureRecognizer);

                // Names are sorted, and the localized mixed entry is put first; for categories
                // "Work" and "Animals" the list is [mixed, Animals, Work].
                var cats = categories.OrderBy(x => x.Name).Select(x => x.Name).ToList();
                cats.Insert(0, Globals.LangHelper.Get(eLangString.CategoryMixed));
                pickerCategory.ItemsSource = cats;
                // Set after ItemsSource so the value is chosen from the list just assigned.
                pickerCategory.SelectedItem = SelectedCategory;
            }
            catch (Exception e)
            {
                Helper.SendError("SearchStoryPage:InitLayout", e.Message, e.ToString());
            }
        }

        public void InitLanguage()
        {
            try
            {
                lblHeader.Text = Globals.LangHelper.Get(eLangString.Search);

                lblCategory.Text = Globals.LangHelper.Get(eLangString.ChooseCatgory);
                pickerCategory.Title = Globals.LangHelper.Get(eLangString.ChooseCatgory);

                lblSearch.Text = Globals.LangHelper.Get(eLangString.Search) + ":";
                entrySearch.Placeholder = Globals.LangHelper.Get(eLangString.Search);
                btnSearchStory.Text = Globals.LangHelper.Get(eLangString.Search);
            }
            catch (Exception e)
            {
                Helper.SendError("SearchStoryPage:InitLanguage", e.Message, e.ToString());
            }
        }

        private void Page_Appearing(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The getter reads only IsRunning, while the setter keeps visibility and running state in
        /// step.
        /// </summary>
        private bool IsWorking
        {
            get { return ActivityIndicator.IsRunning; }
            set
            {
                ActivityIndicator.IsVisible = value;
                ActivityIndicator.IsRunning = value;
            }
        }
        
        /// <summary>
        /// Every path returns true, including the error path, so the platform never pops the page
        /// by itself; when idle, the page pops itself.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                base.OnBackButtonPressed();
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    {
                        webApi.CancelPendingRequests();
                    }
                    // While a request is in flight, the first back press only stops the spinner
                    // and cancels the request; returning true leaves the page open.
                    return true; 
                }

                Navigation.PopAsync();
                return true;
            }
            catch (Exception e)
            {
                Helper.SendError("SearchStoryPage:OnBackButtonPressed", e.Message, e.ToString());
                return true;
            }
        }

        /// <summary>
        /// The sender is the reply DTO and e is the URL the request went to; replies for any other
        /// URL only stop the spinner.
        /// </summary>
        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                if (e == UrlFunnyStories.SearchStories)
                {
                    DtoStories dto = (DtoStories)sender;
                    if (dto.Ok)
                    {
                        Stories = dto.Stories;
                        // The text and category are read from the controls when the reply arrives,
                        // not from the request that was sent.
                        SearchString = entrySearch.Text.Trim();
                        SelectedCategory = pickerCategory.SelectedItem?.ToString();

                        Navigation.PopAsync();
                    }
                    else
                    {
                        Helper.SendError("SearchStoryPage:WebApi_Completed", "Search story failed!", dto.Message);
                        IsWorking = false;
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                Helper.SendError("SearchStoryPage:WebApi_Completed", exception.Message, exception.ToString());
            }
            // The not-Ok branch stops the spinner itself before it returns early.
            IsWorking = false;
        }

        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                // A canceled request reports no error and leaves IsWorking alone; a back press
                // clears it while cancelling.
                if ((string)sender == "A task was canceled.") { return; }
                // Connection-check failures get a localized message, and other failures report the
                // URL; both include the sender text as detail.
                if (e == UrlFunnyStories.CheckConnection)
                {
                    Helper.SendError("SearchStoryPage:WebApi_Failed",
                        Globals.LangHelper.Get(eLangString.FailedCheckConnection), (string) sender);
                }
                else 
                {
                    Helper.SendError("SearchStoryPage:WebApi_Failed", e, (string) sender);
                }
            }
            catch (Exception exception)
            {
                Helper.SendError("SearchStoryPage:WebApi_Failed", exception.Message, exception.ToString());
            }
            IsWorking = false;
        }

        private void btnSearchStory_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Null, empty or blank text sends nothing; with the next check, " ab " is trimmed
                // to "ab" and searched.
                if (string.IsNullOrWhiteSpace(entrySearch.Text))
                {
                    return;
                }
                // Rejects one-character text, spaces around it not counted.
                if (entrySearch.Text.Trim().Length <= 1)
                {
                    return;
                }

                // The mixed entry, or no selection, matches no category, so the request carries a
                // null Category.
                var cat = categories.FirstOrDefault(x => x.Name == pickerCategory.SelectedItem?.ToString());

                // The spinner is started before posting and is stopped by WebApi_Completed or
                // WebApi_Failed.
                IsWorking = true;
                var dtoSearch = new DtoSearchStories()
                    {Category = cat, SearchString = entrySearch.Text.Trim(), Language = Globals.Settings.DtoLanguage};

                // The reply comes back through WebApi_Completed with this same URL as its string
                // argument.
                webApi.PostDataEncrypted<DtoStories>(UrlFunnyStories.SearchStories, dtoSearch);

            }
            catch (ArgumentException ae)
            {
                // Argument errors and all other errors alike are shown to the user in an alert
                // rather than sent to Helper.SendError.
                DisplayAlert(null, ae.Message, "OK");
            }
            catch (Exception ex)
            {
                DisplayAlert(null, ex.Message, "OK");
            }
        }
    }
}
