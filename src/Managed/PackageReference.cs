using System.Xml.Linq;

namespace Managed;

/// <summary>
/// A NuGet package as restored into the global packages folder.
/// </summary>
public class PackageReference
{
    readonly string folder;
    readonly string framework;

    public bool IsValid { get; private set; }
    public string? Path { get; private set; }

    public PackageReference(string id, string version, string framework)
    {
        this.framework = framework;
        string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        folder = System.IO.Path.Combine(packages, id.ToLowerInvariant(), version.ToLowerInvariant());
        IsValid = Directory.Exists(folder);
        string lib = System.IO.Path.Combine(folder, "lib");
        if (Directory.Exists(lib))
        {
            string exact = System.IO.Path.Combine(lib, framework);
            Path = Directory.Exists(exact) ? exact : Directory.GetDirectories(lib).OrderByDescending(d => d).FirstOrDefault();
        }
    }

    /// <summary>
    /// Each dependency of the .nuspec once, at the version its range starts with; read when asked for,
    /// so a package's whole graph is not walked up front.
    /// </summary>
    public IEnumerable<PackageReference> Dependencies
    {
        get
        {
            string? nuspec = IsValid ? Directory.GetFiles(folder, "*.nuspec").FirstOrDefault() : null;
            if (nuspec == null)
            {
                return Enumerable.Empty<PackageReference>();
            }
            return XDocument.Load(nuspec).Descendants().Where(e => e.Name.LocalName == "dependency")
                .DistinctBy(e => ((string?)e.Attribute("id") ?? "").ToLowerInvariant())
                .Select(e => new PackageReference((string?)e.Attribute("id") ?? "", ((string?)e.Attribute("version") ?? "").Trim('[', '(').Split(',')[0].Trim(), framework))
                .ToList();
        }
    }
}
