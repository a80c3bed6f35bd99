/*
 * Search request. A new instance asks for 20 stories and 6 image URLs, with an empty search string
 * and no category or language. Both id lists start empty rather than null, so callers can add to
 * them at once.
 */
using System.Collections.Generic;

namespace FunnyStories.Shared.Dto
{
    public class DtoSearchStories : DtoBase
    {
        public DtoCategory Category { get; set; }
        public DtoLanguage Language { get; set; }
        public int NrOfStories { get; set; }

        public string SearchString { get; set; }
        public int NrOfImageUrls { get; set; } = 6;
        public List<int> AlreadyFetchedIds { get; set; }
        public List<int> AlreadyFetchedImageUrlIds { get; set; }

        public DtoSearchStories()
        {
            Category = null;
            Language = null;
            this.AlreadyFetchedIds = new List<int>();
            this.AlreadyFetchedImageUrlIds = new List<int>();
            this.NrOfStories = 20;
            this.SearchString = "";
        }
    }
}
