namespace ExplorerNative.Tests;

/// <summary>What the whole test run shares: where the program's sentences are written.</summary>
[TestClass]
public static class TestSetup
{
    public static readonly string SpeechLog = Path.Combine(Path.GetTempPath(), "explorer-native-tests-speech.log");

    private static KeptSettings? _kept;

    [AssemblyInitialize]
    public static void Begin(TestContext _)
    {
        File.Delete(SpeechLog);
        Environment.SetEnvironmentVariable("EXPLORERNATIVE_SPEECHLOG", SpeechLog);
        // The windows the tests open save settings as the program does; this account's own come back afterwards.
        _kept = new KeptSettings();
    }

    [AssemblyCleanup]
    public static void End()
    {
        DriveStandIn.StopAll();
        _kept?.Dispose();
    }

    /// <summary>The sentences said since the given count of lines.</summary>
    public static List<string> SaidSince(int lines) => Said().Skip(lines).ToList();

    public static int SaidSoFar() => Said().Count;

    /// <summary>The log's lines, read while the program may be writing to it.</summary>
    private static List<string> Said()
    {
        if (!File.Exists(SpeechLog)) return [];
        using var reader = new StreamReader(new FileStream(SpeechLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }
}
