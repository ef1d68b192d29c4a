// Scratch placeholders for the build; each goes to its own file and this file is deleted.
namespace ExplorerNative.Smb { public class SmbFileServer {} }
namespace ExplorerNative {
public class ServedEntry {}
public class SignInThrottle {}
}
