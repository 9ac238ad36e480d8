using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Quaviren.Updating;

namespace Quaviren.UpdateApplier;

/// <summary>
/// The visible update applier. A tiny console the desktop launches when an
/// update is ready: it reads the staging area, verifies the package against the pinned
/// publisher identity, copies it into a fresh <c>app\{version}</c>, repoints the <c>current</c>
/// junction, registers the new version, prunes what's superseded, and clears staging. Every
/// step is narrated — this is the one moment the user is meant to watch.
/// </summary>
/// <remarks>
/// Exit codes: 0 = nothing pending or installed successfully; 2 = refused (verification
/// failed); 1 = failed. <c>--register-installed-version</c> instead makes the applier a fallback
/// writer of the installed-version registration — the applier is the elevated
/// component, so it is the one that can write the machine-hive programs-list entry;
/// the must-apply launch gate and the installer's own first-run step both use it.
/// </remarks>
internal static class Program
{
    /// <summary>
    /// The Enhanced Key Usage OID of this deployment's publisher identity — the code-signing usage
    /// every certificate in its release chain carries — that the package catalog pins.
    /// Kept beside <c>Resources/QuavirenPublisher.cer</c>; the user changing it only makes every
    /// update refuse until the release pipeline's anchor is updated to match.
    /// </summary>
    private const string PublisherEku = "1.3.6.1.4.1.311.97.151523234.916120557.33172565.251358991";

