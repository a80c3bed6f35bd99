/*
 * Vote on one story by one device, with a like flag.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoStoryVote : DtoBase
    {
        public string DeviceId { get; set; }
        public int StoryId { get; set; }

        public bool Liked { get; set; }
    }
}
