/*
 * Base for request and response objects. WebApi fills in Authentication when it is null.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoBase
    {
        public DtoWebApiAuth Authentication { get; set; }
        public int Id { get; set; }

        public bool Ok { get; set; }

        public string Message { get; set; }
    }
}
