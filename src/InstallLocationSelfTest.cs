/*
 * Exercises InstallLocation end to end inside a fresh temporary directory: each block calls
 * TryLoadSaved or TryCommitSelection, then inspects the disk to show that settings and player
 * files change only when a selection is valid and saved. The blocks share one instance and one
 * settings file and run in order, so later steps rely on the path committed earlier. Each block
 * that passes appends a PASS line. The first failed assertion throws, and the catch writes the
 * passed lines plus the failure to output and sets exit code 1. The temporary tree is removed in
 * finally.
 */
namespace DraleNo;

internal static class InstallLocationSelfTest
{
    /// <summary>
    /// Throwing rather than returning stops the run at the first broken expectation, so later
    /// blocks never run on corrupted state.
    /// </summary>
    private static void Assert(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    public static void Run(string output)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own root and
        // never sees leftovers from another run.
        var root = Path.Combine(Path.GetTempPath(), "belrira-install-location-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var passed = new List<string>();
        try
        {
            var file = Path.Combine(root, "preferences", "folder.txt");
            var defaultFolder = Path.Combine(root, "default-installation");
            // The settings file's parent "preferences" folder does not exist yet, so the first
            // successful commit must create it.
            var location = new InstallLocation(file, defaultFolder);

            // First run: the launcher must wait for a user choice. Cancellation leaves
            // no settings file and never shows a message or creates an installation.
            Assert(!location.TryLoadSaved(out var initial, out var initialError), "first run accepted an unselected folder");
            // A false result with a null error is the "no choice yet" case: the default folder is
            // only suggested, unlike the failure cases below, which also set an error.
            Assert(initial == defaultFolder && initialError == null, "first-run default suggestion");
            Assert(!Directory.Exists(defaultFolder), "reading settings created the default game folder");
            // A null selection stands for a cancelled dialog: it returns false with no error,
            // which tells cancel apart from a rejected path.
            Assert(!location.TryCommitSelection(null, out _, out var cancelError) && cancelError == null, "cancel was accepted");
            Assert(!File.Exists(file), "cancel saved first-run settings");
            passed.Add("PASS: first run waits for a folder; cancel creates no settings or installation");

            // A nonexistent Unicode path with spaces is created together with its
            // parent directories. The exact selected value is persisted.
            var firstSelection = Path.Combine(root, "Игры с пробелами", "Новая папка", "BELRIRA");
            Assert(location.TryCommitSelection(firstSelection, out var chosen, out var error), "new Unicode folder failed: " + error);
            Assert(Directory.Exists(firstSelection), "selected folder was not created");
            Assert(chosen == firstSelection && File.ReadAllText(file) == firstSelection, "selected path was not saved");
            Assert(location.TryLoadSaved(out chosen, out error) && chosen == firstSelection, "saved path was not restored: " + error);
            // Committing must leave the chosen folder empty, so any file written to check
            // writability has to be removed again.
            Assert(!Directory.EnumerateFiles(firstSelection).Any(), "write validation left a probe file");
            passed.Add("PASS: a new nested Unicode folder with spaces is created and restored from folder.txt");

            // Changing the location does not move, delete, overwrite, or otherwise
            // change the existing installation or any user-created file inside it.
            var preserved = Path.Combine(firstSelection, "personal-save.dat");
            File.WriteAllText(preserved, "preserve this player's file");
            Assert(location.TryCommitSelection(firstSelection, out _, out error), "existing folder failed: " + error);
            Assert(File.ReadAllText(preserved) == "preserve this player's file", "selection changed personal data");
            var savedBeforeCancel = File.ReadAllText(file);
            Assert(!location.TryCommitSelection(null, out _, out var cancelErrorAfterUse) && cancelErrorAfterUse == null, "cancel returned an error");
            Assert(File.ReadAllText(file) == savedBeforeCancel, "cancel changed existing settings");
            // A save that writes a temporary file before replacing folder.txt would leave a file
            // starting with ".folder-" if it stopped halfway, so the settings folder is checked
            // for one.
            Assert(!Directory.EnumerateFiles(Path.GetDirectoryName(file)!).Any(p => Path.GetFileName(p).StartsWith(".folder-", StringComparison.Ordinal)), "atomic save left temporary settings");
            passed.Add("PASS: existing installation data is preserved; cancellation preserves the old selection");

            // Wrong file types, invalid Windows names/paths, relative paths, and
            // extended/device paths are rejected without replacing the previous folder.
            var occupied = Path.Combine(root, "occupied");
            File.WriteAllText(occupied, "existing file");
            // Each entry must fail with an error and leave folder.txt exactly as it was: an
            // existing file, a path under a file, relative or blank input, reserved device names,
            // a stream colon, an illegal character, a trailing dot and an extended-length prefix.
            foreach (var invalid in new[] { occupied, Path.Combine(occupied, "child"), "relative-folder",
                                            "", "   ", Path.Combine(root, "NUL"), Path.Combine(root, "COM1.txt"),
                                            Path.Combine(root, "bad:stream"), Path.Combine(root, "bad<name"),
                                            Path.Combine(root, "trailing."), @"\\?\C:\Games\BELRIRA" })
            {
                Assert(!location.TryCommitSelection(invalid, out _, out error) && error != null, "invalid path accepted: " + invalid);
                Assert(File.ReadAllText(file) == savedBeforeCancel, "invalid path changed the previous selection: " + invalid);
            }
            Assert(File.ReadAllText(occupied) == "existing file", "selection replaced a regular file");
            passed.Add("PASS: file paths, invalid Windows names, relative and device paths are rejected without replacing settings or data");

            // A protected folder can be listed but not modified. Selection and saved-path
            // validation must catch this before the launcher trusts it as writable.
            var denied = Path.Combine(root, "write-denied");
            var deniedDirectory = Directory.CreateDirectory(denied);
            // Two separate reads are taken so that accessBefore stays unmodified and can restore
            // the folder later.
            var accessBefore = deniedDirectory.GetAccessControl(
                System.Security.AccessControl.AccessControlSections.Access);
            var accessDenied = deniedDirectory.GetAccessControl(
                System.Security.AccessControl.AccessControlSections.Access);
            // Denying only CreateFiles to the current user keeps the folder listable, so only a
            // real write attempt can show it is unusable.
            accessDenied.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                System.Security.AccessControl.FileSystemRights.CreateFiles,
                System.Security.AccessControl.AccessControlType.Deny));
            deniedDirectory.SetAccessControl(accessDenied);
            try
            {
                Assert(!location.TryCommitSelection(denied, out _, out error) && error != null, "unwritable folder was accepted");
                Assert(File.ReadAllText(file) == savedBeforeCancel, "unwritable folder changed existing settings");
                // Writing the denied path straight into folder.txt checks that load-time
                // validation also tests writability, not just existence.
                File.WriteAllText(file, denied);
                Assert(!location.TryLoadSaved(out _, out error) && error != null, "saved unwritable folder was accepted");
            }
            finally
            {
                // Without restoring the ACL, the recursive delete in the outer finally could fail
                // on this folder.
                deniedDirectory.SetAccessControl(accessBefore);
                File.WriteAllText(file, savedBeforeCancel);
            }
            passed.Add("PASS: Windows denies new files in a protected folder; selection and saved-path checks reject it");

            // Launch-time resolution must not silently recreate a missing or invalid
            // user setting; it asks the caller to open explicit first-run resolution.
            var missingSaved = Path.Combine(root, "missing-installation");
            File.WriteAllText(file, missingSaved);
            Assert(!location.TryLoadSaved(out _, out error) && error != null, "missing saved folder was accepted");
            Assert(!Directory.Exists(missingSaved), "loading settings silently recreated a missing installation");
            File.WriteAllText(file, "invalid-relative-path");
            Assert(!location.TryLoadSaved(out _, out error) && error != null, "malformed settings were accepted");
            File.WriteAllText(file, occupied);
            Assert(!location.TryLoadSaved(out _, out error) && error != null, "saved regular-file path was accepted");
            passed.Add("PASS: missing or malformed saved paths require a fresh selection");

            // Even when the folder can be created, failure to persist the selection is
            // an error. The previous prompting state/path remains unchanged and no
            // player files are touched.
            var settingsDirectory = Path.Combine(root, "settings-is-a-directory");
            Directory.CreateDirectory(settingsDirectory);
            // The settings path is an existing directory, so writing it must fail even though the
            // target folder itself is valid.
            var blockedLocation = new InstallLocation(settingsDirectory, defaultFolder);
            Assert(!blockedLocation.TryCommitSelection(firstSelection, out _, out error) && error != null, "settings persistence failure was ignored");
            Assert(Directory.Exists(settingsDirectory) && File.ReadAllText(preserved) == "preserve this player's file", "persistence failure damaged existing data");
            passed.Add("PASS: failure to save settings leaves the dialog unresolved and preserves installation data");

            // On success the output holds only PASS lines, one per block.
            File.WriteAllLines(output, passed);
        }
        catch (Exception e)
        {
            // The lines that passed come before the FAIL line, so the output shows how far the run
            // got.
            File.WriteAllText(output, string.Join(Environment.NewLine, passed) + Environment.NewLine + "FAIL: " + e);
            Environment.ExitCode = 1;
        }
        finally
        {
            // Deleting recursively removes the created folders, the player file and the settings
            // in one call.
            Directory.Delete(root, true);
        }
    }
}
