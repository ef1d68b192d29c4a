using System.Globalization;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// Transfers still under way when the app quits, kept in a note so that the next
/// start can carry them on.
/// </summary>
internal static class CarryOnTransfers {
	internal enum Kind { Copy, Move, EmptyTrash, Convert }

	internal sealed record Job (Kind What, string[] Paths, string Destination, string Policy = "", string[]? Clashed = null) {
		public bool Move => What == Kind.Move;
	}

	/// <summary>
	/// Packs a convert batch into a job: sources and targets in pairs as its paths,
	/// the format and whether the originals go as its policy, and the files that
	/// replace existing ones as its clashed names.
	/// </summary>
	internal static Job ForConvert (IReadOnlyList<ConvertJob> jobs, string folder, string formatId, bool deleteOriginals)
		=> new (
			Kind.Convert,
			[.. jobs.SelectMany (j => new[] { j.Source, j.Target })],
			folder,
			formatId + (deleteOriginals ? DeletesOriginals : ""),
			[.. jobs.Where (j => j.Replace).Select (j => j.Source)]);

	/// <summary>
	/// The inverse of <see cref="ForConvert"/>, which says on the job's policy
	/// whether the originals go.
	/// </summary>
	internal static (List<ConvertJob> Jobs, string FormatId, bool DeleteOriginals) AsConvert (Job job) {
		// Ordinal, so the suffix must match exactly as ForConvert wrote it.
		bool remove = job.Policy.EndsWith (DeletesOriginals, StringComparison.Ordinal);
		string formatId = remove ? job.Policy[..^DeletesOriginals.Length] : job.Policy;
		// Clashes are matched by source path ignoring case, as Windows paths are; a null list
		// means none replace.
		var clashed = new HashSet<string> (job.Clashed ?? [], StringComparer.OrdinalIgnoreCase);
		var jobs = new List<ConvertJob> ();
		// Paths come in source and target pairs; an odd last path has no target and is dropped.
		for (int i = 0; i + 1 < job.Paths.Length; i += 2)
			jobs.Add (new (job.Paths[i], job.Paths[i + 1], 0, clashed.Contains (job.Paths[i])));
		return (jobs, formatId, remove);
	}

	/// <summary>
	/// Ends a convert job's policy when the originals are to be deleted.
	/// </summary>
	internal const string DeletesOriginals = "+delete";

	/// <summary>
	/// Written as the policy when the user never chose how to handle clashes, so the job runs
	/// through the normal planning and asks again.
	/// </summary>
	internal const string NotChosen = "none";

	/// <summary>
	/// One pass of a decided job: its files, and the policy to carry the pass out
	/// with, which is absent when the normal paste planning should run.
	/// </summary>
	internal sealed record Run (string[] Paths, PasteConflictPolicy? Forced);

	/// <summary>
	/// Splits a job into passes: names that did not clash fill gaps, clashing ones
	/// follow the chosen policy, and clashing names that still need an answer come
	/// back as missing.
	/// </summary>
	internal static (List<Run> Jobs, string[] Missing) Plan (Job job, IReadOnlyList<string> present) {
		var jobs = new List<Run> ();
		if (present.Count == 0)
			return (jobs, []);
		// Matched as text before parsing, so this value never reaches the enum.
		if (job.Policy == NotChosen) {
			jobs.Add (new ([.. present], null));
			return (jobs, []);
		}
		// A policy that does not parse, such as a convert job's format id, falls back to filling
		// gaps, which never overwrites anything.
		if (!Enum.TryParse (job.Policy, out PasteConflictPolicy choice) || choice == PasteConflictPolicy.FillGaps) {
			jobs.Add (new ([.. present], PasteConflictPolicy.FillGaps));
			return (jobs, []);
		}
		// A null clash list means which names clashed was never worked out, so every present name
		// is treated as clashing.
		var clashedSet = job.Clashed is null
			? null
			: new HashSet<string> (job.Clashed, StringComparer.OrdinalIgnoreCase);
		// With no clash list, nothing counts as fresh; only names known not to clash are sent on
		// to fill gaps.
		string[] fresh = clashedSet is null ? [] : [.. present.Where (p => !clashedSet.Contains (p))];
		string[] old = clashedSet is null ? [.. present] : [.. present.Where (clashedSet.Contains)];
		if (fresh.Length > 0)
			jobs.Add (new (fresh, PasteConflictPolicy.FillGaps));
		var missing = Array.Empty<string> ();
		if (old.Length > 0) {
			// Skip with a known clash list needs no pass at all: those names are simply left
			// alone.
			if (choice == PasteConflictPolicy.Overwrite)
				jobs.Add (new (old, PasteConflictPolicy.Overwrite));
			else if (choice != PasteConflictPolicy.Skip || clashedSet is null)
				missing = old;
		}
		return (jobs, missing);
	}

	/// <summary>
	/// Where the note of unfinished transfers is kept.
	/// </summary>
	internal static string NotePath {
		get => Path.Combine (Settings.AppDataDir, "carry-on-transfers");
	}

	public static void Save (IReadOnlyList<Job> jobs) => Save (jobs, DateTime.UtcNow);

	internal static void Save (IReadOnlyList<Job> jobs, DateTime atUtc) {
		try {
			if (jobs.Count == 0) {
				// An empty list removes any old note, so a later start does not resume work that
				// has since finished.
				File.Delete (NotePath);
				return;
			}
			ProtectedFile.WriteAllBytes (NotePath, Encoding.UTF8.GetBytes (Encode (jobs, atUtc)));
		} catch {
			// Losing a carry-on note only loses a few moments a restart would
			// otherwise have saved, and cancelling a transfer because its note
			// could not be written would be the wrong answer to that.
		}
	}

