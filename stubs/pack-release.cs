// Part of the launcher's start (stubs/start-launcher.sh): packs a folder as a release package of
// the Squirrel stand-in, <id>-<version>-full.nupkg with the files under lib/net45/, into a
// packages folder, and adds its line to that folder's RELEASES.
// Usage: dotnet run stubs/pack-release.cs -- <app folder> <packages folder> <id> <version>
#:project Squirrel/Squirrel.csproj
using System.IO;
using System.IO.Compression;
using System.Linq;
using Squirrel;

var (appFolder, packages, id, version) = (args[0], args[1], args[2], args[3]);
Directory.CreateDirectory(packages);
var package = Path.Combine(packages, id + "-" + version + "-full.nupkg");
File.Delete(package);
using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
{
    foreach (var file in Directory.GetFiles(appFolder, "*", SearchOption.AllDirectories))
    {
        zip.CreateEntryFromFile(file, "lib/net45/" + Path.GetRelativePath(appFolder, file));
    }
}

var releases = Path.Combine(packages, "RELEASES");
var entries = File.Exists(releases) ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(releases)).ToList() : new();
entries.RemoveAll(entry => entry.Filename == Path.GetFileName(package));
entries.Add(ReleaseEntry.GenerateFromFile(package));
ReleaseEntry.WriteReleaseFile(entries, releases);
System.Console.WriteLine("Packed " + package);
