// Scratch placeholders for the build; each goes to its own file and this file is deleted.
namespace ExplorerNative {
public class WasapiPlayback {}
public static class StreamPlaylists { public sealed record Entry(string Url, string? Title); }
public class ConnectPlayerState {}
}