	public static List<Job> Take () => Take (DateTime.UtcNow);

	internal static List<Job> Take (DateTime nowUtc) {
		try {
			if (!File.Exists (NotePath))
				return [];
			string text;
			try {
				text = Encoding.UTF8.GetString (ProtectedFile.ReadAllBytes (NotePath));
			} finally {
				// Whoever asks for it is promising to carry it out, so no second
				// instance should be able to do the same work, and none should be
				// left to find a day later when it was meant for a quit.
				try {
					// Deleted even when the read throws, so a note that cannot be read is not
					// tried again on every start.
					File.Delete (NotePath);
				} catch {
				}
			}
			// Decoding after the delete means a stale or broken note is gone either way.
			return Decode (text, nowUtc);
		} catch {
			return [];
		}
	}

	/// <summary>
	/// Whether a fresh enough note is waiting, without taking it away from whoever
	/// is meant to carry it out.
	/// </summary>
	public static bool Waiting () {
		try {
			var file = new FileInfo (NotePath);
			if (!file.Exists)
				return false;
			// The same age limit Decode applies, but judged by the file's write time rather than
			// its stamp, so the two can disagree slightly.
			if (DateTime.UtcNow - file.LastWriteTimeUtc < GoodFor)
				return true;
			// A stale note is removed here so it is never picked up later.
			file.Delete ();
			return false;
		} catch {
			return false;
		}
	}

	internal static readonly TimeSpan GoodFor = TimeSpan.FromMinutes (30);

	/// <summary>
	/// How long to hold the window open for folder jobs to work out what they will
	/// do, before moving on without asking rather than waiting forever on a job
	/// that cannot finish, such as a cloud folder whose sign-in lapsed while the
	/// restart was half done.
	/// </summary>
	internal static readonly TimeSpan WaitForFolders = TimeSpan.FromMinutes (5);

	/// <summary>
	/// Writes the jobs as lines after a time stamp: J for each job, O for its
	/// policy, P for its paths and C for its clashed names.
	/// </summary>
	internal static string Encode (IReadOnlyList<Job> jobs, DateTime atUtc) {
		var sb = new StringBuilder ();
		// Ticks in invariant culture, so the stamp reads back the same under any regional setting.
		sb.Append (atUtc.Ticks.ToString (CultureInfo.InvariantCulture)).Append ('\n');
		foreach (Job job in jobs) {
			// Any kind not named here is written as '0', which reads back as Copy.
			char kind = job.What switch { Kind.Move => '1', Kind.EmptyTrash => 'T', Kind.Convert => 'A', _ => '0' };
			// Fields are tab-separated and records newline-separated; a path or destination
			// holding a tab or newline would split wrongly on reading.
			sb.Append ("J\t").Append (kind).Append ('\t').Append (job.Destination).Append ('\n');
			// No O line for an empty policy; on reading, policy stays empty and the clash list
			// stays null.
			if (job.Policy.Length > 0)
				sb.Append ("O\t").Append (job.Policy).Append ('\t').Append (job.Clashed is null ? '0' : '1').Append ('\n');
			foreach (string path in job.Paths)
				sb.Append ("P\t").Append (path).Append ('\n');
			foreach (string path in job.Clashed ?? [])
				sb.Append ("C\t").Append (path).Append ('\n');
		}
		return sb.ToString ();
	}

	internal static List<Job> Decode (string text, DateTime nowUtc) {
		var jobs = new List<Job> ();
		string[] lines = text.Split ('\n');
		// The stamp's own form is checked rather than left to parse as whatever a
		// broken one happens to start with.
		if (lines.Length == 0 || !long.TryParse (lines[0].Trim (), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
			|| ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
			return jobs;
		TimeSpan age = nowUtc - new DateTime (ticks, DateTimeKind.Utc);
		// A stamp up to a minute in the future is allowed for clock drift; anything further ahead,
		// or 30 minutes old or more, is ignored.
		if (age < TimeSpan.FromMinutes (-1) || age >= GoodFor)
			return jobs;
		string? destination = null;
		Kind kind = Kind.Copy;
		bool open = false;
		var paths = new List<string> ();
		var clashed = new List<string> ();
		string policy = "";
		bool clashKnown = false;
		// Called at each new J line and at the end, so each job collects the O, P and C lines that
		// follow it.
		void Finish () {
			// Emptying the trash needs no paths or destination, so it is kept even without them.
			if (open && kind == Kind.EmptyTrash)
				jobs.Add (new Job (kind, [], destination ?? ""));
			else if (open && destination is not null && paths.Count > 0)
				jobs.Add (new Job (kind, [.. paths], destination, policy, clashKnown ? [.. clashed] : null));
			paths.Clear ();
			clashed.Clear ();
			policy = "";
			clashKnown = false;
			open = false;
		}
		foreach (string line in lines.Skip (1)) {
			string[] fields = line.Split ('\t');
			if (fields.Length == 3 && fields[0] == "J") {
				Finish ();
				kind = fields[1] switch { "1" => Kind.Move, "T" => Kind.EmptyTrash, "A" => Kind.Convert, _ => Kind.Copy };
				destination = fields[2].Length > 0 ? fields[2] : null;
				// An unknown kind letter leaves the job closed, so its lines are read but it is
				// never added.
				open = fields[1] is "0" or "1" or "T" or "A";
			} else if (fields.Length == 3 && fields[0] == "O") {
				policy = fields[1];
				clashKnown = fields[2] == "1";
			} else if (fields.Length == 2 && fields[0] == "P" && fields[1].Length > 0) {
				paths.Add (fields[1]);
			} else if (fields.Length == 2 && fields[0] == "C" && fields[1].Length > 0) {
				clashed.Add (fields[1]);
			}
		}
		Finish ();
		return jobs;
	}
}
