/*
 * Standalone result that does not derive from DtoBase. The constructor sets Id to -1 and Ok to
 * false, so a reply that omits those fields reads as not ok with Id -1.
 */
using System.Diagnostics.CodeAnalysis;

namespace FunnyStories.Shared.Dto
{
    public class DtoResponse
    {
        public int Id { get; set; }
        public bool Ok { get; set; }
        public string Message { get; set; }

        public string ResourceString { get; set; }

        public DtoResponse()
        {
            Id = -1;
            Ok = false;
            Message = null;
            ResourceString = null;
        }
    }
}
