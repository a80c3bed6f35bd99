/*
 * Story response. Stories is set in the constructor and ImageUrls by its initializer, so both
 * start empty rather than null.
 */
using System.Collections.Generic;

namespace FunnyStories.Shared.Dto
{
    public class DtoStories : DtoBase
    {
        public List<DtoStory> Stories { get; set; }

        public List<DtoImageUrl> ImageUrls { get; set; } = new List<DtoImageUrl>();

        public DtoStories()
        {
            Stories = new List<DtoStory>();
        }
    }
}
