using System.Xml;
using System.Xml.Linq;

namespace Managed;

/// <summary>
/// What a project file states: its SDK, target framework and references.
/// </summary>
public class ProjectInfo
{
    public string? SDK { get; set; }
    public string TargetFramework { get; set; } = "";
    public List<PackageReference> PackageReferences { get; set; } = new();
    public List<Project> ProjectReferences { get; set; } = new();
    public List<FrameworkReference> Frameworks { get; set; } = new();
}

public class Project
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsValid { get; private set; }
    public ProjectInfo? Info { get; private set; }

    /// <summary>
    /// Reads the project file at Path; a missing file or one that is not XML leaves IsValid false and Info null.
    /// </summary>
    public void Initialise()
    {
        // Solution files and ProjectReference items write backslashes, which MSBuild reads as separators
        // on every system.
        Path = Path.Replace('\\', '/');
        if (!File.Exists(Path))
        {
            return;
        }
        XElement root;
        try
        {
            root = XDocument.Load(Path).Root!;
        }
        catch (XmlException e)
        {
            Log.Error("Project file is not XML: " + Path + ": " + e.Message);
            return;
        }
        IsValid = true;

        string folder = System.IO.Path.GetDirectoryName(Path)!;
        IEnumerable<XElement> Items(string name) => root.Descendants().Where(e => e.Name.LocalName == name);
        string framework = Items("TargetFramework").Select(e => e.Value.Trim()).FirstOrDefault() ?? "";
        Info = new ProjectInfo
        {
            SDK = (string?)root.Attribute("Sdk"),
            TargetFramework = framework,
            PackageReferences = Items("PackageReference").Select(e => new PackageReference((string?)e.Attribute("Include") ?? "", (string?)e.Attribute("Version") ?? "", framework)).ToList(),
            ProjectReferences = Items("ProjectReference").Select(e => ((string?)e.Attribute("Include") ?? "").Replace('\\', '/')).Select(r => new Project { Name = System.IO.Path.GetFileNameWithoutExtension(r), Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, r)) }).ToList(),
            Frameworks = Items("FrameworkReference").Select(e => new FrameworkReference { Name = (string?)e.Attribute("Include") }).ToList()
        };
        foreach (Project r in Info.ProjectReferences)
        {
            r.Initialise();
        }
    }

    /// <summary>
    /// The build output folder, bin/Debug/TargetFramework beside the project file, or null when it does not exist.
    /// </summary>
    public string? ReferencePath()
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? "", "bin", "Debug", Info?.TargetFramework ?? "");
        return Directory.Exists(path) ? path : null;
    }
}
