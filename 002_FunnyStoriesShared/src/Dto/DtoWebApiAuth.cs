/*
 * Credentials that WebApi copies into outgoing DtoBase requests. The parameterless constructor
 * sets empty strings, so a new instance starts without null fields.
 */
namespace FunnyStories.Shared.Dto
{
    public class DtoWebApiAuth
    {
        #region Contructors

        public string Username { get; set; }
        public string Password { get; set; }

        public DtoWebApiAuth()
        {
            Username = "";
            Password = "";
        }

        public DtoWebApiAuth(string user, string password)
        {
            Username = user;
            Password = password;
        }

        #endregion Contructors
    }
}
