// Stands in for the phone's Xamarin.Forms platform: the head that starts App, plays the
// renderer's part in navigation, alerts and action sheets, prints the screen and takes commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FunnyStories.AppShared;
using FunnyStories.AppShared.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FunnyStories.TextHost
{
    public class Head : ICrossOsHelper
    {
        public MainThread UiThread { get; } = new MainThread();
        public App App { get; private set; }
        public bool Closed { get; private set; }

        private readonly TextWriter output;
        private ActionSheetArguments actionSheet;
        private string lastScreen;

        public Head(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// What a phone's platform does before and after it creates App: the platform services,
        /// the per-platform settings and helpers, then App laid out at the screen's size, started
        /// and shown.
        /// </summary>
        public void Start(string baseAddress, int width = 480, int height = 800, double density = 1.0)
        {
            UiThread.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(this);
                Device.Info = new ScreenInfo(new Size(width, height), density);
                // Always Phone here, while on a device Xamarin.Forms sets the idiom from the
                // screen, so a large device would report Tablet.
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.RegisterSingleton<ICrossOsHelper>(this);
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
                {
                    Print($"alert: {alert.Title} {alert.Message} [{alert.Accept ?? alert.Cancel}]");
                    // Every alert is answered at once as if its accept button were pressed. A
                    // phone shows a dialog and completes the result only when the user taps a
                    // button, so code that branches on the answer always takes the accept path
                    // here.
                    alert.SetResult(true);
                });
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) =>
                {
                    actionSheet = sheet;
                    var options = sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(x => x != null);
                    Print($"action sheet: {sheet.Title}: {string.Join(" | ", options)} (choose OPTION)");
                });

                Globals.VersionName = "1.0";
                Globals.VersionCode = 1;
                Globals.OsVersion = Environment.OSVersion.VersionString;
                Globals.BaseAddress = baseAddress;

                App = new App(width, height, density);
                App.DescendantAdded += (sender, e) => Enable(e.Element);
                Enable(App.MainPage);
                var navigation = (NavigationPage)App.MainPage;
                navigation.Pushed += (sender, e) =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    stack[stack.Count - 2].SendDisappearing();
                    navigation.ForceLayout();
                    e.Page.SendAppearing();
                };
                navigation.Popped += (sender, e) =>
                {
                    e.Page.SendDisappearing();
                    navigation.ForceLayout();
                    navigation.CurrentPage.SendAppearing();
                };
                App.MainPage.Layout(new Rectangle(0, 0, width, height));
                App.SendStart();
                App.MainPage.SendAppearing();
                return 0;
            });
            UiThread.WaitIdle();
            Show();
        }

        private static void Enable(Element element)
        {
            foreach (var visual in Descendants(element).OfType<VisualElement>())
            {
                visual.IsPlatformEnabled = true;
            }
        }

        public void Print(string text)
        {
            lock (output)
            {
                output.WriteLine(text);
            }
        }

        #region ICrossOsHelper

        public void CloseApplication()
        {
            Quit();
        }

        public void ShowToastLong(string msg)
        {
            Print("toast: " + msg);
        }

        public void ShowToastShort(string msg)
        {
            Print("toast: " + msg);
        }

        #endregion

        public void Quit()
        {
            if (Closed)
            {
                return;
            }
            Closed = true;
            App.SendSleep();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            Print("(the app has ended)");
        }

        #region Screen

        /// <summary>
        /// The visible views of the current page in order: the numbers that the commands take.
        /// </summary>
        private List<View> Views()
        {
            var views = new List<View>();
            Collect(((NavigationPage)App.MainPage).CurrentPage, views);
            return views;
        }

        private static void Collect(Element element, List<View> views)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            if (element is Label || element is Image || element is Picker || element is InputView
                || element is Button || element is Switch || (element is ActivityIndicator busy && busy.IsRunning))
            {
                views.Add((View)element);
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Collect(child, views);
            }
        }

        private static string Describe(View view)
        {
            string tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " [tap]" : "";
            switch (view)
            {
                case Label label:
                    return $"label \"{label.Text}\"{tap}";
                case Image image:
                    string source = (image.Source as FileImageSource)?.File ?? (image.Source as UriImageSource)?.Uri?.ToString();
                    return $"image {source}{tap}";
                case Picker picker:
                    return $"picker \"{picker.Title}\": {string.Join(", ", picker.Items)} = {picker.SelectedItem}";
                case Entry entry:
                    return $"entry \"{entry.Text}\"";
                case Editor editor:
                    return $"editor \"{editor.Text}\"";
                case Button button:
                    return $"button \"{button.Text}\"";
                case Switch sw:
                    return "switch " + (sw.IsToggled ? "on" : "off");
                default:
                    return "busy...";
            }
        }

        public string Screen()
        {
            return UiThread.Invoke(() =>
            {
                var text = new StringBuilder($"== {((NavigationPage)App.MainPage).CurrentPage.GetType().Name} ==\n");
                var views = Views();
                for (int i = 0; i < views.Count; i++)
                {
                    text.Append($"{i + 1} {Describe(views[i])}\n");
                }
                return text.ToString();
            });
        }

        /// <summary>
        /// Prints the screen, and returns it.
        /// </summary>
        public string Show()
        {
            lastScreen = Screen();
            Print(lastScreen);
            return lastScreen;
        }

        /// <summary>
        /// Prints the screen when the app has changed it on its own and has come to rest.
        /// </summary>
        public void ShowIfChanged()
        {
            if (!Closed && UiThread.IsIdle && Screen() != lastScreen)
            {
                Show();
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs one command line on the main thread, waits until the app is idle and shows the
        /// screen. Returns the screen, or null once the app has ended.
        /// </summary>
        public string Run(string line)
        {
            var parts = (line.Trim() + "  ").Split(new[] { ' ' }, 2);
            var args = (parts[1].Trim() + " ").Split(new[] { ' ' }, 2);
            try
            {
                UiThread.Invoke(() =>
                {
                    Execute(parts[0], parts[1].Trim(), args[0], args[1].Trim());
                    return 0;
                });
            }
            catch (Exception ex)
            {
                Print("? " + ex.Message);
            }
            if (Closed)
            {
                return null;
            }
            UiThread.WaitIdle();
            return Show();
        }

        private void Execute(string command, string argument, string number, string text)
        {
            Func<View> view = () => Views()[int.Parse(number) - 1];
            switch (command)
            {
                case "tap":
                    var tapped = view();
                    foreach (var gesture in tapped.GestureRecognizers.OfType<TapGestureRecognizer>())
                    {
                        gesture.SendTapped(tapped);
                    }
                    break;
                case "pick":
                    var picker = (Picker)view();
                    picker.SelectedIndex = picker.Items.IndexOf(text);
                    break;
                case "type":
                    ((InputView)view()).Text = text;
                    break;
                case "click":
                    ((Button)view()).SendClicked();
                    break;
                case "toggle":
                    var sw = (Switch)view();
                    sw.IsToggled = !sw.IsToggled;
                    break;
                case "scroll":
                    var scroll = Descendants(((NavigationPage)App.MainPage).CurrentPage).OfType<ScrollView>().First();
                    double end = Math.Max(0, scroll.ContentSize.Height - scroll.Height);
                    if (scroll.ScrollY == end)
                    {
                        // already at the end: the finger goes up a screen and down again
                        scroll.SetScrolledPosition(0, Math.Max(0, end - scroll.Height));
                    }
                    scroll.SetScrolledPosition(0, end);
                    break;
                case "back":
                    if (!App.MainPage.SendBackButtonPressed())
                    {
                        Quit();
                    }
                    break;
                case "choose":
                    var sheet = actionSheet;
                    actionSheet = null;
                    sheet.SetResult(argument);
                    break;
                case "sleep":
                    App.SendSleep();
                    break;
                case "resume":
                    App.SendResume();
                    break;
                case "show":
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    Print("commands: tap N, pick N ITEM, type N TEXT, click N, toggle N, scroll, back, choose OPTION, sleep, resume, show, quit");
                    break;
            }
        }

        private static IEnumerable<Element> Descendants(Element element)
        {
            return new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));
        }

        #endregion

        /// <summary>
        /// FunnyStories.TextHost BASE_ADDRESS [WIDTH HEIGHT DENSITY]: commands on standard input,
        /// one a line.
        /// </summary>
        public static void Main(string[] args)
        {
            var head = new Head(Console.Out);
            head.Start(args.Length > 0 ? args[0] : Globals.BaseAddress,
                args.Length > 2 ? int.Parse(args[1]) : 480, args.Length > 2 ? int.Parse(args[2]) : 800,
                args.Length > 3 ? double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture) : 1.0);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!head.Closed && !lines.IsCompleted)
            {
                if (lines.TryTake(out string line, 100))
                {
                    head.Run(line);
                }
                else
                {
                    head.ShowIfChanged();
                }
            }
            if (!head.Closed)
            {
                head.UiThread.Invoke(() => { head.Quit(); return 0; });
            }
        }
    }
}
