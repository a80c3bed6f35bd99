/*
 * Story with category, author and language. AddedDate is not nullable and defaults to MinValue
 * when absent, while Rating may be null.
 */
using System;

namespace FunnyStories.Shared.Dto
{
    public class DtoStory : DtoBase
    {
        public DtoCategory Category { get; set; }

        public string Text { get; set; }

        public DateTime AddedDate { get; set; }

        public DtoUser AddedBy { get; set; }

        public DtoLanguage Language { get; set; }

        public decimal VoteValue { get; set; }

        public decimal? Rating { get; set; }
        
    }
}
