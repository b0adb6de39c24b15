// Stand-in for the host application's token store (Mirovia.Security.TokenVault), which ships with
// the host and is not part of this repository. MiroviaLic.LuuToken writes the token to cau-hinh.txt
// as plain text, so the stored value is the token itself and Read hands it back as written.
namespace Mirovia.Security
{
    public static class TokenVault
    {
        /// <summary>The token for a stored <c>token=</c> value; a plain token reads as itself.</summary>
        public static string Read(string storedToken)
        {
            return storedToken ?? "";
        }
    }
}
