/*
 * Groups image URL DTOs into one DTO.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FunnyStories.Shared.Dto {
    public class DtoImageUrls : DtoBase {
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<DtoImageUrl> Items { get; set; } = new List<DtoImageUrl>();

        public DtoImageUrls() { }
    }
}
