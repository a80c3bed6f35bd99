/*
 * Category image request. A new instance asks for 20 items and starts with an empty id list, never
 * null.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoGetCategoryImages : DtoBase
    {
        public DtoCategory Category { get; set; }

        public int NrOfItems { get; set; } = 20;
        public System.Collections.Generic.List<int> AlreadyFetchedIds { get; set; } = new System.Collections.Generic.List<int>();
    }
}
