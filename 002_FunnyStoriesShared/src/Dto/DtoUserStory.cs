/*
 * Story as entered by a user, holding both a Category object and a CategoryName string. It is not
 * a DtoBase.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoUserStory
    {
        public int Id { get; set; }
        public DtoCategory Category { get; set; }

        public string Text { get; set; }

        public string CategoryName { get; set; }

        public DtoLanguage Language { get; set; }
    }
}
