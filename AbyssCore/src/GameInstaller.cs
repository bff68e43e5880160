/*
 * Installs or updates one game into a folder as a transaction. It first checks existing files
 * against size and SHA-256, then downloads only the missing or changed content into a staging
 * folder. Next it swaps those files in, backing up each replaced file and journaling each step to
 * disk before touching it. If the process crashes or throws, Rollback replays the journal
 * newest-first to restore backups and the previous install state. A lock file held for the whole
 * install keeps a second install out of the same folder.
 */
namespace Abyss.Core;

public sealed class GameInstaller(FeedClient feed)
{
    /// <summary>
    /// Returns the recorded install state for the folder, or null when no install has been recorded
    /// there.
    /// </summary>
    public static InstallState? State(string folder)
    {
        string path = Path.Combine(folder, ".abyss", "installed.json");
        return File.Exists(path) ? JsonFiles.Read<InstallState>(path) : null;
    }

    /// <summary>
    /// Undoes an unfinished transaction, and does nothing when there is no journal. Walking entries
    /// newest-first restores the oldest backup last, then installed.json is put back or removed,
    /// and the journal is deleted last.
    /// </summary>
    private static void Rollback(string root, string meta)
    {
        string journalPath = Path.Combine(meta, "transaction.json");
        if (!File.Exists(journalPath)) return;
        Journal journal = JsonFiles.Read<Journal>(journalPath);
        foreach (JournalEntry entry in journal.Entries.AsEnumerable().Reverse())
        {
            string target = Safety.SafePath(root, entry.Path);
            string backup = Safety.SafePath(Path.Combine(meta, "rollback"), entry.Path);
            // With no backup, a target whose entry says it had no original was created by the
            // install, so only then is it deleted.
            if (File.Exists(backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(backup, target, true);
            }
            else if (!entry.HadOriginal && File.Exists(target))
            {
                File.Delete(target);
            }
        }
        string statePath = Path.Combine(meta, "installed.json");
        if (journal.PreviousState is not null)
            JsonFiles.Write(statePath, journal.PreviousState);
        else if (File.Exists(statePath))
            File.Delete(statePath);
        File.Delete(journalPath);
    }

    public async Task InstallAsync(Game game, Uri baseUri, string folder, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        // Wrapping the single game in a one-game catalog lets the catalog validation check it.
        Safety.Validate(new Catalog(1, 1, "", new List<Game> { game }));
        folder = Path.GetFullPath(folder);
        Safety.RejectLinks(folder);
        Directory.CreateDirectory(folder);

        string meta = Path.Combine(folder, ".abyss");
        Safety.RejectLinks(meta);
        Directory.CreateDirectory(meta);
        using FileStream instanceLock = new(Path.Combine(meta, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        // Any journal left by a crashed run is undone under the lock before State is read, so the
        // check below sees the pre-crash state.
        Rollback(folder, meta);
        InstallState? previous = State(folder);
        if (previous is not null && previous.GameId != game.Id)
            throw new InvalidOperationException("Dieser Ordner gehört zu einem anderen Spiel.");

        List<GameFile> missing = new();
        long transferred = 0;
        long expected = game.Files.Sum(f => f.Size);
        foreach (GameFile file in game.Files)
        {
            token.ThrowIfCancellationRequested();
            string target = Safety.SafePath(folder, file.Path);
            progress?.Report(new TransferProgress("Dateien prüfen", file.Path, transferred, expected));
            // A preserved file that exists is never replaced. Otherwise a file is queued when it
            // is absent, has the wrong size or has a different hash, and the size test spares
            // hashing most mismatches.
            if ((!file.Preserve || !File.Exists(target)) && (!File.Exists(target) || new FileInfo(target).Length != file.Size || await Safety.HashFileAsync(target, token) != file.Sha256))
                missing.Add(file);
            // Every file's size is added, queued or not, so the check phase ends at the expected
            // total.
            transferred += file.Size;
        }

        // Files sharing a hash are downloaded once. For example, two 100 MB entries with the same
        // hash add 100 MB.
        long download = missing.DistinctBy(f => f.Sha256).Sum(f => f.Size);
        long freeSpace = new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace;
        // Twice the download plus 256 MiB is needed, covering staged parts and installed copies. A
        // 1 GiB download needs 2.25 GiB, which is reported as 3 GB.
        if (freeSpace < download * 2 + 256L * 1024 * 1024)
        {
            throw new IOException($"Für dieses Update werden ungefähr {Math.Ceiling((download * 2 + 256L * 1024 * 1024) / 1024d / 1024d / 1024d)} GB freier Speicher benötigt.");
        }
        string staging = Path.Combine(meta, "downloads");
        Safety.RejectLinks(staging);
        Directory.CreateDirectory(staging);
        long prior = 0;
        foreach (GameFile file in missing.DistinctBy(f => f.Sha256))
        {
            // Naming parts by hash lets every path with that hash copy from one staged file later.
            string part = Path.Combine(staging, file.Sha256 + ".part");
            Safety.RejectLinks(part);
            // The handler runs synchronously on the downloading thread rather than being posted to
            // a captured context.
            await feed.DownloadAsync(baseUri, file, part, new ImmediateProgress<long>(bytes =>
                progress?.Report(new TransferProgress("Herunterladen", file.Path, prior + bytes, download))), token);
            prior += file.Size;
        }

        token.ThrowIfCancellationRequested();
        string transactionPath = Path.Combine(meta, "transaction.json");
        Journal journal = new(new List<JournalEntry>(), previous);
        string backupRoot = Path.Combine(meta, "rollback");
        Safety.RejectLinks(backupRoot);
        if (Directory.Exists(backupRoot)) Directory.Delete(backupRoot, true);
        Directory.CreateDirectory(backupRoot);
        try
        {
            foreach (GameFile file in missing)
            {
                progress?.Report(new TransferProgress("Installieren", file.Path, prior, download));
                string target = Safety.SafePath(folder, file.Path);
                string backup = Safety.SafePath(backupRoot, file.Path);
                // The journal is written before the target is moved, so a crash mid-step leaves a
                // record that Rollback can undo.
                journal.Entries.Add(new JournalEntry(file.Path, File.Exists(target)));
                JsonFiles.Write(transactionPath, journal);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(target, backup);
                }
                // Copying keeps the part available for other paths with the same hash.
                File.Copy(Path.Combine(staging, file.Sha256 + ".part"), target);
            }
            // Files from the previous version that the new one drops are moved to backup, not
            // deleted, so rollback can restore them. Files whose hash no longer matches are left
            // in place.
            if (previous is not null)
            {
                var keep = game.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (GameFile file in previous.Files.Where(f => !f.Preserve && !keep.Contains(f.Path)))
                {
                    string target = Safety.SafePath(folder, file.Path);
                    if (!File.Exists(target) || await Safety.HashFileAsync(target, CancellationToken.None) != file.Sha256) continue;
                    journal.Entries.Add(new JournalEntry(file.Path, true));
                    JsonFiles.Write(transactionPath, journal);
                    string backup = Safety.SafePath(backupRoot, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(target, backup);
                }
            }
            // Writing the new state and then deleting the journal commits the install.
            JsonFiles.Write(Path.Combine(meta, "installed.json"), new InstallState(game.Id, game.Version, game.Files));
            if (File.Exists(transactionPath)) File.Delete(transactionPath);
        }
        catch
        {
            // On any failure, prior files and state are restored before the exception propagates.
            Rollback(folder, meta);
            throw;
        }
        try
        {
            // Cleanup runs after the commit, so an IOException here does not undo the install.
            Directory.Delete(backupRoot, true);
            foreach (string part in Directory.GetFiles(staging, "*.part")) File.Delete(part);
        }
        catch (IOException)
        {
        }
        progress?.Report(new TransferProgress("Bereit zum Spielen", "", download, download));
    }

    /// <summary>
    /// HadOriginal tells Rollback whether a target with no backup should be deleted.
    /// </summary>
    private sealed record JournalEntry(string Path, bool HadOriginal);
    /// <summary>
    /// A null PreviousState makes Rollback delete installed.json.
    /// </summary>
    private sealed record Journal(List<JournalEntry> Entries, InstallState? PreviousState);
    private sealed class ImmediateProgress<T> : IProgress<T>
    {
        private Action<T> _action;
        public ImmediateProgress(Action<T> action) { _action = action; }
        public void Report(T value) => _action(value);
    }
}
