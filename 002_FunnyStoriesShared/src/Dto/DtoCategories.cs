/*
 * Category list response. The list starts empty, not null, until deserialization replaces it.
 */
using System.Collections.Generic;

namespace FunnyStories.Shared.Dto
{
    public class DtoCategories : DtoBase
    {
        public List<DtoCategory> Categories { get; set; }

        public DtoCategories()
        {
            Categories = new List<DtoCategory>();
        }
    }
}
