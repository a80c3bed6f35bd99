/*
 * Lets a user submit a funny story under a chosen language and category, and also turns admin mode
 * on or off from the same text box. The constructor wires a WebApi client whose Completed and
 * Failed events deliver every result. Each time the page appears it requests languages; that reply
 * fills the language picker, picks a default and requests categories, whose reply fills the
 * category picker. Replies are told apart by the URL string passed as the event argument, while
 * sender carries the typed DTO or the error text. The cached Languages and Categories lists let
 * the send button map picker text back to DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FunnyStories.AppShared.Pages
{
	[XamlCompilationAttribute(XamlCompilationOptions.Compile)]
	public partial class UserStoryPage : ContentPage
	{
		private WebApi webApi;
		private DtoLanguages dtoLanguages;
		/// <summary>
		/// The pickers hold only display strings (Name, Long), so these lists are kept to turn a
		/// selection back into its DTO; both stay null until their first successful reply.
		/// </summary>
		private List<DtoCategory> Categories;
		private List<DtoLanguage> Languages;

		public UserStoryPage()
		{
			try
			{
				InitializeComponent();
				NavigationPage.SetHasNavigationBar(this, false);
				// Subscribing to Appearing rather than fetching here means the language list is
				// requested again each time the page comes back into view.
				Appearing += Page_Appearing;
				webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
				// Handlers are attached before any request can be sent, so no reply is missed.
				webApi.Completed += WebApi_Completed;
				webApi.Failed += WebApi_Failed;
				InitLanguage();
				InitLayout();
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:Constructor", ex.Message, ex.ToString());
			}
		}

		private void InitLayout()
		{
			try
			{
				// On UWP the picker titles, frame colours and dropdown images are cleared or
				// hidden.
				if (Device.RuntimePlatform == "UWP")
				{
					pickerLanguage.Title = null;
					pickerLanguageFrame.BackgroundColor = Color.Transparent;
					pickerLanguageFrame.OutlineColor = Color.Transparent;
					imgDropDownLanguage.IsVisible = false;

					pickerCategory.Title = null;
					pickerCategoryFrame.BackgroundColor = Color.Transparent;
					pickerCategoryFrame.OutlineColor = Color.Transparent;
					imgDropDownCategory.IsVisible = false;
				}

				ActivityIndicator.IsVisible = false;
				imgBackground.Source = ImageHelper.GetImage("background.png");
				imgBack.Source = ImageHelper.GetImage("back.png");
				imgBack.GestureRecognizers.Add(new TapGestureRecognizer
					{ Command = new Command(() => { Navigation.PopAsync(); }) });
				// A new language selection requests that language's categories, which refills the
				// category picker in WebApi_Completed.
				pickerLanguage.SelectedIndexChanged += pickerLanguage_SelectedIndexChanged;

				imgDropDownLanguage.Source = ImageHelper.GetImage("dropdown.png");
				imgDropDownLanguage.GestureRecognizers.Add(new TapGestureRecognizer
					{ Command = new Command(() => { pickerLanguage.Focus(); }) });

				imgDropDownCategory.Source = ImageHelper.GetImage("dropdown.png");
				imgDropDownCategory.GestureRecognizers.Add(new TapGestureRecognizer
					{ Command = new Command(() => { pickerCategory.Focus(); }) });
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:InitLayout", ex.Message, ex.ToString());
			}
		}

		public void InitLanguage()
		{
			try
			{
				lblHeader.Text = Globals.LangHelper.Get(eLangString.HeaderUserStory);
				lblUserstoryInfo.Text = Globals.LangHelper.Get(eLangString.UserStoryInfo);
				lblLanguage.Text = Globals.LangHelper.Get(eLangString.ChooseLanguage);
				pickerLanguage.Title = Globals.LangHelper.Get(eLangString.ChooseLanguage);
				lblCategory.Text = Globals.LangHelper.Get(eLangString.ChooseCatgory);
				pickerCategory.Title = Globals.LangHelper.Get(eLangString.ChooseCatgory);
				lblFunnyStory.Text = Globals.LangHelper.Get(eLangString.FunnyStory);
				btnSendUserstory.Text = Globals.LangHelper.Get(eLangString.SendUserstory);
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:InitLanguage", ex.Message, ex.ToString());
			}
		}

		public void pickerLanguage_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				// Picker items are the Long names, so the selection is matched back to its DTO by
				// Long.
				var dtoLanguage = Languages.FirstOrDefault(x => x.Long == pickerLanguage.SelectedItem?.ToString());
				webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, dtoLanguage);
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:pickerLanguage_SelectedIndexChanged", ex.Message, ex.ToString());
			}
		}

		private void Page_Appearing(object sender, EventArgs e)
		{
			try
			{
				// This request carries only the global authentication.
				var dtoBase = new DtoBase { Authentication = Globals.Auth };
				webApi.PostDataEncrypted<DtoLanguages>(UrlFunnyStories.GetLanguages, dtoBase);
			}
			catch (Exception ex)
			{
				Helper.SendError("Page_Appearing", ex.Message, ex.ToString());
			}
		}

		#region Working

		/// <summary>
		/// The getter reads only IsRunning, while the setter switches both visibility and running
		/// together.
		/// </summary>
		private bool IsWorking
		{
			get => ActivityIndicator.IsRunning;
			set
			{
				ActivityIndicator.IsVisible = value;
				ActivityIndicator.IsRunning = value;
			}
		}

		protected override bool OnBackButtonPressed()
		{
			try
			{
				base.OnBackButtonPressed();

				// Every path returns true, so the platform never handles the press itself. A press
				// while a request is running stops the indicator, cancels the request and keeps
				// the page. Otherwise the page pops itself.
				if (IsWorking)
				{
					IsWorking = false;

					if (webApi.IsRunning)
						webApi.CancelPendingRequests();

					// Returning true keeps the platform from handling the back press as well.
					return true;
				}

				Navigation.PopAsync();
				return true;
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:OnBackButtonPressed", ex.Message, ex.ToString());
				return true;
			}
		}

		#endregion

		/// <summary>
		/// Each branch casts sender to the DTO type that matches the finished request's URL in e.
		/// </summary>
		private void WebApi_Completed(object sender, string e)
		{
			try
			{
				if (e == UrlFunnyStories.GetLanguages)
				{
					dtoLanguages = (DtoLanguages)sender;
					if (dtoLanguages.Ok)
					{
						Languages = dtoLanguages.Languages;
						// Languages are listed by Long name in alphabetical order. The entry whose
						// Short equals the app's current UseLanguage is preselected.
						pickerLanguage.ItemsSource = dtoLanguages.Languages.OrderBy(x => x.Long).Select(x => x.Long)
							.ToList();
						var langSelected = dtoLanguages.Languages.FirstOrDefault(x =>
							x.Short == Globals.LangHelper.UseLanguage);
						pickerLanguage.SelectedItem = langSelected?.Long;
						// This request asks for the picker's selection too, or, with none, for the
						// language stored in settings.
						webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, langSelected ?? Globals.Settings.DtoLanguage);
					}
					else
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetLanguages), "", "OK");
						return;
					}
				}
				else if (e == UrlFunnyStories.GetCategories)
				{
					var dtoCategories = (DtoCategories)sender;
					if (dtoCategories.Ok)
					{
						Categories = dtoCategories.Categories;
						// Categories are sorted by Name. The category stored in settings is
						// preselected if it is present in this list, otherwise the first item is.
						pickerCategory.ItemsSource = Categories.OrderBy(x => x.Name).Select(x => x.Name).ToList();
						if (!string.IsNullOrWhiteSpace(Globals.Settings.Category) &&
							Categories.Any(x => x.Name == Globals.Settings.Category))
							pickerCategory.SelectedItem = Globals.Settings.Category;
						else
							pickerCategory.SelectedIndex = 0;
					}
					else
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetCategories), "", "OK");
						return;
					}
				}
				else if (e == UrlFunnyStories.PostUserStory)
				{
					if (((DtoResponse)sender).Ok)
					{
						// The editor is cleared only when the server accepts the story, so
						// rejected text stays for another try.
						editorUserstory.Text = string.Empty;
						DisplayAlert(Globals.LangHelper.Get(eLangString.UserstoryUploaded), "", "OK");
					}
					else
					{
						DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToUploadUserstory), "", "OK");
						IsWorking = false;
						return;
					}
				}
				else if (e == UrlFunnyStories.AdminMode)
				{
					if (((DtoResponse)sender).Ok)
					{
						// On success the admin flag is saved and the page closes. A rejected
						// password produces no message.
						DependencyService.Get<ICrossOsHelper>().ShowToastShort("Admin mode enabled!");
						Globals.Settings.AdminEnabled = true;
						Navigation.PopAsync();
					}
				}
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:WebApi_Completed", ex.Message, ex.ToString());
			}

			// Reached after every branch that does not return early and after a caught exception,
			// so the indicator stops.
			IsWorking = false;
		}

		private void WebApi_Failed(object sender, string e)
		{
			try
			{
				// Cancellations started by OnBackButtonPressed arrive here and are ignored.
				// Matching the message text keeps them out of error reports, and the back handler
				// has already stopped the indicator.
				if ((string)sender == "A task was canceled.")
					return;

				// CheckConnection failures are reported with a localized message. Other failures
				// are reported with the URL as the message and the error text as the detail.
				if (e == UrlFunnyStories.CheckConnection)
					Helper.SendError("UserStoryPage:WebApi_Failed", Globals.LangHelper.Get(eLangString.FailedCheckConnection),
						(string)sender);
				else
					Helper.SendError("UserStoryPage:WebApi_Failed", e, (string)sender);
			}
			catch (Exception ex)
			{
				Helper.SendError("UserStoryPage:WebApi_Failed", ex.Message, ex.ToString());
			}

			IsWorking = false;
		}

		private void btnSendUserstory_Clicked(object sender, EventArgs e)
		{
			try
			{
				// Text starting with "Admin!" is an admin command, not a story. Replace removes
				// every "Admin!" in the text. For example, "Admin!disable" leaves "disable", which
				// starts with "dis" and turns admin off, while "Admin!abc" sends the credentials
				// ("Admin", "abc") to AdminMode.
				if (!string.IsNullOrWhiteSpace(editorUserstory.Text) && editorUserstory.Text.StartsWith("Admin!"))
				{
					Globals.Settings.AdminPassword = editorUserstory.Text.Replace("Admin!", "");

					if ((Globals.Settings.AdminPassword.ToLower().StartsWith("dis")))
					{
						Globals.Settings.AdminEnabled = false;
						Globals.Settings.AdminPassword = "";
						DependencyService.Get<ICrossOsHelper>().ShowToastShort("Admin mode disabled!");
					}
					else
					{
						var data = new DtoBase { Authentication = new DtoWebApiAuth("Admin", Globals.Settings.AdminPassword) };
						webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.AdminMode, data);
					}

					// Returning here skips story validation and never sets IsWorking, so no
					// indicator shows during the admin request.
					return;
				}

				// Each failed check throws an ArgumentException carrying a localized prompt, which
				// the catch below shows as an alert. A nine-character story is rejected and a
				// ten-character one is accepted.
				if (string.IsNullOrWhiteSpace(editorUserstory.Text))
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.EnterFunnyStory));

				if (editorUserstory.Text.Length < 10)
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.EnterFunnyStory));

				if (pickerLanguage.SelectedItem == null)
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseLanguage));

				if (pickerCategory.SelectedItem == null)
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseCatgory));

				// Picker strings are mapped back to the cached DTOs. If either has no match, the
				// user is prompted to choose again.
				var language = Languages.FirstOrDefault(x => x.Long == pickerLanguage.SelectedItem?.ToString());
				if (language == null)
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseLanguage));

				var category = Categories.FirstOrDefault(x => x.Name == pickerCategory.SelectedItem?.ToString());
				if (category == null)
					throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseCatgory));

				// The indicator starts only once every check has passed, so a rejected story never
				// leaves it spinning.
				IsWorking = true;

				var dtoUserstory = new DtoUserStory
				{
					Category =
							category,
					Language = language,
					Text = editorUserstory.Text
				};

				webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.PostUserStory, dtoUserstory);
			}
			catch (ArgumentException ex)
			{
				// Both catch blocks show the message in an untitled alert instead of reporting it
				// through SendError.
				DisplayAlert(null, ex.Message, "OK");
			}
			catch (Exception ex)
			{
				DisplayAlert(null, ex.Message, "OK");
			}
		}
	}
}
