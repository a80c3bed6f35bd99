/*
 * Drives the app through the text host against the in-memory web API and checks what reaches the
 * screen, the printed log, the saved settings and the server. Each test opens a Session in a using
 * block. With start: false the test first sets Globals.Settings and then calls Start itself;
 * otherwise the app is already running when the test begins. Commands go through s.Do, and results
 * are read back from s.Screen, s.Log and s.Stories. Assertions therefore match the lines that
 * Head.Describe prints, such as label "..." or picker "Title": items = selected. A second s.Start
 * in the same test starts the app again over the settings the first run left behind.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FunnyStories.AppShared;
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Xunit;

namespace FunnyStories.Tests
{
    /// <summary>
    /// Each job of the app, started on the text host against the server stand-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheCategoriesAndAFeedWithAPictureAfterEverySeventhStory()
        {
            using var s = new Session(start: false);
            // Neither this Id nor this Short matches a language on the server, so FindLanguage
            // falls back to the first one. The last assertion checks that the app ends up holding
            // that language's Short, en, in place of the one set here.
            Globals.Settings.DtoLanguage = new DtoLanguage { Id = -1, Short = "iv" };
            s.Start();

            // Mixed heads the feed's picker and is selected after a first start. The upload page's
            // picker lists only Animals, Doctors and School.
            Assert.Contains("picker \"Select category\": Mixed, Animals, Doctors, School = Mixed", s.Screen);
            var lines = s.Screen.Split('\n');
            // Counting the dislike32.png images above the first line that names a picture counts
            // the stories above it, and the test expects exactly seven.
            int picture = Array.FindIndex(lines, x => x.Contains("pictures/"));
            Assert.Equal(7, lines.Take(picture).Count(x => x.Contains("dislike32.png")));
            Assert.Equal("en", Globals.Settings.DtoLanguage.Short);
        }

        [Fact]
        public void ChosenCategoryFillsTheFeedAndIsPickedOnTheNextStart()
        {
            using var s = new Session();
            s.Do("pick", "picker", "Animals");
            Assert.Contains("udder side", s.Screen);
            // The two texts tell the categories apart: the feed must hold the Animals story and no
            // text with Doctor, in it.
            Assert.DoesNotContain("Doctor,", s.Screen);

            // Here the second Start reads the saved category. School is the last item, so School =
            // Animals shows Animals selected without the test choosing it again.
            s.Start();
            Assert.Contains("School = Animals", s.Screen);
            Assert.Contains("udder side", s.Screen);
            Assert.DoesNotContain("Doctor,", s.Screen);
        }

        [Fact]
        public void ScrollingAddsStoriesAndRefreshFillsTheFeedAgain()
        {
            using var s = new Session();
            int first = s.Stories;
            // Each scroll moves the ScrollView to its end. When it is already there, Head first
            // moves it up a screen, so the second scroll reaches the end again too.
            s.Do("scroll");
            s.Do("scroll");
            int more = s.Stories;
            Assert.True(more > first, $"{more} > {first}");

            s.Do("tap", "refresh.png");
            // After refresh the feed holds at least one story but fewer than it held after
            // scrolling, so it was filled anew rather than added to.
            Assert.InRange(s.Stories, 1, more - 1);
        }

        [Fact]
        public void RefreshLoadsTheCategoriesOnceTheServerIsUp()
        {
            using var s = new Session(start: false);
            // With the server down the app's first requests fail. Server.Start(s.Url) then listens
            // on the same prefix again, so the later refresh reaches it.
            s.Server.Stop();
            s.Start();
            s.Server.Start(s.Url);
            s.Do("tap", "refresh.png");
            Assert.Contains("Mixed, Animals, Doctors, School = Mixed", s.Screen);
            // 20 is the size of a full first load, also expected after the language change in the
            // settings test.
            Assert.Equal(20, s.Stories);
        }

        [Fact]
        public void StoryVotesShowTheirToastsAndASecondVoteIsRefused()
        {
            using var s = new Session();
            s.Do("tap", "like32.png");
            s.Do("tap", "dislike32.png", nth: 1);
            // The toasts must come in tap order: the first story's like, then the second story's
            // dislike.
            Assert.Equal("toast: Like!\ntoast: Dislike!", string.Join("\n", s.Log.ToString().Split('\n').Where(x => x.StartsWith("toast"))));

            s.Do("tap", "dislike32.png");
            // A second vote on the same story adds no toast while admin mode is off.
            Assert.Equal(2, s.Log.ToString().Split('\n').Count(x => x.StartsWith("toast")));
            Globals.Settings.AdminEnabled = true;
            s.Do("tap", "like32.png");
            // With admin mode on, the repeated like gives the text that the server's Vote returns
            // when it has already stored that route, Id and device.
            Assert.Contains("toast: You have voted already", s.Log.ToString());
        }

        [Fact]
        public void PictureVotesShowTheirToasts()
        {
            using var s = new Session();
            // The server keys picture votes under the ImageVote route and adds them to the image's
            // Rating, so they never collide with story votes that share an Id.
            s.Do("tap", "pictures/", offset: 1);
            s.Do("tap", "pictures/", nth: 1, offset: 2);
            Assert.Contains("toast: Like!\n", s.Log.ToString());
            Assert.Contains("toast: Dislike!\n", s.Log.ToString());
        }

        [Fact]
        public void TappingAPictureOpensItAndBackReturns()
        {
            using var s = new Session();
            s.Do("tap", "pictures/");
            Assert.Contains("== ShowImagePage ==", s.Screen);
            // [tap] is added by Head.Describe for any view that has a TapGestureRecognizer, so the
            // credit label on the picture page is tappable.
            Assert.Contains("label \"@ example.org\" [tap]", s.Screen);
            s.Do("tap", "back.png");
            Assert.Contains("== MainPage ==", s.Screen);
        }

        [Fact]
        public void SettingsChangeTheLanguageAndTurnPicturesOff()
        {
            using var s = new Session();
            s.Do("tap", "menu.png");
            // The menu opens an action sheet that Head prints and keeps. choose answers it with
            // the whole rest of the line, so an option with spaces is written out as shown.
            s.Do("choose Settings");
            Assert.Contains("picker \"Choose language\": English, Svenska = English", s.Screen);
            // 1.0 (1) is the version name and code that Head.Start fixes in Globals.
            Assert.Contains("label \"1.0 (1)\"", s.Screen);
            s.Do("pick", "picker", "Svenska");
            Assert.Contains("label \"Inställningar\"", s.Screen);
            s.Do("toggle", "switch");
            s.Do("tap", "back.png");
            // The Swedish list has no doctors category, and Mu! comes from a Swedish story, so the
            // feed was reloaded in the new language.
            Assert.Contains("Blandat, Djur, Skolan = Blandat", s.Screen);
            Assert.Contains("Mu!", s.Screen);

            s.Do("tap", "menu.png");
            s.Do("choose Inställningar");
            s.Do("pick", "picker", "English");
            s.Do("tap", "back.png");
            Assert.Contains("Mixed, Animals, Doctors, School = Mixed", s.Screen);
            Assert.Equal(20, s.Stories);
            // The switch toggled earlier stays off through the change back to English, so the
            // refilled feed has no picture lines.
            Assert.Equal(0, s.Count("pictures/"));
        }

        [Fact]
        public void SearchReplacesTheFeedAndALaterCategoryChoiceReloadsIt()
        {
            using var s = new Session();
            // a second start: the language saved at the first no longer reloads the feed on return
            s.Start();
            s.Do("tap", "menu.png");
            s.Do("choose Search");
            Assert.Contains("label \"Search\"", s.Screen);
            s.Do("pick", "picker", "Animals");
            s.Do("type", "entry", "COW");
            s.Do("click", "button");
            Assert.Contains("School = Animals", s.Screen);
            // COW in capitals still matches, because the server's GetStories compares with
            // OrdinalIgnoreCase. Exactly one Animals story holds the word.
            Assert.Equal(1, s.Stories);
            Assert.Contains("udder side", s.Screen);

            s.Do("tap", "menu.png");
            s.Do("choose Search");
            s.Do("type", "entry", "bull");
            s.Do("click", "button");
            Assert.Equal(1, s.Stories);
            Assert.Contains("bulldozer", s.Screen);
            // Two rounds through Settings without a change must both leave the search result in
            // place and not reload the feed.
            for (int i = 0; i < 2; i++)
            {
                s.Do("tap", "menu.png");
                s.Do("choose Settings");
                s.Do("tap", "back.png");
            }
            Assert.Equal(1, s.Stories);
            Assert.Contains("bulldozer", s.Screen);

            // Choosing a category after a search fills the feed from that category again.
            s.Do("pick", "picker", "School");
            Assert.Contains("School = School", s.Screen);
            Assert.Contains("math book", s.Screen);
        }

        [Fact]
        public void SearchWithBlankOrOneLetterDoesNothing()
        {
            using var s = new Session();
            s.Do("tap", "menu.png");
            s.Do("choose Search");
            s.Do("click", "button");
            s.Do("type", "entry", "a");
            s.Do("click", "button");
            Assert.Contains("== SearchStoryPage ==", s.Screen);
            // Head lists an ActivityIndicator only while IsRunning, so the absence of busy means
            // no search was left running.
            Assert.DoesNotContain("busy", s.Screen);
        }

        [Fact]
        public void UploadedStoryIsThankedForAndFoundBySearch()
        {
            using var s = new Session();
            s.Do("tap", "menu.png");
            s.Do("choose Upload funny story");
            Assert.Contains("picker \"Choose language\": English, Svenska = English", s.Screen);
            // The upload picker has no Mixed entry, and its selection is not checked here.
            Assert.Contains("picker \"Choose category\": Animals, Doctors, School = ", s.Screen);
            s.Do("type", "editor", "A zebra walked into a bar code scanner.");
            s.Do("click", "button");
            Assert.Contains("alert: Thank you for the story!", s.Log.ToString());
            Assert.Contains("editor \"\"", s.Screen);

            // The search goes straight to the server through the app's WebApi, so it checks the
            // stored story rather than the app's screen.
            var found = Session.Call<DtoStories>(s.WebApi(), x => x.PostDataEncrypted<DtoStories>(UrlFunnyStories.SearchStories,
                new DtoSearchStories { SearchString = "zebra", Language = Globals.Settings.DtoLanguage }));
            Assert.Equal("A zebra walked into a bar code scanner.", found.Result.Stories.Single().Text);
        }

        [Fact]
        public void UploadOfEmptyOrShortTextAsksForAStory()
        {
            using var s = new Session();
            s.Do("tap", "menu.png");
            s.Do("choose Upload funny story");
            s.Do("click", "button");
            s.Do("type", "editor", "Too short");
            s.Do("click", "button");
            // The double space appears because the alert's title is empty: Head prints the title,
            // the message and then Accept, or else Cancel, in brackets. A count of two shows that
            // both the empty text and the short text were refused.
            Assert.Equal(2, s.Log.ToString().Split('\n').Count(x => x == "alert:  Enter funny story! [OK]"));
            // A refused text stays in the editor, whereas an accepted upload clears it.
            Assert.Contains("editor \"Too short\"", s.Screen);
        }

        [Fact]
        public void AdminModeNeedsTheServersPassword()
        {
            using var s = new Session();
            s.Do("tap", "menu.png");
            s.Do("choose Upload funny story");
            s.Do("type", "editor", "Admin!wrong");
            s.Do("click", "button");
            Assert.False(Globals.Settings.AdminEnabled);
            Assert.Contains("== UserStoryPage ==", s.Screen);

            // The server's IsAdmin accepts only the user name Admin together with the admin
            // password the server holds. The wrong one above left admin mode off and the page
            // open.
            s.Do("type", "editor", "Admin!" + Session.AdminPassword);
            s.Do("click", "button");
            Assert.Contains("toast: Admin mode enabled!", s.Log.ToString());
            Assert.True(Globals.Settings.AdminEnabled);
            s.Do("pick", "picker", "Doctors");
            // In admin mode every story in the feed carries a pen.png image.
            Assert.Equal(s.Stories, s.Count("pen.png"));

            s.Do("tap", "menu.png");
            s.Do("choose Upload funny story");
            s.Do("type", "editor", "Admin!disable");
            s.Do("click", "button");
            Assert.False(Globals.Settings.AdminEnabled);
        }

        [Fact]
        public void AdminUpdatesAStory()
        {
            using var s = new Session(start: false);
            Globals.Settings.AdminEnabled = true;
            Globals.Settings.AdminPassword = Session.AdminPassword;
            Globals.Settings.Category = "Animals";
            Globals.Settings.DtoLanguage = new DtoLanguage { Id = 1, Short = "en", Long = "English" };
            s.Start();
            s.Do("tap", "pen.png");
            Assert.Contains("== AdminUpdateStoryPage ==", s.Screen);
            Assert.Contains("English, Svenska = English", s.Screen);
            Assert.Contains("Animals, Doctors, School = Animals", s.Screen);

            s.Do("type", "editor", "Short");
            s.Do("click", "button");
            Assert.Contains("alert:  Enter funny story! [OK]", s.Log.ToString());

            // UpdateStory on the server stores Text exactly as sent. The doubled spaces and the
            // space before ! are therefore removed by the app, as the label and the server's copy
            // below both show.
            s.Do("type", "editor", "A giraffe  walked into a  bar !");
            s.Do("click", "button");
            Assert.Contains("toast: Story updated", s.Log.ToString());
            Assert.Contains("== MainPage ==", s.Screen);
            Assert.Contains("label \"A giraffe walked into a bar!\"", s.Screen);

            var found = Session.Call<DtoStories>(s.WebApi(), x => x.PostDataEncrypted<DtoStories>(UrlFunnyStories.SearchStories,
                new DtoSearchStories { SearchString = "giraffe", Language = Globals.Settings.DtoLanguage }));
            Assert.Equal("A giraffe walked into a bar!", found.Result.Stories.Single().Text);

            // the story now in another language than the app's: its own categories, its own chosen
            s.Do("tap", "pen.png");
            s.Do("pick", "picker", "Svenska");
            // nth: 1 selects the second picker, the category one, which lists Swedish categories
            // once Svenska is picked.
            s.Do("pick", "picker", "Djur", nth: 1);
            s.Do("click", "button");
            s.Do("tap", "pen.png");
            Assert.Contains("Djur, Skolan = Djur", s.Screen);
        }

        [Fact]
        public void ExitOrBackOnTheIdleFeedClosesTheApp()
        {
            using var s = new Session();
            s.Do("back");
            Assert.True(s.Head.Closed);

            s.Start();
            s.Do("tap", "menu.png");
            s.Do("choose Exit");
            Assert.True(s.Head.Closed);

            // back while the start's request runs: it is cancelled and the app stays
            s.Server.Stop();
            // A bare TcpListener on the server's port accepts the app's connection and never
            // answers it, so the start's request stays pending.
            var hung = new TcpListener(IPAddress.Loopback, new Uri(s.Url).Port);
            hung.Start();
            // Head.Start returns only after UiThread.WaitIdle, so it runs on its own task while
            // the test sends back.
            var start = Task.Run(s.Start);
            // Keeping the accepted client open holds the request pending until start.Wait.
            // Stopping the listener only refuses new connections.
            using (hung.AcceptTcpClient())
            {
                hung.Stop();
                s.Do("back");
                start.Wait();
            }
            Assert.False(s.Head.Closed);
        }

        [Fact]
        public void SendErrorReachesTheServer()
        {
            using var s = new Session();
            Helper.SendError("JobTests", "short", "long");
            // The report may arrive after SendError returns, so the test polls up to 100 times at
            // 100 ms each, ten seconds in all. It searches a ToArray copy because the server's
            // handler adds to Errors from its listener's thread.
            for (int i = 0; i < 100 && !s.Server.Errors.ToArray().Any(x => x.Location == "JobTests"); i++)
            {
                Thread.Sleep(100);
            }
            var error = s.Server.Errors.ToArray().First(x => x.Location == "JobTests");
            Assert.Equal("long", error.Long);
            // The version is built from the VersionName 1.0 and VersionCode 1 that Head.Start
            // sets.
            Assert.Equal("1.0 (1)", error.AppVersion);
        }
    }
}
