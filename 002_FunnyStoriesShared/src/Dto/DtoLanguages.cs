/*
 * Language list response. The list starts empty, not null, until deserialization replaces it.
 */
using System.Collections.Generic;

namespace FunnyStories.Shared.Dto
{
    public class DtoLanguages : DtoBase
    {
        public List<DtoLanguage> Languages { get; set; }

        public DtoLanguages()
        {
            Languages = new List<DtoLanguage>();
        }
    }
}
