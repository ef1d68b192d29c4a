/*
 * Signals that Google Drive access needs a fresh sign-in.
 */
namespace ExplorerNative
{
    public sealed class GoogleSignInRequiredException : System.Exception
    {
        public GoogleSignInRequiredException() : base("Google Drive needs you to sign in again.") { }
    }
}
