/*
 * Image entry. Width, Height and Rating are nullable, so JSON can leave them absent. Json.NET
 * carries the Bytes array as a base64 string.
 */
using System;

namespace FunnyStories.Shared.Dto
{
    public class DtoImageUrl : DtoBase
    {
        public string ImageUrl { get; set; }
        public string ImageOwnerUrl { get; set; }

        public int Reported { get; set; }

        public string Comment { get; set; }
        public DtoCategory Category { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public System.Byte[] Bytes { get; set; }

        public decimal? Rating { get; set; }
    }
}
