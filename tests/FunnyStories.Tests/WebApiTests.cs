/*
 * Tests for WebApi calls made through a Session that is created without being started, covering a
 * plain GET, an encrypted POST and two failures. Session.Call runs one WebApi call and returns a
 * reply holding either Result or Failure. Each using declaration disposes its session when the
 * test ends.
 */
using System.Linq;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using Xunit;

namespace FunnyStories.Tests
{
    /// <summary>
    /// The app's WebApi against the server stand-in.
    /// </summary>
    public class WebApiTests
    {
        [Fact]
        public void GetDataRaisesCompletedWithTheConnectionCheck()
        {
            using var s = new Session(start: false);
            var reply = Session.Call<string>(s.WebApi(), x => x.GetData<string>(UrlFunnyStories.InitialCheckConnection));
            Assert.Contains("ok", reply.Result);
        }

        [Fact]
        public void PostDataEncryptedRaisesCompletedWithTheLanguagesCategories()
        {
            using var s = new Session(start: false);
            // The language is sent with Id -1 and only Short set, yet the categories must come
            // back in this order, each with the Long name "Svenska".
            var reply = Session.Call<DtoCategories>(s.WebApi(),
                x => x.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, new DtoLanguage { Id = -1, Short = "sv" }));
            Assert.True(reply.Result.Ok);
            Assert.Equal(new[] { "Djur", "Skolan" }, reply.Result.Categories.Select(x => x.Name));
            Assert.All(reply.Result.Categories, x => Assert.Equal("Svenska", x.Language.Long));
        }

        [Fact]
        public void AnUnknownRouteOrAnotherPasswordRaisesFailed()
        {
            using var s = new Session(start: false);
            // An unknown route must give no Result and a non-null Failure.
            var unknown = Session.Call<string>(s.WebApi(), x => x.GetData<string>("NoSuchRoute"));
            Assert.Null(unknown.Result);
            Assert.NotNull(unknown.Failure);

            // A WebApi built with a different password must also fail on an encrypted POST.
            var other = Session.Call<DtoLanguages>(s.WebApi("another password"),
                x => x.PostDataEncrypted<DtoLanguages>(UrlFunnyStories.GetLanguages, new DtoBase()));
            Assert.Null(other.Result);
            Assert.NotNull(other.Failure);
        }
    }
}
