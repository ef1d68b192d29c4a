using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// Audio formats known to play through this application.
/// </summary>
public static class AudioFiles
{
    /// <summary>The defaults as one string, used when the settings name no extensions.</summary>
    public const string DefaultExtensions =
        ".mp3;.flac;.m4a;.m4b;.m4r;.aac;.wav;.wma;.aif;.aiff;.alac;.ogg;.oga;.opus;.mka;.mp4;.mov;.mkv;.avi;.cda";

    /// <summary>Extensions always treated as audio, whatever the settings list.</summary>
    public const string AlwaysPlayed = ".caf;.au;.snd;.voc;.w64;.tta;.aifc;.flv;.oga";

    /// <summary>True when Media Foundation has a byte stream handler registered for the extension.</summary>
    public static bool WindowsHasHandlerFor(string extension)
    {
        if(string.IsNullOrEmpty(extension)) return false;
        try
        {
            using var handlerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows Media Foundation\ByteStreamHandlers\"
                + extension.ToLowerInvariant());
            // Only the key's presence matters. Its values are never read.
            return handlerKey != null;
        }
        catch { return true; } // a read that fails proves nothing either way - assume a handler
    }

    /// <summary>The note shown for an extension Windows cannot decode.
    /// Empty for an extension Windows knows and for one this program decodes itself.</summary>
    public static string AdviceFor(string extension)
    {
        if(string.IsNullOrEmpty(extension)) return "";           // no advice when there is none to give
        if(extension.Length < 2 || extension[0] != '.') return ""; // or for a dot alone
        if(OggDecoder.Handles(extension)) return "";             // we open it ourselves
        if(AudioDecoder.IsAiffName(extension)) return "";        // we open it ourselves (AudioDecoder)
        // formats that are always played need no note
        if(System.Array.IndexOf(AlwaysPlayed.Split(';'), extension.ToLowerInvariant()) >= 0) return "";
        // The registry is read last, after the in-memory checks.
        if(WindowsHasHandlerFor(extension)) return "";
        return " Windows has no decoder for it that desktop applications can use, even with the Web Media "
            + "Extensions installed. Shift+Enter opens it in whichever application does handle it.";
    }

    /// <summary>True for a file the settings window lists as audio. An explicit list replaces the
    /// defaults; blank entries and the leading dot are optional.</summary>
    public static bool IsAudio(string path, string configured)
    {
        string ext = Path.GetExtension(path);
        if(string.IsNullOrEmpty(ext)) return false;
        // The always-played list is checked before the settings, so no settings list can drop
        // these formats.
        foreach(string f in AlwaysPlayed.Split(';'))
            if(string.Equals(f, ext, StringComparison.OrdinalIgnoreCase)) return true;
        // A blank or whitespace-only setting falls back to the defaults. Any other list replaces
        // them entirely, so a list naming only "flac" rejects .mp3.
        if(string.IsNullOrWhiteSpace(configured)) configured = DefaultExtensions;
        foreach(string item in configured.Split(new[] { ';', ',', ' ' }, // semicolon, comma or space between entries
                                                StringSplitOptions.RemoveEmptyEntries))
        {
            string e = item.Trim();
            if(e.Length == 0) continue;
            // Path.GetExtension includes the dot, so "mp3" becomes ".mp3" before comparing.
            if(e[0] != '.') e = "." + e;
            if(string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

/// <summary>One file to convert and where its output goes.</summary>
internal sealed record ConvertJob(string Source, string Target, long Bytes, bool Replace);

internal sealed class ConvertPlan
{
    public List<ConvertJob> Jobs { get; } = new();
    public List<ConvertJob> Clashing { get; } = new();
    /// <summary>
    /// Paths differing only in case count as the same claim.
    /// </summary>
    internal HashSet<string> Claimed { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A file and the reason it was not handled.</summary>
internal sealed record ConvertFailure(string Name, string Reason);

internal sealed class ConvertRetryException : Exception
{
    public ConvertRetryException(string message) : base(message) { }
}

internal sealed class ConvertResult
{
    public int Converted;
    public int Skipped;     // the target name was taken
    public bool Cancelled;
    public int OriginalsDeleted;
    /// <summary>How many were offered though they already are the format - the convert still left
    /// them alone.</summary>
    public int AlreadyFormat;
    public List<ConvertFailure> Failures { get; } = new();

    /// <summary>Things the user should know about, each added to the summary as a sentence.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>The output paths of the files actually written.</summary>
    public List<string> Written { get; } = new();

    /// <summary>Originals that could not be deleted after converting, each with the reason.</summary>
    public List<ConvertFailure> OriginalsKept { get; } = new();
    public string Summary(AudioFormatChoice choice)
    {
        // A cancelled run reports only the count converted so far, without failures, skips or
        // notes.
        if(Cancelled)
            return Converted == 0 ? "Converting cancelled" : "Converting cancelled after " + NameRules.Items(Converted, "file");
        // This only applies when nothing at all happened. A run where everything failed still
        // reads "Converted 0 files", followed by the failures.
        string s = Converted == 0 && Failures.Count == 0 && Skipped == 0 && AlreadyFormat == 0
            ? "Nothing to convert"
            : "Converted " + NameRules.Items(Converted, "file") + " to " + choice.Label;
        if(AlreadyFormat > 0) s += $", {AlreadyFormat} already {choice.FormatName} and left alone";
        if(Skipped > 0) s += $", {Skipped} skipped because the name was taken";
        // With 5 converted and 3 originals deleted, this reads " and deleted 3 of the originals".
        if(OriginalsDeleted > 0)
            s += OriginalsDeleted == 1 && Converted == 1 ? " and deleted the original"
                : OriginalsDeleted == Converted ? " and deleted the originals"
                : $" and deleted {OriginalsDeleted} of the originals";
        if(OriginalsKept.Count > 0)
        {
            // At most three are named. With 5 kept, three are listed, then "; and 2 more".
            var toldKept = OriginalsKept.Take(3).Select(k => k.Name + ", " + k.Reason);
            s += ", " + NameRules.Items(OriginalsKept.Count, "original") + " could not be deleted: " + string.Join("; ", toldKept);
            if(OriginalsKept.Count > 3) s += $"; and {OriginalsKept.Count - 3} more";
        }
        if(Failures.Count > 0)
        {
            var told = Failures.Take(3).Select(f => f.Name + ", " + f.Reason);
            s += $", {Failures.Count} failed: {string.Join("; ", told)}";
            if(Failures.Count > 3) s += $"; and {Failures.Count - 3} more";
        }
        s += ".";
        // Notes are stored without a capital or full stop. Each gets both here, so "file was
        // locked" reads " File was locked."
        foreach(string note in Notes) s += " " + char.ToUpperInvariant(note[0]) + note.Substring(1) + ".";
        return s;
    }
}
