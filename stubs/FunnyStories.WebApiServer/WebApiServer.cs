// Stands in for the FunnyStories web API: the routes of UrlFunnyStories over HttpListener, with the
// data of data.json kept in memory, encrypted as the app's WebApi expects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FunnyStories.WebApiServer
{
    /// <summary>
    /// Serves JSON routes over HttpListener from data read once from a file and kept in memory,
    /// where votes, posted stories and admin edits change it until the process ends. The
    /// constructor links each category to a language and each story to its category, so replies
    /// carry whole objects. Listen takes one request at a time and handles it under a lock on the
    /// data. A POST body is an encrypted envelope whose decrypted JSON goes to the route's handler,
    /// and the result is encrypted back; a bad envelope gives 400, an unknown route or method 404,
    /// a thrown handler 500.
    /// </summary>
    public class WebApiServer
    {
        public const string DefaultPassword = "YOUR_WEBAPI_PASSWORD";
        public static readonly byte[] DefaultSalt = new byte[32];

        class Data
        {
            public List<DtoLanguage> Languages { get; set; }
            public List<DtoCategory> Categories { get; set; }
            public List<DtoStory> Stories { get; set; }
            public List<DtoImageUrl> Images { get; set; }
        }

        private readonly Data data;
        private readonly string adminPassword;
        private readonly Encryption enc;
        private readonly Dictionary<string, Func<string, object>> routes;
        private readonly HashSet<string> votes = new HashSet<string>();
        private readonly Random random = new Random();
        private readonly JsonSerializerSettings settings = new JsonSerializerSettings();
        private HttpListener listener;
        private string basePath;

        public List<DtoError> Errors { get; } = new List<DtoError>();

        public WebApiServer(string dataFile, string adminPassword, string password, byte[] salt)
        {
            this.adminPassword = adminPassword;
            enc = new Encryption(password, salt);
            settings.Converters.Add(new IsoDateTimeConverter());
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile), settings);
            // The file names categories and languages by Id; the replies carry them whole.
            foreach (var cat in data.Categories)
            {
                cat.Language = FindLanguage(cat.Language);
            }
            foreach (var story in data.Stories)
            {
                story.Category = data.Categories.First(x => x.Id == story.Category.Id);
                story.Language = story.Category.Language;
            }

            routes = new Dictionary<string, Func<string, object>>
            {
                [UrlFunnyStories.GetLanguages] = json => new DtoLanguages { Languages = data.Languages, Ok = true },
                [UrlFunnyStories.GetCategories] = json => GetCategories(Read<DtoLanguage>(json)),
                [UrlFunnyStories.GetRamdomStories] = json => GetStories(Read<DtoSearchStories>(json), null),
                [UrlFunnyStories.SearchStories] = json => { var s = Read<DtoSearchStories>(json); return GetStories(s, s.SearchString ?? ""); },
                [UrlFunnyStories.PostUserStory] = json => PostUserStory(Read<DtoUserStory>(json)),
                [UrlFunnyStories.AdminMode] = json => new DtoResponse { Ok = IsAdmin(Read<DtoBase>(json)) },
                [UrlFunnyStories.AdminUpdateUserStory] = json => UpdateStory(Read<DtoUpdateStory>(json)),
                [UrlFunnyStories.StoryVote] = json => Vote(UrlFunnyStories.StoryVote, Read<DtoStoryVote>(json)),
                [UrlFunnyStories.ImageVote] = json => Vote(UrlFunnyStories.ImageVote, Read<DtoStoryVote>(json)),
                [UrlFunnyStories.ReportError] = json => ReportError(Read<DtoError>(json)),
            };
        }

        /// <summary>
        /// Listens on the prefix, such as http://127.0.0.1:5000/FunnyStories/, until Stop.
        /// </summary>
        public void Start(string prefix)
        {
            basePath = new Uri(prefix).AbsolutePath;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Listen();
        }

        public void Stop()
        {
            listener.Close();
        }

        private async void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (data)
                {
                    Handle(context);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string route = context.Request.Url.AbsolutePath.Substring(basePath.Length);
                string reply = null;
                if (context.Request.HttpMethod == "GET" &&
                    (route == UrlFunnyStories.InitialCheckConnection || route == UrlFunnyStories.CheckConnection))
                {
                    reply = JsonConvert.SerializeObject("ok");
                }
                else if (context.Request.HttpMethod == "POST" && routes.TryGetValue(route, out var handler))
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string json;
                    try
                    {
                        json = enc.DecryptToString(JsonConvert.DeserializeObject<DtoEncrypted>(body).Data);
                    }
                    catch (Exception)
                    {
                        response.StatusCode = 400;
                        return;
                    }
                    var result = JsonConvert.SerializeObject(handler(json), new IsoDateTimeConverter());
                    reply = JsonConvert.SerializeObject(new DtoEncrypted(enc.Encrypt(result)));
                }
                else
                {
                    response.StatusCode = 404;
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private T Read<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        /// <summary>
        /// Matched by Id, else by Short; anything else, null or a culture such as "iv", gets the
        /// first language.
        /// </summary>
        private DtoLanguage FindLanguage(DtoLanguage lang)
        {
            return data.Languages.FirstOrDefault(x => x.Id == lang?.Id)
                ?? data.Languages.FirstOrDefault(x => x.Short == lang?.Short)
                ?? data.Languages.First();
        }

        private DtoCategory FindCategory(DtoCategory cat)
        {
            return data.Categories.FirstOrDefault(x => x.Id == cat?.Id);
        }

        private bool IsAdmin(DtoBase dto)
        {
            return adminPassword != null && dto.Authentication?.Username == "Admin"
                && dto.Authentication.Password == adminPassword;
        }

        private DtoCategories GetCategories(DtoLanguage lang)
        {
            int id = FindLanguage(lang).Id;
            return new DtoCategories { Categories = data.Categories.Where(x => x.Language.Id == id).ToList(), Ok = true };
        }

        private DtoStories GetStories(DtoSearchStories search, string text)
        {
            int lang = FindLanguage(search.Language).Id;
            var stories = data.Stories.Where(x => x.Language.Id == lang
                && (search.Category == null || x.Category.Id == search.Category.Id)
                && !search.AlreadyFetchedIds.Contains(x.Id)
                && (text == null || x.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
            var images = data.Images.Where(x => !search.AlreadyFetchedImageUrlIds.Contains(x.Id));
            return new DtoStories
            {
                Stories = stories.OrderBy(x => random.Next()).Take(search.NrOfStories).ToList(),
                ImageUrls = images.OrderBy(x => random.Next()).Take(search.NrOfImageUrls).ToList(),
                Ok = true
            };
        }

        private DtoResponse PostUserStory(DtoUserStory story)
        {
            var cat = FindCategory(story.Category);
            if (string.IsNullOrWhiteSpace(story.Text) || story.Language == null || cat == null)
            {
                return new DtoResponse { Message = "Text, language and category are needed" };
            }
            var added = new DtoStory
            {
                Id = data.Stories.Max(x => x.Id) + 1,
                Text = story.Text,
                Category = cat,
                Language = FindLanguage(story.Language),
                AddedDate = DateTime.Now
            };
            data.Stories.Add(added);
            return new DtoResponse { Id = added.Id, Ok = true };
        }

        private DtoResponse UpdateStory(DtoUpdateStory update)
        {
            if (!IsAdmin(update))
            {
                return new DtoResponse { Message = "Not allowed" };
            }
            var story = data.Stories.FirstOrDefault(x => x.Id == update.Id);
            if (story == null)
            {
                return new DtoResponse { Message = "Unknown story " + update.Id };
            }
            story.Text = update.Text;
            story.Category = FindCategory(update.Category) ?? story.Category;
            story.Language = FindLanguage(update.Language);
            return new DtoResponse { Id = story.Id, Ok = true };
        }

        /// <summary>
        /// StoryId is a story's Id for StoryVote and a picture's Id for ImageVote; one vote per
        /// device and item.
        /// </summary>
        private DtoResponse Vote(string route, DtoStoryVote vote)
        {
            var story = route == UrlFunnyStories.StoryVote ? data.Stories.FirstOrDefault(x => x.Id == vote.StoryId) : null;
            var image = route == UrlFunnyStories.ImageVote ? data.Images.FirstOrDefault(x => x.Id == vote.StoryId) : null;
            if (story == null && image == null)
            {
                return new DtoResponse { Message = "Unknown id " + vote.StoryId };
            }
            if (!votes.Add($"{route}/{vote.StoryId}/{vote.DeviceId}"))
            {
                return new DtoResponse { Message = "You have voted already" };
            }
            int value = vote.Liked ? 1 : -1;
            if (story != null)
            {
                story.VoteValue += value;
            }
            else
            {
                image.Rating = (image.Rating ?? 0) + value;
            }
            return new DtoResponse { Id = vote.StoryId, Ok = true, Message = vote.Liked ? "Your like is counted" : "Your dislike is counted" };
        }

        private DtoResponse ReportError(DtoError error)
        {
            Errors.Add(error);
            Console.WriteLine($"ReportError {error.Location}: {error.Short}{Environment.NewLine}{error.Long}");
            return new DtoResponse { Ok = true };
        }
    }
}
