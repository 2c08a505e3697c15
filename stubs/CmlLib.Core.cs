// Stand-in for the CmlLib.Core package, which NuGet does not serve here. It launches the versions
// already installed in ApplicationData/.minecraft and downloads nothing: a missing file is an error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CmlLib.Core.Auth;

namespace CmlLib.Core
{
    public class MinecraftPath
    {
        public string BasePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    }

    public class MVersionMetadata
    {
        public MVersionMetadata(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class DownloadFileChangedEventArgs
    {
        public int TotalFileCount { get; set; }
        public int ProgressedFileCount { get; set; }
        public string FileName { get; set; } = "";
    }

    public class MLaunchOption
    {
        public int MaximumRamMb { get; set; }
        public MSession? Session { get; set; }
    }

    public class CMLauncher
    {
        public CMLauncher(MinecraftPath path)
        {
            MinecraftPath = path;
        }

        public MinecraftPath MinecraftPath { get; }

        public event Action<DownloadFileChangedEventArgs>? FileChanged;

        // Installed versions: versions/NAME/NAME.json
        public Task<IEnumerable<MVersionMetadata>> GetAllVersionsAsync()
        {
            var versions = Path.Combine(MinecraftPath.BasePath, "versions");
            var names = Directory.Exists(versions) ? Directory.GetDirectories(versions).Select(Path.GetFileName) : Enumerable.Empty<string>();
            // Only version folders that hold a NAME.json are listed; CmlLib also lists the
            // versions from Mojang's online version manifest.
            return Task.FromResult(names.Where(n => File.Exists(VersionFile(n, ".json"))).Select(n => new MVersionMetadata(n)));
        }

        public Task<Process> CreateProcessAsync(string name, MLaunchOption option)
        {
            var jsonPath = VersionFile(name, ".json");
            if (!File.Exists(jsonPath)) throw new FileNotFoundException("Version not installed: " + name);

            using var version = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var files = new List<string>();
            if (version.RootElement.TryGetProperty("libraries", out var libraries))
            {
                foreach (var library in libraries.EnumerateArray())
                {
                    // group:artifact:version -> group/as/folders/artifact/version/artifact-version.jar
                    var parts = library.GetProperty("name").GetString()!.Split(':');
                    // Every library entry becomes a jar path, whatever its rules; CmlLib leaves
                    // out libraries whose OS rules do not match.
                    files.Add(Path.Combine(MinecraftPath.BasePath, "libraries", parts[0].Replace('.', Path.DirectorySeparatorChar), parts[1], parts[2], $"{parts[1]}-{parts[2]}.jar"));
                }
            }
            files.Add(VersionFile(name, ".jar"));

            for (var i = 0; i < files.Count; i++)
            {
                FileChanged?.Invoke(new DownloadFileChangedEventArgs { TotalFileCount = files.Count, ProgressedFileCount = i + 1, FileName = Path.GetFileName(files[i]) });
                if (!File.Exists(files[i])) throw new FileNotFoundException("Missing game file: " + files[i]);
            }

            var mainClass = version.RootElement.GetProperty("mainClass").GetString();
            var process = new Process();
            process.StartInfo.FileName = "java";
            // Only these game arguments are passed; CmlLib builds them from the version JSON, with
            // assets and access token among them.
            process.StartInfo.Arguments = $"-Xmx{option.MaximumRamMb}m -cp \"{string.Join(Path.PathSeparator.ToString(), files)}\" {mainClass} --username \"{option.Session?.Username}\" --version \"{name}\" --gameDir \"{MinecraftPath.BasePath}\"";
            process.StartInfo.WorkingDirectory = MinecraftPath.BasePath;
            process.StartInfo.UseShellExecute = false;
            return Task.FromResult(process);
        }

        private string VersionFile(string name, string extension) => Path.Combine(MinecraftPath.BasePath, "versions", name, name + extension);
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; set; }

        public static MSession GetOfflineSession(string username) => new MSession { Username = username };
    }
}
