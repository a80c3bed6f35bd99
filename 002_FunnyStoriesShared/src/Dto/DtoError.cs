/*
 * Error report with nullable time and device details. It derives from DtoBase, so WebApi can
 * attach credentials to it.
 */
using System;

namespace FunnyStories.Shared.Dto
{
    public class DtoError : DtoBase
    {
        public string Location { get; set; }
        public string Short { get; set; }

        public string Long { get; set; }

        public DateTime? DateTime { get; set; }

        public string Os { get; set; }

        public string OsVersion { get; set; }
        public string AppVersion { get; set; }
    }
}
