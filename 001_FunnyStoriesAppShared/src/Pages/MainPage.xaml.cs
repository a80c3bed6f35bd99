using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FunnyStories.AppShared.Pages
{


	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : ContentPage
	{
		private WebApi webApi;
		private List<DtoCategory> categories = new List<DtoCategory>();
		private int showInterstitialAdCounter = 0;
		private SearchStoryPage SearchStoryPage;
		private bool skippNextCategoryChange = false;
		private bool m_IsWorking = false;
		private List<DtoStory> displayedStories = new List<DtoStory>();
		private List<DtoImageUrl> displayedImageUrls = new List<DtoImageUrl>();
		private List<DtoStory> bufferStories = new List<DtoStory>();
		private List<DtoImageUrl> bufferImageUrls = new List<DtoImageUrl>();
		private int storyDisplayCounter = 1;
		private DateTime lastInterstitialAdShown = DateTime.Now;


		#region Ctors
		public MainPage()
		{
			try
			{
				InitializeComponent();
				NavigationPage.SetHasNavigationBar(this, false);

				this.Appearing += MainPage_Appearing;

				webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
				webApi.Completed += WebApi_Completed;
				webApi.Failed += WebApi_Failed;

				InitLanguage(true);

				Init();
				InitLayout();
				
				Globals.App.OnResumeEvent += this.OnResume;
				Globals.App.OnRefreshRequestEvent += OnRefreshRequest;
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:Constructor", ex.Message, ex.ToString());
			}
		}

		/// <summary>
		/// Init the page
		/// </summary>
		private void Init()
		{
			// The start-up sequence is: connection check, then categories, then category
			// selection, which fetches the stories.
			IsWorking = true;
			webApi.GetData<string>(UrlFunnyStories.InitialCheckConnection);
		}

		/// <summary>
		/// Init the layout
		/// </summary>
		private void InitLayout()
		{
			try
			{
				if (Device.RuntimePlatform == Device.UWP)
				{
					pickerCategory.Title = null;
					pickerCategoryFrame.BackgroundColor = Color.Transparent;
					pickerCategoryFrame.OutlineColor = Color.Transparent;
					imgDropDown.IsVisible = false;
				}

				ActivityIndicator.IsVisible = false;

				// set images
				imgBackground.Source = ImageHelper.GetImage("background.png");
				imgRefresh.Source = ImageHelper.GetImage("refresh.png");
				imgRefresh.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
				{
					IsWorking = true;
					// With no categories loaded, refresh retries the category load. Otherwise it
					// clears the shown feed but keeps the buffers, and fills from them first.
					if (!this.categories.Any())
					{
						webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, Globals.Settings.DtoLanguage);
					}
					else
					{
						// reset stories
						this.slStories.IsVisible = false;
						this.SearchStoryPage = null;
						this.displayedStories.Clear();
						this.slStories.Children.Clear();
						this.displayedImageUrls.Clear();
						this.storyDisplayCounter = 1;
						this.slStories.IsVisible = true;
						this.AddStoriesToLayout();
						// IsWorking is cleared before Update so the refill request is not rejected
						// as busy.
						this.IsWorking = false;
						Update();
					}
				})});
				imgIcon.Source = ImageHelper.GetImage("icon32.png");
				imgMenu.Source = ImageHelper.GetImage("menu.png");
				imgMenu.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
				{
					ShowMenu();
					
				})});

				//init picker events
				pickerCategory.SelectedIndexChanged += pickerCategory_SelectedIndexChanged;

				//init scrollview
				scrollView.Scrolled += ScrollView_Scrolled;

				// init dropdown image
				imgDropDown.Source = ImageHelper.GetImage("dropdown.png");
				imgDropDown.GestureRecognizers.Add(new TapGestureRecognizer 
					{ Command = new Command(() => { this.pickerCategory.Focus(); }) });
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:InitLayout", ex.Message, ex.ToString());
			}

		}
		
		/// <summary>
		/// Init the language (texts and search categories)
		/// </summary>
		/// <param name="first"></param>
		public void InitLanguage(bool first = false)
		{
			try
			{
				// set texts
				lblApplicationName.Text = Globals.LangHelper.Get(eLangString.ApplicationName);

				if (first)
				{
					pickerCategory.Title = Globals.LangHelper.Get(eLangString.pickerCategory);
				}

			}
			catch (Exception ex)
			{
				Helper.SendError("SettingsPage:InitLanguage", ex.Message, ex.ToString());
			}
		}
		#endregion

		#region Event Handler

		/// <summary>
		/// New scroll position, if the scrollview ends trigger new
		/// stories to get added to the list
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ScrollView_Scrolled(object sender, ScrolledEventArgs e)
		{
			// Fires once the scroll offset is within one viewport height of the end. For example,
			// with a 600 high viewport and 2000 of content, it fires once ScrollY passes 800. Near
			// the end every scroll event passes this test, so it can add stories several times in
			// a row.
			if (this.scrollView.Height + e.ScrollY >
				this.scrollView.ContentSize.Height - this.scrollView.Height)
			{
				IsWorking = true;
				AddStoriesToLayout();
				IsWorking = false;
				Update();

				// Show Ads.
				if (this.showInterstitialAdCounter++ == 4)
				{
					MessagingCenter.Send<string>("LoadInterstitialAds", "LoadInterstitialAds");
				}
				else if (this.showInterstitialAdCounter > 10 &&
					     this.lastInterstitialAdShown.AddSeconds(45) < DateTime.Now)
				{
					MessagingCenter.Send<string>("ShowInterstitialAds", "ShowInterstitialAds");
					// Resetting to 0 means the next cycle again loads on the fifth bottom hit and
					// shows after the eleventh.
					this.showInterstitialAdCounter = 0;
					this.lastInterstitialAdShown = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// If page gets appear check some stuff
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MainPage_Appearing(object sender, EventArgs e)
		{
			try
			{
				// Returning from the search page with results replaces the feed. The search
				// results become the buffer and the feed is rebuilt from them, once.
				if (this.SearchStoryPage?.Stories != null)
				{
					this.displayedStories.Clear();
					this.displayedImageUrls.Clear();
					this.bufferStories = this.SearchStoryPage.Stories;
					this.SearchStoryPage.Stories = null;
					this.slStories.Children.Clear();
					this.AddStoriesToLayout();
					// storyDisplayCounter is reset only after AddStoriesToLayout has run. The
					// first batch after a search therefore continues the previous picture spacing.
					this.storyDisplayCounter = 1;
					this.skippNextCategoryChange = !Equals(this.pickerCategory.SelectedItem, this.SearchStoryPage.SelectedCategory);
					this.pickerCategory.SelectedItem = this.SearchStoryPage.SelectedCategory;
				}
				else if (Globals.Settings.LanguageChanged)
				{
					Globals.Settings.LanguageChanged = false;

					InitLanguage();

					this.displayedStories.Clear();
					this.slStories.Children.Clear();
					this.SearchStoryPage = null;
					this.displayedImageUrls.Clear();
					this.storyDisplayCounter = 1;

					IsWorking = true;
					// A language change reloads the categories. That triggers a category
					// selection, which resets the story and picture buffers and fetches stories
					// again.
					webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, 
						Globals.Settings.DtoLanguage);
				}
				else if (!Globals.Settings.AdminEnabled)
				{
					// Since the scroll view does not fire while ads are present,
					// we register a timmer that will trigger a new load.
					Device.StartTimer(new TimeSpan(0, 0, 0, 0, 500), OnUpdateTimer);
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage_Appearing", ex.Message, ex.ToString());
			}
		}

		/// <summary>
		/// Timer that refreshes the stories. Since no
		/// events are trigger while an ad is shown, thats
		/// the simple solution to check for new stories 
		/// 
		/// Event will be destroyed if the page is not visible
		/// </summary>
		/// <returns>True to repeat the cycle, false to stop it</returns>
		private bool OnUpdateTimer()
		{
			// if we trigger an webservice exception, it crashes the app, so catch it
			try
			{
				this.Update();
				// Returning false stops the timer after a single run.
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// On application resume check if it's neccessary to update
		/// the list
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnResume(object sender, EventArgs e)
		{
			try
			{
				this.Update();
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:OnResume", ex.Message, ex.ToString());
			}
		}

		/// <summary>
		/// Size allocation changed. This happens for example
		///  if the device orientation changes
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		protected override void OnSizeAllocated(double width, double height)
		{
			try
			{
				base.OnSizeAllocated(width, height);

				// arrange layout
				if (width / height > 1)
				{
					// landscape mode
					// picker category to top
					if (this.slPickerMain.Children.Any())
					{
						// The frame is kept in a local variable before Clear detaches it, and is
						// then re-added to the other container.
						var picker = this.pickerCategoryFrame;
						this.slPickerMain.Children.Clear();
						this.slPickerMain.IsVisible = false;

						this.slPickerTop.Children.Add(picker);
						this.slPickerTop.IsVisible = true;

						this.lblApplicationName.HorizontalOptions = LayoutOptions.Start;
						this.slPickerTop.HorizontalOptions = LayoutOptions.FillAndExpand;
					}
				}
				else
				{
					// portrait mode
					// picker category to bottom
					if (this.slPickerTop.Children.Any())
					{
						var picker = this.pickerCategoryFrame;
						this.slPickerTop.Children.Clear();
						this.slPickerTop.HorizontalOptions = LayoutOptions.Start;
						this.slPickerTop.IsVisible = false;

						this.slPickerMain.Children.Add(picker);
						this.slPickerMain.IsVisible = true;

						this.lblApplicationName.HorizontalOptions = LayoutOptions.StartAndExpand;
					}
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("OnSizeAllocated:OnSizeAllocated", ex.Message, ex.ToString());
			}
		}

		/// <summary>
		/// RefreshRequest was called (for example if the Review/Rate App request
		/// was processed)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnRefreshRequest(object sender, RefreshRequestEventArgs e)
		{
			try
			{
				this.Update();
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:OnRefreshRequest", ex.Message, ex.ToString());
			}
		}
		
		/// <summary>
		/// Choosen category changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void pickerCategory_SelectedIndexChanged(object sender, EventArgs e)
		{

			try
			{
				// Set by MainPage_Appearing before it assigns the search's category. This lets the
				// search results survive the SelectedIndexChanged event that follows, instead of
				// being cleared.
				if (this.skippNextCategoryChange)
				{
					this.skippNextCategoryChange = false;
					return;
				}

				IsWorking = true;
				this.slStories.IsVisible = false;

				// The reset is posted back to the main thread, so it runs after the current event
				// has returned. IsWorking is cleared before Update so the new fetch is not
				// rejected as busy.
				Task.Factory.StartNew(() =>
				{

					Device.BeginInvokeOnMainThread(() =>
					{

						// reset stories
						this.displayedStories.Clear();
						this.slStories.Children.Clear();
						this.displayedImageUrls.Clear();
						this.bufferStories.Clear();
						this.bufferImageUrls.Clear();
						this.storyDisplayCounter = 1;
						this.SearchStoryPage = null;

						this.slStories.IsVisible = true;
						this.IsWorking = false;

						// get new stories
						Update();

						// Saves the chosen category name. After the next categories load it is
						// restored, but only if that name is still in the list.
						Globals.Settings.Category = this.pickerCategory.SelectedItem?.ToString();

					});

				});


			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:pickerCategory_SelectedIndexChanged", ex.Message, ex.ToString());
			}
		}
		#endregion

		#region getting new Stories

		/// <summary>
		/// Gets new stories and image urls from the service to display
		/// returns true if it will update or false if not (no need)
		/// 
		/// Waits on Completed event to load data
		/// </summary>
		/// <returns>True if it will update or false if not</returns>
		private bool Update()
		{

			// how much do we need
			int storyMinNeed = 0;
			int imgUrlMinNeed = 0;
			// A batch of 20 is requested only for the item type whose buffer holds fewer than 20.
			// If both buffers are full, no request is made.
			if (this.bufferStories.Count < 20)
			{
				storyMinNeed = 20;
			}
			if (this.bufferImageUrls.Count < 20)
			{
				imgUrlMinNeed = 20;
			}
			if (storyMinNeed == 0 && imgUrlMinNeed == 0)
			{
				// we already have enough data
				return false;
			}

			// are we already working, so don't try to get more
			if (IsWorking)
			{
				return false;
			}

			IsWorking = true;


			// get search stories
			// get the selected category (Mixed as default)
			DtoCategory category = null;
			if (this.pickerCategory.SelectedItem != null)
			{
				category = this.categories.FirstOrDefault(x =>
					x.Name == this.pickerCategory.SelectedItem.ToString());
			}
			var searchRequest = new DtoSearchStories()
			{
				Language = Globals.Settings.DtoLanguage,
				NrOfStories = storyMinNeed,
				NrOfImageUrls = imgUrlMinNeed,
				Category = category,
				AlreadyFetchedIds =
					this.displayedStories?.Select(x => x.Id).ToList(),
				AlreadyFetchedImageUrlIds =
					this.displayedImageUrls?.Select(x => x.Id).ToList()
			};
			if (!Globals.Settings.ShowImages)
			{
				searchRequest.NrOfImageUrls = 0;
			}

			Task.Factory.StartNew(() =>
			{
				// A non-empty search string from the search page turns this into a search request.
				// Otherwise random stories are requested.
				if (!string.IsNullOrEmpty(this.SearchStoryPage?.SearchString))
				{
					searchRequest.SearchString = this.SearchStoryPage?.SearchString;
					webApi.PostDataEncrypted<DtoStories>(UrlFunnyStories.SearchStories,
						 searchRequest);
				}
				else
				{
					webApi.PostDataEncrypted<DtoStories>(UrlFunnyStories.GetRamdomStories,
					searchRequest);

				}
			});

			return true;
		}
		#endregion

		#region Public methodes

		/// <summary>
		/// Is this class currently busy/show indicator
		/// </summary>
		private bool IsWorking
		{
			get
			{
				return m_IsWorking;
			}
			set
			{
				m_IsWorking = value;

				// The flag itself changes at once on the calling thread. The visible state is
				// updated later on the main thread. While busy, the refresh icon is hidden, the
				// spinner is shown and the menu is disabled.
				Device.BeginInvokeOnMainThread(() =>
				{
					if (value)
					{
						imgRefresh.IsVisible = !value;
					}
					ActivityIndicator.IsVisible = value;
					ActivityIndicator.IsRunning = value;

					if (!value)
					{
						imgRefresh.IsVisible = !value;
					}
					imgMenu.IsEnabled = !value;
				});

			}
		}

		/// <summary>
		/// Displays the menu, and handles further action (opening settings page,...)
		/// </summary>
		private async void ShowMenu()
		{
			try
			{
				List<string> options = new List<string>();
				options.Add(Globals.LangHelper.Get(eLangString.MenuSettings));
				options.Add(Globals.LangHelper.Get(eLangString.Search));
				options.Add(Globals.LangHelper.Get(eLangString.MenuUserStory));
				options.Add(Globals.LangHelper.Get(eLangString.CloseApp));

				var action = await DisplayActionSheet(Globals.LangHelper.Get(eLangString.Menu), 
					Globals.LangHelper.Get(eLangString.Cancel), null, options.ToArray());

				if (action == Globals.LangHelper.Get(eLangString.MenuSettings))
				{
					await Navigation.PushAsync(new SettingsPage());
				}
				else if (action == Globals.LangHelper.Get(eLangString.Search))
				{
					// The search page reference is kept. Its results and category are read back in
					// MainPage_Appearing when the user returns.
					this.SearchStoryPage = new SearchStoryPage(this.categories, (string)this.pickerCategory.SelectedItem);
					await Navigation.PushAsync(this.SearchStoryPage);
				}
				else if (action == Globals.LangHelper.Get(eLangString.MenuUserStory))
				{
					await Navigation.PushAsync(new UserStoryPage());
				}
				else if (action == Globals.LangHelper.Get(eLangString.CloseApp))
				{
							
					DependencyService.Get<ICrossOsHelper>().CloseApplication();
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:ShowMenu", ex.Message, ex.ToString());
			}
		}

		/// <summary>
		/// User presses back button
		/// Override function to prevent going back and closing the app!
		/// </summary>
		/// <returns></returns>
		protected override bool OnBackButtonPressed()
		{
			try
			{
				base.OnBackButtonPressed();

				// While busy, back cancels the pending request and stays on the page. When idle,
				// back closes the app.
				if (IsWorking)
				{
					IsWorking = false;
					if (this.webApi.IsRunning)
					{
						this.webApi.CancelPendingRequests();
					}
					return true;
				}
				else
				{
					DependencyService.Get<ICrossOsHelper>().CloseApplication();
					return true;
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:OnBackButtonPressed", ex.Message, ex.ToString());
				return true;
			}
		}
		#endregion

		#region Add to layout
		/// <summary>
		/// Adds the buffered stories to the layout and removes them from buffer
		/// </summary>
		private void AddStoriesToLayout()
		{
			if (!this.bufferStories.Any())
			{
				// do nothing
				return;
			}

			// get next stories and remove from buffer
			List<DtoStory> newStories;
			lock (this.bufferStories)
			{
				newStories = this.bufferStories.Take(5).ToList();
				this.bufferStories.RemoveRange(0, newStories.Count);
			}

			if (newStories == null && !newStories.Any())
			{
				// no data so return
				return;
			}


			// lock stories, since they can get triggered from different events
			foreach (DtoStory item in newStories)
			{
				lock (this.displayedStories)
				{
					this.displayedStories.Add(item);
				}

				// add spacer
				if (slStories.Children.Any())
				{
					this.slStories.Children.Add(new BoxView
					{
						HorizontalOptions = LayoutOptions.Fill,
						Color = Color.White,
						HeightRequest = 2
					});

				}

				// add story
				this.slStories.Children.Add(this.CreateStoryLayout(item));


				// check if we need to display an image url
				if (this.storyDisplayCounter % 7 == 0
					&& this.bufferImageUrls.Any()
					&& Globals.Settings.ShowImages)
				{
					DtoImageUrl imgUrl;
					var imageLayout = new RelativeLayout
					{
						HorizontalOptions = LayoutOptions.Fill,
						VerticalOptions = LayoutOptions.FillAndExpand
					};


					// generate layout
					lock (this.bufferImageUrls)
					{
						imgUrl = this.bufferImageUrls.First();
						this.bufferImageUrls.RemoveAt(0);
					}
					lock (this.displayedStories)
					{
						this.displayedImageUrls.Add(imgUrl);
					}

					var img = new Image
					{
						Aspect = Aspect.AspectFit,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand
					};

					img.Source = new UriImageSource
					{
						Uri = new System.Uri(imgUrl.ImageUrl),
						CachingEnabled = true,
						CacheValidity = TimeSpan.FromDays(5)
					};
					img.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = new Command(() =>
						{
							this.Navigation.PushAsync(new ShowImagePage(imgUrl));
						})
					});

					// set size
					if (imgUrl.Width != null)
					{
						// The picture is 80% of the page width wide, capped at half the page
						// height, with 60 as the minimum. For example, width 1200 and height 800
						// give a ratio of 1.5. On a 400 wide page that is 320 / 1.5 ≈ 213, unless
						// half the page height is smaller. Height is read as a value whenever
						// Width is set.
						var ratio = (double)imgUrl.Width.Value / (double)imgUrl.Height.Value;
						double calcHeigth = Application.Current.MainPage.Width * 0.8 / ratio;
						if (calcHeigth > Application.Current.MainPage.Height * 0.5)
						{
							imageLayout.HeightRequest = Application.Current.MainPage.Height * 0.5;
						}
						else
						{
							imageLayout.HeightRequest = calcHeigth;

						}
					}
					else
					{
						// Without known dimensions, the height is the page width divided by 1.7. A
						// 400 wide page gives about 235.
						imageLayout.HeightRequest = Application.Current.MainPage.Width / 1.7;
					}
					if (imageLayout.HeightRequest < 60)
					{
						imageLayout.HeightRequest = 60;
					}

					// add spacer
					slStories.Children.Add(new BoxView
					{
						HorizontalOptions = LayoutOptions.Fill,
						Color = Color.White,
						HeightRequest = 2
					});


					imageLayout.Children.Add(img, null, null, Constraint.RelativeToParent((parent) => parent.Width), Constraint.RelativeToParent((parent) => parent.Height));


					// add votes
					var stackVotes = new StackLayout
					{
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.End,
						HorizontalOptions = LayoutOptions.EndAndExpand
					};

					var imgLike = new Image
					{
						HorizontalOptions = LayoutOptions.Center,
						VerticalOptions = LayoutOptions.End
					};
					imgLike.Source = ImageHelper.GetImage("like32.png");
					imgLike.WidthRequest = 24;
					imgLike.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = new Command(() =>
						{
							this.IsWorking = true;
							var vote = new DtoStoryVote
							{
								Liked = true,
								DeviceId = Globals.Settings.DeviceId,
								StoryId = imgUrl.Id
							};
							webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.ImageVote, vote);
						})
					});
					stackVotes.Children.Add(imgLike);

					var imgDisLike = new Image
					{
						HorizontalOptions = LayoutOptions.Center,
						VerticalOptions = LayoutOptions.End
					};
					imgDisLike.Source = ImageHelper.GetImage("dislike32.png");
					imgDisLike.WidthRequest = 24;
					imgDisLike.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = new Command(() =>
						{
							this.IsWorking = true;
							var vote = new DtoStoryVote
							{
								Liked = false,
								DeviceId = Globals.Settings.DeviceId,
								StoryId = imgUrl.Id
							};
							webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.ImageVote, vote);
						})
					});
					stackVotes.Children.Add(imgDisLike);

					// The vote buttons sit at 92% of the width and 50 above the bottom edge of the
					// image area.
					imageLayout.Children.Add(stackVotes, Constraint.RelativeToParent((parent) => parent.Width * 0.92), Constraint.RelativeToParent((parent) => parent.Height - 50));

					// add layout to story view
					slStories.Children.Add(imageLayout);

					// if there is an underlinking picture link, display it
					if (!string.IsNullOrEmpty(imgUrl.ImageOwnerUrl) && 
						!imgUrl.ImageOwnerUrl.ToLower().Contains("lanlator"))
					{
						var uriOwner = new Uri(imgUrl.ImageOwnerUrl);
						// Shows only the last two labels of the host. For example,
						// "images.example.org" becomes "example.org". A host with a single label
						// is shown as it is.
						var sp = uriOwner.Host.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
						string host = uriOwner.Host;
						if (sp.Length >= 2)
						{
							host = $"{sp[sp.Length - 2]}.{sp[sp.Length - 1]}";
						}
						var lblLinkToOwner = new Label
						{
							Text = $"@ {host}",
							FontSize = 8,
							HorizontalOptions = LayoutOptions.Center,
							FontAttributes = FontAttributes.Italic
						};
						lblLinkToOwner.GestureRecognizers.Add(new TapGestureRecognizer
						{
							Command = new Command(() =>
							{
								Device.OpenUri(uriOwner);
							})
						});

						slStories.Children.Add(lblLinkToOwner);
					}
				}
				this.storyDisplayCounter++;
			}

			// Calls itself while stories remain and the content does not yet fill the viewport, or
			// the view has not been measured (Height 0). This keeps a short page scrollable so
			// that Scrolled can fire. Each call uses up to five buffered stories, so the recursion
			// ends when the buffer is empty.
			if (this.bufferStories.Any())
			{
				// check if are not full, if yes, refrfesh
				if (this.scrollView.Height == 0 || this.scrollView.ContentSize.Height <= this.scrollView.Height)
				{
					this.AddStoriesToLayout();
				}

			}
		}

		/// <summary>
		/// Creates the layout for the story item
		/// </summary>
		/// <param name="story"></param>
		/// <returns></returns>
		private StackLayout CreateStoryLayout(DtoStory story)
		{
			var layout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.Fill,
			};

			var text = new Label
			{
				Text = story.Text,
				TextColor = Color.Black,
				FontSize = Device.GetNamedSize(Globals.FontSizeStory, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
				HorizontalOptions = LayoutOptions.StartAndExpand,
			};
			layout.Children.Add(text);

			var stackVote = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.EndAndExpand,
				HorizontalOptions = LayoutOptions.End,
			};

			if (Globals.Settings.AdminEnabled)
			{
				var imgUpdate = new Image
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.End
				};
				imgUpdate.Source = ImageHelper.GetImage("pen.png");
				imgUpdate.WidthRequest = 24;
				imgUpdate.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command(() =>
					{
						this.Navigation.PushAsync(new AdminUpdateStoryPage(text, story));
					})
				});
				stackVote.Children.Add(imgUpdate);
			}
			var imgLike = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End
			};
			imgLike.Source = ImageHelper.GetImage("like32.png");
			imgLike.WidthRequest = 24;
			imgLike.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					this.IsWorking = true;
					var vote = new DtoStoryVote
					{
						Liked = true,
						DeviceId = Globals.Settings.DeviceId,
						StoryId = story.Id
					};
					webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.StoryVote, vote);
				})
			});
			stackVote.Children.Add(imgLike);

			var imgDisLike = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End
			};
			imgDisLike.Source = ImageHelper.GetImage("dislike32.png");
			imgDisLike.WidthRequest = 24;
			imgDisLike.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					this.IsWorking = true;
					var vote = new DtoStoryVote
					{
						Liked = false,
						DeviceId = Globals.Settings.DeviceId,
						StoryId = story.Id
					};
					webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.StoryVote, vote);
				})
			});
			stackVote.Children.Add(imgDisLike);

			layout.Children.Add(stackVote);
			return layout;
		}

		#endregion

		#region Webservice
		private void WebApi_Completed(object sender, string e)
		{
			bool setToReady = true;
			try
			{
				// Each response is routed by the URL key that was requested. The sender holds the
				// response value, typed to match that request.
				if (e == UrlFunnyStories.CheckConnection)
				{
					// check connection successfull
					if (!((string)sender).ToLower().Contains("ok"))
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedCheckConnection), "", "OK");
					}
				}
				else if (e == UrlFunnyStories.InitialCheckConnection)
				{
					// check connection successfull
					if (((string)sender).ToLower().Contains("ok"))
					{
						setToReady = false;
						IsWorking = true;

						// get categories
						webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, Globals.Settings.DtoLanguage);
					}
					else
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedCheckConnection), "", "OK");
						IsWorking = false;
						return;
					}
				}
				else if (e == UrlFunnyStories.GetCategories)
				{
					DtoCategories extCategories = (DtoCategories)sender;
					if (extCategories.Ok)
					{

						// if server get different language assume this as setting
						// since retriving them from GoogleTranslateAPI could be wrong
						var cat = extCategories.Categories.FirstOrDefault();
						// When the server returns categories in a different language, that
						// language becomes the saved setting.
						if (cat != null)
						{
							Globals.Settings.DtoLanguage = cat.Language;
						}


						// set categories
						this.categories = extCategories.Categories;
						// Categories are listed sorted by name, with the localized "Mixed" entry
						// at index 0. Update finds no DtoCategory for that entry, so the search
						// request is sent with a null Category.
						var catList = this.categories.OrderBy(x => x.Name).Select(x => x.Name).ToList();
						catList.Insert(0, Globals.LangHelper.Get(eLangString.CategoryMixed));
						this.pickerCategory.ItemsSource = catList; 
						IsWorking = false;

						// set last category
						if (!string.IsNullOrWhiteSpace(Globals.Settings.Category)
							&& catList.Contains(Globals.Settings.Category))
						{
							this.pickerCategory.SelectedItem = Globals.Settings.Category;
						}
						else
						{
							this.pickerCategory.SelectedIndex = 0;
						}
					}
					else
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetCategories), "", "OK");
						IsWorking = false;
						return;
					}
				}
				else if (e == UrlFunnyStories.GetRamdomStories)
				{
					DtoStories extStories = (DtoStories)sender;
					if (extStories.Ok)
					{
						// since we get ids from the result,
						// all new ids are ok, but we need to remove
						// the ids, we already have

						int[] prevImgs = this.displayedImageUrls.Select(x => x.Id).ToArray();
						// Drops pictures that have already been shown. Pictures still in the
						// buffer are not compared, so a picture may be buffered twice.
						List<DtoImageUrl> imgs = extStories.ImageUrls
							.Where(x => !prevImgs.Contains(x.Id)).ToList();


						lock (this.bufferStories)
						{
							this.bufferStories.AddRange(extStories.Stories);
						}
						lock (this.bufferImageUrls)
						{
							this.bufferImageUrls.AddRange(imgs);
						}

						// the fist time we will trigger the storyloading here
						// because at this time, the empty page is visible
						if (!this.displayedStories.Any())
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								this.AddStoriesToLayout();
							});
						}

					}
					else
					{

						Device.BeginInvokeOnMainThread(() =>
						{
							DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetStories), "", "OK");

						});
						IsWorking = false;
						return;
					}
				}
				else if (e == UrlFunnyStories.StoryVote || e == UrlFunnyStories.ImageVote)
				{
					var response = (DtoResponse)sender;

					if (response.Ok)
					{
						string msg = "";
						// Which toast is shown depends only on whether the server message contains
						// "dislike".
						if (response.Message.ToLower().Contains("dislike"))
						{
							msg = Globals.LangHelper.Get(eLangString.StoryDisLiked);
						}
						else
						{
							msg = Globals.LangHelper.Get(eLangString.StoryLiked);

						}
						DependencyService.Get<ICrossOsHelper>().ShowToastShort(msg);
					}
					else
					{
						if (Globals.Settings.AdminEnabled)
						{
							// Failed votes are reported only to admins. Other users see nothing.
							DependencyService.Get<ICrossOsHelper>().ShowToastShort(response.Message);
						}
					}
				}
				else if (e == UrlFunnyStories.SearchStories)
				{
					var stories = (DtoStories)sender;

					// Search results only fill the story buffer. Unlike the random-story path,
					// nothing is added to the layout here, and buffered pictures are left as they
					// are.
					if (stories.Ok)
					{
						lock (this.bufferStories)
						{
							this.bufferStories.AddRange(stories.Stories);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:WebApi_Completed", ex.Message, ex.ToString());
			}
			if (setToReady)
			{
				IsWorking = false;
			}

		}

		private void WebApi_Failed(object sender, string e)
		{

			try
			{
				var message = (string)sender;

				// if we should cancel the request, just ignore and return
				if (message == "A task was canceled.")
				{
					return;
				}
				else if (e == UrlFunnyStories.CheckConnection)
				{
					Helper.SendError("MainPage:WebApi_Failed", Globals.LangHelper.Get(eLangString.FailedCheckConnection), message);
				}
				else
				{
					Helper.SendError("UserStoryPage:WebApi_Failed", e, message);
				}

			}
			catch (Exception ex)
			{
				Helper.SendError("MainPage:WebApi_Failed", ex.Message, ex.ToString());
			}

			// Runs even after the cancellation return above, because the return is inside the try
			// and this line follows the catch? No: the return exits the method, so on cancellation
			// IsWorking stays as the back button left it, which is false.
			IsWorking = false;
		}
		#endregion

	}
}