    private static int Main(string[] args)
    {
        var log = new UpdateLog("applier");

        // This mode never reads staging, so it works even with no update pending.
        if (Array.Exists(args, argument => argument == "--register-installed-version"))
        {
            return RegisterInstalledVersion(log);
        }

        var staging = new StagedUpdateArea();
        // A null Pending means there is nothing to install. That is a normal exit 0, not an error.
        var pending = staging.Pending;
        if (pending is null)
        {
            log.Write("no pending update");
            return 0;
        }

        try
        {
            var installation = QuavirenInstallation.OfRunningComponent();
            var staged = ExtractFreshly(staging.PackagePath, pending.Version, installation);

            // The package catalog is the single identity for the whole update,
            // replacing the old per-file embedded signature checks: the catalog's own signature
            // chains to the pinned publisher anchor, and its per-file hashes tie the staged tree
            // to them. Either failure refuses before anything of the installed version is touched
            // (the staged folder didn't exist before this run, so discarding it is safe).
            if (!new PackageCatalog(PublisherEku).Verifies(staged, out var reason))
            {
                // The fresh folder is discarded before refusing, so no unverified tree is left
                // under app. The 'current' link and older versions are still untouched at this
                // point.
                Directory.Delete(staged, recursive: true);
                log.Write($"REFUSED v{pending.Version}: {reason}");
                return 2;
            }

            // Past this point the link already points at the new version. A later exception still
            // returns 1 but leaves the new version live.
            CommitAsCurrentVersion(staged, pending.Version, installation, log);

            // The payload shipped its own manifest (stamped with the version it carries); this
            // step also rewrites the programs-list entry's DisplayVersion (the applier is
            // elevated already).
            if (new InstalledProgramRegistration().UpdateDisplayedVersion(pending.Version))
            {
                // A false result only means there was no entry to rewrite. The install continues
                // either way.
                log.Write($"installed-programs list now shows v{pending.Version}");
            }

            // Recorded only once everything else has succeeded: a notice never appears for an
            // update that didn't actually land.
            new AppliedUpdateNotice().Record(pending.Version);

            // Staging is cleared only on full success. After any exception the pending update
            // stays staged, so the next launch retries it from scratch.
            staging.ClearPending();
            log.Write($"installed v{pending.Version} (package catalog verified); current -> app\\{pending.Version}");
            return 0;
        }
        catch (Exception e)
        {
            // Every failure from extraction onward ends here. Only e.Message is logged, not the
            // stack.
            log.Write($"FAILED to install v{pending.Version}: {e.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Writes the installed version into the programs-list entry, or does nothing (exit 0) when
    /// no entry exists.
    /// </summary>
    private static int RegisterInstalledVersion(UpdateLog log)
    {
        var version = QuavirenVersion.OfExecutable(QuavirenInstallation.OfRunningComponent().App);
        var written = new InstalledProgramRegistration().UpdateDisplayedVersion(version);
        log.Write(written
            ? $"registered installed version {version} in the programs list"
            : $"no programs-list entry to register (version {version})");

        // The result is 0 whether or not an entry was written. A missing programs-list entry is
        // not treated as a failure.
        return 0;
    }

    /// <summary>
    /// Extracts the staged package into (a freshly emptied) app\{version} — never over a folder
    /// that already holds a version, because a folder's content is immutable (the
    /// downloader already refuses that combination, this is the belt to its braces).
    /// </summary>
    private static string ExtractFreshly(string packageZip, QuavirenVersion version, QuavirenInstallation installation)
    {
        var target = installation.VersionDirectory(version);
        // Any leftover folder for this version is emptied first. Otherwise extraction could throw
        // on existing files or mix stale files into the tree the catalog then hashes.
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }

        Directory.CreateDirectory(target);
        // Extraction happens before verification because the catalog checks the staged tree on
        // disk, not the zip.
        ZipFile.ExtractToDirectory(packageZip, target);

        return target;
    }

    /// <summary>
    /// Two moves: (1) repoint 'current' at the incoming folder, then (2) delete the
    /// folders that are neither the new version nor the version the 'current' junction <i>still pointed at
    /// just before the repoint</i> (read from the installation, not from the spawn-handshake env
    /// var) — i.e. everything already superseded at this moment. After this, at most two folders
    /// live: the new version and whatever the old 'current' pointed at.
    ///
    /// Deliberately does NOT reap the version a running Quaviren instance may still be using:
    /// that instance belongs to the version that was current before this apply,
    /// which isn't superseded yet at this moment, because its 'current' link still pointed at it
    /// until the repoint just above. So it isn't touched by the sweep below; it ages out naturally
    /// on a later apply.
    /// </summary>
    private static void CommitAsCurrentVersion(
        string versionDir,
        QuavirenVersion version,
        QuavirenInstallation installation,
        UpdateLog log)
    {
        // Read before the repoint. Afterwards the link resolves to the new folder, so the version
        // that was live until now would no longer be kept and would be swept below.
        var stillRunning = CurrentlyLinkedVersion(installation);
        RepointCurrentTo(versionDir, installation.CurrentLink);
        RemoveSupersededVersions(installation, version.Text, stillRunning, log);
    }

    /// <summary>
    /// The name of the folder <c>current</c>'s junction resolves to right now, or null when
    /// <c>current</c> isn't a link at all. A thin probe of the same link
    /// <see cref="RepointCurrentTo"/> is about to replace, read before the repoint.
    /// </summary>
    private static string? CurrentlyLinkedVersion(QuavirenInstallation installation)
    {
        try
        {
            // returnFinalTarget: false reads the junction's own target rather than following a
            // chain. The result is null when 'current' is a plain folder or missing.
            var target = Directory.ResolveLinkTarget(installation.CurrentLink, returnFinalTarget: false);
            return target is null ? null : Path.GetFileName(target.FullName);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Points the <c>current</c> junction at <paramref name="target"/>. The junction is deleted and
    /// re-created rather than rewritten in place: junction reparse points can't be re-pointed
    /// otherwise.
    /// </summary>
    private static void RepointCurrentTo(string target, string currentLink)
    {
        if (Directory.Exists(currentLink))
        {
            // A non-recursive delete of a junction removes only the link itself. The folder it
            // pointed at, and the files inside it, stay in place.
            Directory.Delete(currentLink);
        }

        CreateJunction(currentLink, target);
    }

    private static void CreateJunction(string link, string target)
    {
        // mklink is a cmd builtin (junctions need no elevation).
        var process = Process.Start(new ProcessStartInfo(
            "cmd.exe",
            $"/c mklink /J \"{link}\" \"{target}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        process.WaitForExit();
        // Both checks are needed. A zero exit code alone doesn't prove the junction exists at the
        // path, and the throw lands in Main's catch, giving exit code 1.
        if (process.ExitCode != 0 || !Directory.Exists(link))
        {
            throw new IOException($"Could not create the 'current' junction ({link} -> {target}); mklink exited {process.ExitCode}.");
        }
    }

    /// <summary>
    /// Removes every folder under <c>app</c> except <paramref name="justInstalled"/> and
    /// <paramref name="stillRunning"/> — the version 'current' just left is kept, since the
    /// updater (and possibly other instances too) may still be running from it;
    /// <c>stillRunning</c> is read off the 'current' link before this run's repoint, not from
    /// anything a caller may have left behind in the environment. Locked folders (a running
    /// instance) simply fail to delete and are skipped — the next applier run sweeps them later.
    /// </summary>
    private static void RemoveSupersededVersions(QuavirenInstallation installation, string justInstalled, string? stillRunning, UpdateLog log)
    {
        // Each folder is judged separately. A delete that fails on one folder doesn't stop the
        // sweep of the others.
        foreach (var folder in Directory.GetDirectories(installation.VersionsDirectory))
        {
            var name = Path.GetFileName(folder);
            if (!IsVersion(name, justInstalled) && !IsVersion(name, stillRunning))
            {
                try
                {
                    Directory.Delete(folder, recursive: true);
                    log.Write("removed superseded version " + name);
                }
                catch (IOException)
                {
                    // Still locked (or gone): fine, we'll get it next time.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// A null keep never matches, so a missing 'current' link protects no extra folder. Names are
    /// compared ignoring case, matching how Windows folder names behave.
    /// </summary>
    internal static bool IsVersion(string name, string? keep) =>
        keep is not null && string.Equals(name, keep, StringComparison.OrdinalIgnoreCase);
}
