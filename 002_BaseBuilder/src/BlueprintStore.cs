namespace BaseBuilder;

/// <summary>
/// Saves, lists and removes the player's blueprints.
/// </summary>
internal static class BlueprintStore
{
    /// <summary>
    /// The folder our blueprints are saved in. It is our own, so taking one away can never take a save or a config file.
    /// </summary>
    internal static string Folder => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "BaseBuilder", "Blueprints");

    /// <summary>
    /// Where "Remove from list" puts a blueprint, rather than deleting it. It is taken away from the list and out of the
    /// way, but can still be put back by moving its file out of this folder.
    /// </summary>
    internal static string RemovedFolder => Path.Combine(Folder, "Removed");

    /// <summary>
    /// Every blueprint we can read, with any that could not be read reported instead of taken for a working one. The
    /// player's own come first, and the starters afterwards.
    /// </summary>
    internal static List<Entry> List()
    {
        List<Entry> result = [];
        try
        {
            Directory.CreateDirectory(Folder);

            // Sorting comes before Take, so the 200 kept are the newest and older files are not
            // listed at all.
            foreach (FileInfo file in new DirectoryInfo(Folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(200))
            {
                // The size is checked before reading so an oversized file is never loaded.
                if (file.Length > Blueprints.MaxBytes)
                {
                    result.Add(new Entry(file.FullName, null, "the file is larger than 256 KB", file.LastWriteTime));
                    continue;
                }

                string json;
                // A read failure is caught per file so one locked file does not stop the rest
                // being listed.
                try { json = File.ReadAllText(file.FullName); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    result.Add(new Entry(file.FullName, null, error.Message, file.LastWriteTime));
                    continue;
                }

                result.Add(Blueprints.Read(json, out Blueprint? blueprint, out string problem)
                    ? new Entry(file.FullName, blueprint, "", file.LastWriteTime)
                    : new Entry(file.FullName, null, problem, file.LastWriteTime));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Entries gathered before the failure are kept.
            BuilderMod.Instance?.LoggerInstance.Warning($"The blueprint folder could not be read: {error.Message}");
        }

        // The starters are in their own try, so they still appear when the folder cannot be read.
        try
        {
            foreach ((string path, Blueprint blueprint) in StarterBlueprints.All)
            {
                // DateTime.MinValue puts the starters after every saved file when sorting by
                // Saved.
                result.Add(new Entry(path, blueprint, "", DateTime.MinValue));
            }
        }
        catch (Exception error)
        {
            BuilderMod.Instance?.LoggerInstance.Warning($"The starter blueprints could not be made: {error.Message}");
        }

        return result;
    }

    /// <summary>Writes a blueprint in its own file, with a name that cannot collide with any file already there.</summary>
    internal static string Save(Blueprint blueprint)
    {
        Directory.CreateDirectory(Folder);
        string name = Blueprints.FileName(blueprint.Name);
        string path = Path.Combine(Folder, name);

        // The first copy keeps the plain name and numbering starts at 2, so with "Tower.json"
        // taken the next is "Tower 2.json", then "Tower 3.json", up to "Tower 999.json" before
        // giving up.
        for (int attempt = 2; File.Exists(path); attempt++)
        {
            if (attempt >= 1000)
            {
                throw new IOException("Too many blueprints already have that name.");
            }

            // The suffix is always built from the unsuffixed name, so the numbers replace each
            // other rather than piling up as "Tower 2 3".
            path = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(name)} {attempt}.json");
        }

        Codec.AtomicWrite(path, Blueprints.Write(blueprint));
        return path;
    }

    /// <summary>Whether a path names one of the starters, rather than a file in the blueprint folder.</summary>
    internal static bool Starter(string path) => path.StartsWith("starter:", StringComparison.Ordinal);

    /// <summary>
    /// Takes a blueprint away from the list by moving its file into <see cref="RemovedFolder"/>, so it can still be put
    /// back by copying it out. It will not act on anything outside our own folder. A name that would already be taken
    /// there is made unique, as it is when saving.
    /// </summary>
    internal static void Remove(string path)
    {
        // Only a file lying directly in Folder passes: the directory comparison ignores case, and
        // files in subfolders, including RemovedFolder, have a different parent and are left
        // alone.
        if (Starter(path) || !File.Exists(path) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Directory.CreateDirectory(RemovedFolder);
        string destination = Path.Combine(RemovedFolder, Path.GetFileName(path));
        // Unlike Save, this loop stops at 999 without throwing, so if "Name 999.json" is also
        // taken there, File.Move throws because the destination exists.
        for (int attempt = 2; File.Exists(destination) && attempt < 1000; attempt++)
        {
            destination = Path.Combine(RemovedFolder, $"{Path.GetFileNameWithoutExtension(path)} {attempt}.json");
        }

        File.Move(path, destination);
    }

    /// <summary>Opens the folder the blueprints are saved in, creating it first so there is something to open.</summary>
    internal static void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        // The trailing separator makes the URI name the folder itself rather than a file of that
        // name.
        UnityEngine.Application.OpenURL(new Uri(Folder + Path.DirectorySeparatorChar).AbsoluteUri);
    }

    /// <summary>
    /// A blueprint that could be read, or a note on one that could not. It is the blueprint with its file, and
    /// <see cref="Saved"/> is when it last changed, for the order the player's own blueprints are shown in; the starters
    /// have no save of their own, and so sort to the bottom by it. The blueprint is always there when there is no problem.
    /// </summary>
    internal sealed record Entry(string Path, Blueprint? Blueprint, string Problem, DateTime Saved);
}
