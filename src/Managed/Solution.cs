/*
 * Builds a list of project entries from either a single .csproj or the Project lines of a solution
 * file, initialises each project, and takes the first non-blank target framework found, else
 * net8.0-windows. LoadPaths then gathers DLL paths for a solution: the running runtime's DLLs,
 * plus, for each valid project, its referenced projects' output and package DLLs, its own package
 * and dependency DLLs, reference packs for its frameworks and SDK, and its own output folder.
 * LoadPaths reads each project's IsValid and Info, so it belongs after construction, which calls
 * Initialise on every project. LocateFramework maps an SDK or framework name to a reference pack
 * folder.
 */
using System.Text.RegularExpressions;

namespace Managed;

public class Solution
{
    /// <summary>
    /// Filled on the first LoadPaths call and reused by every later call and every Solution, so the
    /// runtime folder is listed once per process.
    /// </summary>
    static string[]? runtimeAssemblies;
    public const string DOTNET_8 = "net8.0-windows";

    public bool IsValid { get; private set; }
    public string TargetFramework { get; private set; } = "";
     
    public List<Project> Projects { get; private set; } = new();

    public Solution(string fileName)
    {
        FileInfo fileInfo = new FileInfo(fileName);
        // Validity means only that the file exists; when it does not, Projects stays empty and
        // TargetFramework stays "".
        IsValid = fileInfo.Exists;
        if (IsValid)
        {
            // Any other extension is treated as a solution file and scanned line by line.
            if (fileInfo.Extension.Equals(".csproj", StringComparison.OrdinalIgnoreCase))
            {
                Projects.Add(new Project { Name = Path.GetFileNameWithoutExtension(fileName), Path = fileName });
            }
            else
            {
                // For a line such as Project("{...}") = "App", "App\App.csproj", "{...}", group 1
                // is App and group 2 is App\App.csproj.
                Regex regex = new Regex(@"Project\(.*\)[ \t]*=[ \t]*\""(.*?)\"", \""(.*?)\""");
                string[] lines = File.ReadAllLines(fileName);
                foreach (string line in lines)
                {
                    Match match = regex.Match(line);
                    if (match.Success && match.Groups.Count == 3)
                    {
                        // Relative project paths are resolved against the solution's folder; a
                        // rooted path in the line is kept as it is by Path.Combine.
                        Projects.Add(new Project { Name = match.Groups[1].Value, Path = Path.Combine(fileInfo.DirectoryName, match.Groups[2].Value) });
                    }
                }
            }

            foreach (Project p in Projects)
            {
                Log.Status("Loading Project: " + p.Name);
                p.Initialise();
            }

            // Projects are checked in list order, so with A having a blank framework and B having
            // net8.0, the result is net8.0.
            string? framework = Projects.Where(p => !string.IsNullOrWhiteSpace(p.Info?.TargetFramework)).Select(p => p.Info?.TargetFramework).FirstOrDefault();

            TargetFramework = (framework != null) ? framework : DOTNET_8;

            Log.Info($"Project Count: {Projects.Count}");
        }
        else
        {
            Log.Info("Solution file does not exist: " + fileName);
        }
    }

    /// <summary>
    /// Returns the ref folder for the given version in the highest pack version directory,
    /// or null when the pack or that version is absent.
    /// </summary>
    static string? LocateFramework(string framework, string version)
    {
        string path;
        string pack;
        // Web and Blazor SDKs and the ASP.NET Core framework map to the ASP.NET Core pack.
        switch (framework)
        {
            case "Microsoft.NET.Sdk.Web":
            case "Microsoft.NET.Sdk.BlazorWebAssembly":
            case "Microsoft.AspNetCore.App":
                pack = "Microsoft.AspNetCore.App.Ref";
                break;
            case "Microsoft.NET.Sdk":
                pack = "Microsoft.NETCore.App.Ref";
                break;
            // Unrecognised SDK and framework names fall back to the core reference pack.
            default:
                pack = "Microsoft.NETCore.App.Ref";
                break;
        }
        path = "C:\\Program Files\\dotnet\\packs\\" + pack;
        if (!Directory.Exists(path))
        {
            return null;
        }
        // Version folders are ordered as versions, so 8.0.10 ranks above 8.0.2; a name that is no
        // version, such as a preview's, ranks lowest.
        var dirs = Directory.GetDirectories(path, "*.*", SearchOption.TopDirectoryOnly).OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out Version? v) ? v : null);
        List<string> refFolders = new List<string>();
        foreach (var dir in dirs)
        {
            // With dir ending in 8.0.10 and version net8.0, this checks ...\8.0.10\ref\net8.0.
            string p = string.Format("{0}\\ref\\{1}", dir, version);
            if (Directory.Exists(p))
            {
                refFolders.Add(p);
            }
        }
        // Because the folders were sorted highest first, the first match is the newest pack
        // holding that version, or null if none does.
        return refFolders.FirstOrDefault();
    }

    public static List<string> LoadPaths(Solution? solution)
    {
        // Keys are a framework or SDK name joined with the target framework, so each pair is
        // looked up at most once per call, whether or not a pack was found.
        Dictionary<string, bool> scanned = new Dictionary<string, bool>();

        if (runtimeAssemblies == null)
        {
            runtimeAssemblies = Directory.GetFiles(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "*.dll");
        }
        List<string> paths = new List<string>(runtimeAssemblies);

        // For a null or invalid solution, only the runtime DLLs are returned.
        if (solution != null && solution.IsValid)
        {
            foreach (Project p in solution.Projects)
            {
                string? path;
                if (p.IsValid && p.Info != null)
                {
                    // A referenced project adds its own output and package DLLs, but its
                    // frameworks and SDK are not resolved here.
                    foreach (Project r in p.Info.ProjectReferences)
                    {
                        if (r != null && r.IsValid && r.Info != null)
                        {
                            path = r.ReferencePath();
                            if (path != null) paths.AddRange(Directory.GetFiles(path, "*.dll"));

                            foreach (PackageReference pac in r.Info.PackageReferences)
                            {
                                if (pac != null && pac.IsValid && pac.Path != null)
                                {
                                    Log.Info("Reference Path: " + pac.Path);
                                    paths.AddRange(Directory.GetFiles(pac.Path, "*.dll"));
                                    // Dependencies are read only from a package that is itself
                                    // valid and has a path.
                                    foreach (PackageReference dep in pac.Dependencies)
                                    {
                                        if (dep.Path != null)
                                        {
                                            paths.AddRange(Directory.GetFiles(dep.Path, "*.dll"));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Log.Info("project: " + p.Name + "  Path: " + p.Path);
                    foreach (PackageReference pac in p.Info.PackageReferences)
                    {
                        if (pac != null && pac.IsValid && pac.Path != null)
                        {
                            Log.Info("Reference Path: " + pac.Path);
                            paths.AddRange(Directory.GetFiles(pac.Path, "*.dll"));
                            foreach (PackageReference dep in pac.Dependencies)
                            {
                                if (dep.Path != null)
                                {
                                    paths.AddRange(Directory.GetFiles(dep.Path, "*.dll"));
                                }
                            }
                        }
                    }

                    foreach (FrameworkReference f in p.Info.Frameworks)
                    {
                        // The key joins the reference's ToString text with the target framework,
                        // so the same framework under two target frameworks is looked up twice.
                        string fname = f?.ToString() + p.Info.TargetFramework;
                        if (!scanned.ContainsKey(fname) && f.Name != null)
                        {
                            string? path2 = LocateFramework(f.Name, p.Info.TargetFramework);
                            if (!string.IsNullOrWhiteSpace(path2))
                            {
                                Log.Info("Framework: " + f.Name);
                                paths.AddRange(Directory.GetFiles(path2, "*.dll"));
                            }
                            scanned.Add(fname, true);
                        }
                    }

                    path = p.ReferencePath();
                    if (path != null) paths.AddRange(Directory.GetFiles(path, "*.dll"));

                    // The SDK is resolved through the same pack lookup, with its own key in the
                    // scanned set.
                    if (!string.IsNullOrWhiteSpace(p.Info.SDK))
                    {
                        string name = p.Info.SDK + p.Info.TargetFramework;
                        if (!scanned.ContainsKey(name))
                        {
                            string? path2 = LocateFramework(p.Info.SDK, p.Info.TargetFramework);
                            if (!string.IsNullOrWhiteSpace(path2))
                            {
                                paths.AddRange(Directory.GetFiles(path2, "*.dll"));
                            }
                            scanned.Add(name, true);
                        }
                    }
                }
            }
        }
        // Distinct drops only exact, case-sensitive duplicate path strings; a DLL of the same name
        // in two folders stays twice.
        return paths.Distinct().ToList();
    }
}
