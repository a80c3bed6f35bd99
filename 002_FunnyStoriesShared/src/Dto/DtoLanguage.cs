/*
 * Language with an id and two text fields. It is not a DtoBase.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoLanguage
    {
        public int Id { get; set; }

        public string Short { get; set; }

        public string Long { get; set; }

    }
}
