/*
 * Edit request carrying new text, category and language.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoUpdateStory : DtoBase
    {
        public DtoCategory Category { get; set; }
        public DtoLanguage Language { get; set; }
        public string Text { get; set; }
    }
}
