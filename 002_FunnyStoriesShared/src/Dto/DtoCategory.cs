/*
 * Category with its own language. It does not derive from DtoBase, so WebApi attaches no
 * credentials to it.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoCategory
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        public DtoLanguage Language { get; set; }
    }
}
