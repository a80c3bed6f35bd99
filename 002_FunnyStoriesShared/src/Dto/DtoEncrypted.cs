/*
 * Envelope for Encryption output. Json.NET writes Data as base64 and reads it back through the
 * only constructor.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoEncrypted
    {
        

        public byte[] Data { get; set; }

        public DtoEncrypted(byte[] data)
        {
            this.Data = data;
        }

        
    }
}
