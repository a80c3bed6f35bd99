/*
 * Static helpers shared across the app: an email format check, UTF-8 decoding of byte arrays, a
 * page layout that puts full-size content over a full-size background image, best-effort error
 * reporting to the web API, and an awaitable delay. The methods do not depend on each other.
 * CreateMainContent gets the platform's background path from ImageHelper.GetImage. SendError reads
 * its connection values and version details from Globals.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using FunnyStories.Shared.Classes; 
using FunnyStories.Shared.Dto; 

namespace FunnyStories.AppShared.Classes
{
    public class Helper
    {
        public static bool ValidateEmailAddress(string emailaddress)
        {
            // Any of these characters fails the check at once; a null address throws here, so
            // callers must pass a string.
            if (emailaddress.Contains("!") || emailaddress.Contains("#") ||
                emailaddress.Contains("*") || emailaddress.Contains("\\") ||
                emailaddress.Contains("/") || emailaddress.Contains("?") ||
                emailaddress.Contains("(") || emailaddress.Contains(")") ||
                emailaddress.Contains("&") || emailaddress.Contains("%") ||
                emailaddress.Contains("+") || emailaddress.Contains("=") ||
                emailaddress.Contains("$") || emailaddress.Contains(";") ||
                emailaddress.Contains("<") || emailaddress.Contains(">") ||
                emailaddress.Contains("|"))
            {
                return false;
            }

            if (!emailaddress.Contains("@"))
            {
                return false;
            }
            // Empty pieces are dropped, so exactly two non-empty parts must remain around '@';
            // "@b.se" yields a single part and is rejected.
            var x = emailaddress.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (x.Length!=2)
            {
                return false;
            }
            if (x[0].Length<1)
            {
                return false;
            }

            var y = x[1].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (y.Length < 2)
            {
                return false;
            }
            if (y[y.Length - 1].Length < 2)
            {
                return false;
            }

            return true;
        }

        public static string GetString(byte[] bytes)
        {
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        public static RelativeLayout CreateMainContent(View content)
        {
            var layout = new RelativeLayout()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
            };

            // The background is added first so the content added next is drawn over it; both are
            // pinned at 0,0 and sized to the parent's full width and height.
            layout.Children.Add(new Image()
            {
                Source = ImageHelper.GetImage("Background.png"),
                Aspect = Aspect.Fill,

            },
                                Constraint.Constant(0),
                                Constraint.Constant(0),
                                Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Width; }),
                                Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Height; }));

            layout.Children.Add(content,
                               Constraint.Constant(0),
                               Constraint.Constant(0),
                               Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Width; }),
                               Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Height; }));


            return layout;
        }

        public static void SendError(string location, string shortMsg, string longMsg)
        {
            try
            {
                WebApi wa = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                // The app version is formatted as name, then code in brackets: VersionName "1.2"
                // and VersionCode 12 give "1.2 (12)".
                DtoError dtoError = new DtoError() {
                    Location = location,
                    Short = shortMsg,
                    Long = longMsg,
                    DateTime = DateTime.Now,
                    Os = Device.RuntimePlatform.ToString(),
                    OsVersion = Globals.OsVersion,
                    AppVersion = String.Format("{0} ({1})",Globals.VersionName,Globals.VersionCode)};
                wa.PostDataEncrypted(UrlFunnyStories.ReportError, dtoError);
            }
            catch (Exception ex)
            {
                // If building or posting the full report throws, a reduced report is tried once.
                // Its location gets a "SendError:Exception:" prefix, both messages are joined into
                // Short, and the exception text goes in Long. Any failure of this attempt is
                // swallowed, so SendError never passes an exception to its caller.
                try
                {
                    WebApi wa = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                    DtoError dtoError = new DtoError() { Location = "SendError:Exception:"+location, Short = shortMsg+" : " +longMsg, Long = ex.ToString(), DateTime = DateTime.Now };
                    wa.PostDataEncrypted(UrlFunnyStories.ReportError, dtoError);
                }
                catch
                {
                }
                
            }


        }

        public static async Task Sleep(int ms)
        {
            // Awaiting the delay pauses the caller without blocking the thread; a negative value
            // other than -1 makes Task.Delay throw.
            await Task.Delay(ms);
        }

    }
}
