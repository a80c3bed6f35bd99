/*
 * User record with id, name, email and password. It does not derive from DtoBase, and its Password
 * field is serialized with it.
 */
namespace FunnyStories.Shared.Dto
{
    
    
    #region Class DtoUser

    public class DtoUser
    {
        public int Id { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Email { get; set; }
    }
    #endregion Class DtoUser
}
