/*
 * Each test builds a small workspace in a temporary folder and checks what Solution, Project,
 * PackageReference, Log and the program's entry point make of it. The workspace holds a packages
 * folder reached through NUGET_PACKAGES, project files, empty build outputs and a solution file.
 * The tests change process-wide state: the environment, the current directory, standard output and
 * error, and the log level. Each test restores the streams, the current directory and the log
 * level that it changes. NUGET_PACKAGES stays set to the last test's packages folder.
 */
using System.Reflection;
using Managed;
using Xunit;

namespace Managed.Tests;

/// <summary>
/// One class, so that the tests which change the environment, the current directory and standard
/// error run one after another.
/// </summary>
public class SolutionTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("xdnl").FullName;

    /// <summary>
    /// Parent folders are created first, so nested paths work; the empty default makes placeholder
    /// files whose presence is all that matters.
    /// </summary>
    string Write(string file, string text = "")
    {
        string path = Path.Combine(root, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    string In(params string[] parts)
    {
        return Path.Combine(parts.Prepend(root).ToArray());
    }

    /// <summary>
    /// Shop.sln of App, which references Lib and package A (which depends on B), and Lib, which
    /// references package C; both built.
    /// </summary>
    string WriteShop()
    {
        // Points PackageReference at this test's folder instead of the user profile's
        // .nuget/packages.
        Environment.SetEnvironmentVariable("NUGET_PACKAGES", In("packages"));
        Write("packages/pack.a/1.0.0/lib/net8.0/Pack.A.dll");
        // Pack.B appears in two groups; Dependencies keeps one per id and cuts "[3.0.0, )" at the
        // comma after trimming "[", giving 3.0.0 like the second group.
        Write("packages/pack.a/1.0.0/pack.a.nuspec", "<package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><dependencies>"
            + "<group targetFramework=\"net8.0\"><dependency id=\"Pack.B\" version=\"[3.0.0, )\" /></group>"
            + "<group targetFramework=\"netstandard2.0\"><dependency id=\"Pack.B\" version=\"3.0.0\" /></group></dependencies></metadata></package>");
        // With no net8.0 folder under lib, PackageReference falls back to the highest-sorting
        // subfolder, netstandard2.0.
        Write("packages/pack.b/3.0.0/lib/netstandard2.0/Pack.B.dll");
        Write("packages/pack.c/2.0.0/lib/netstandard2.0/Pack.C.dll");
        // The backslash ProjectReference is turned into slashes and resolved against App's folder
        // to Lib/Lib.csproj.
        Write("App/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup><ItemGroup>"
            + "<ProjectReference Include=\"..\\Lib\\Lib.csproj\" /><PackageReference Include=\"Pack.A\" Version=\"1.0.0\" /></ItemGroup></Project>");
        Write("Lib/Lib.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>netstandard2.0</TargetFramework></PropertyGroup>"
            + "<ItemGroup><PackageReference Include=\"Pack.C\" Version=\"2.0.0\" /></ItemGroup></Project>");
        // These make ReferencePath find bin/Debug/<TargetFramework> for each project.
        Write("App/bin/Debug/net8.0/App.dll");
        Write("Lib/bin/Debug/netstandard2.0/Lib.dll");
        return Write("Shop.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{1}\"\nEndProject\n"
            + "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{2}\"\nEndProject\n");
    }

    [Fact]
    public void LoadsEachProjectOfASolution()
    {
        Solution solution = new Solution(WriteShop());

        Assert.True(solution.IsValid);
        Assert.Equal(new[] { "App", "Lib" }, solution.Projects.Select(p => p.Name));
        Assert.Equal(new[] { In("App", "App.csproj"), In("Lib", "Lib.csproj") }, solution.Projects.Select(p => p.Path));
        // The expected framework is App's net8.0, not Lib's netstandard2.0.
        Assert.Equal("net8.0", solution.TargetFramework);
        Assert.Equal("Lib", solution.Projects[0].Info!.ProjectReferences.Single().Name);

        // A solution file that does not exist gives an invalid solution with no projects.
        Solution missing = new Solution(In("Missing.sln"));
        Assert.False(missing.IsValid);
        Assert.Empty(missing.Projects);
    }

    [Fact]
    public void LoadsOneProjectFile()
    {
        WriteShop();
        // A .csproj path loads as a solution of that single project.
        Solution solution = new Solution(In("App", "App.csproj"));

        Assert.Equal("App", solution.Projects.Single().Name);
        Assert.Equal("Microsoft.NET.Sdk", solution.Projects[0].Info!.SDK);
    }

    [Fact]
    public void GathersRuntimeThenEachProjectsAssembliesOnce()
    {
        Solution solution = new Solution(WriteShop());
        // The runtime paths alone are expected to form the start of the solution's list.
        List<string> runtime = Solution.LoadPaths(null);

        List<string> paths = Solution.LoadPaths(solution);

        Assert.NotEmpty(runtime);
        Assert.Equal(runtime, paths.Take(runtime.Count));
        // Lib's output and Lib's package come first, then App's package A and its dependency B,
        // then App's output. Pack.B is listed in two nuspec groups but appears once.
        Assert.Equal(new[]
        {
            In("Lib", "bin", "Debug", "netstandard2.0", "Lib.dll"),
            In("packages", "pack.c", "2.0.0", "lib", "netstandard2.0", "Pack.C.dll"),
            In("packages", "pack.a", "1.0.0", "lib", "net8.0", "Pack.A.dll"),
            In("packages", "pack.b", "3.0.0", "lib", "netstandard2.0", "Pack.B.dll"),
            In("App", "bin", "Debug", "net8.0", "App.dll"),
        }, paths.Skip(runtime.Count));
        // A missing solution adds nothing to the runtime paths.
        Assert.Equal(runtime, Solution.LoadPaths(new Solution(In("Missing.sln"))));
    }

    [Fact]
    public void LogWritesWhatItsLevelLetsThrough()
    {
        TextWriter error = Console.Error;
        try
        {
            // Each level is paired with the expected lines joined by "|": All passes all three
            // messages, Errors passes only the error, and None passes nothing.
            foreach (var (level, expected) in new[] { (LogLevel.All, "Info: i|Status: s|Error: e"), (LogLevel.Errors, "Error: e"), (LogLevel.None, "") })
            {
                StringWriter writer = new StringWriter();
                Console.SetError(writer);
                Log.Level = level;
                Log.Info("i");
                Log.Status("s");
                Log.Error("e");
                // Removing empty entries makes the output of None join to "".
                Assert.Equal(expected, string.Join("|", writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)));
            }
        }
        finally
        {
            // Log.Level is static, so other tests would see the last level set here.
            Log.Level = LogLevel.All;
            Console.SetError(error);
        }
    }

    [Fact]
    public void ProgramPrintsEveryPath()
    {
        string sln = WriteShop();
        TextWriter output = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            // The program assembly is loaded by name and Main is called with its string array
            // wrapped as the single argument.
            Assembly.Load("xDNL").EntryPoint!.Invoke(null, new object[] { new[] { sln } });
        }
        finally
        {
            Console.SetOut(output);
        }

        Assert.Equal(Solution.LoadPaths(new Solution(sln)), writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void BadProjectsAndMissingPackagesAreLeftOut()
    {
        TextWriter error = Console.Error;
        StringWriter writer = new StringWriter();
        Console.SetError(writer);
        Solution solution;
        try
        {
            // "not xml" makes XDocument.Load throw XmlException, which Initialise logs to the
            // captured standard error while leaving the project invalid.
            solution = new Solution(Write("Bad.csproj", "not xml"));
        }
        finally
        {
            Console.SetError(error);
        }
        Assert.False(solution.Projects.Single().IsValid);
        Assert.Null(solution.Projects[0].Info);
        Assert.Contains("Error: Project file is not XML", writer.ToString());
        // With no readable project, the solution's framework is expected to be Solution.DOTNET_8.
        Assert.Equal(Solution.DOTNET_8, solution.TargetFramework);

        Environment.SetEnvironmentVariable("NUGET_PACKAGES", In("packages"));
        // No pack "absent/1.0.0" folder exists, so IsValid is false, Path stays null and no nuspec
        // is read.
        PackageReference missing = new PackageReference("Absent", "1.0.0", "net8.0");
        Assert.False(missing.IsValid);
        Assert.Null(missing.Path);
        Assert.Empty(missing.Dependencies);
    }

    [Fact]
    public void SdkPackIsTakenFromTheHighestVersion()
    {
        string current = Directory.GetCurrentDirectory();
        // The test runs with root as the current directory and restores the previous one
        // afterwards.
        Directory.SetCurrentDirectory(root);
        try
        {
            string pack = "C:\\Program Files\\dotnet\\packs\\Microsoft.NETCore.App.Ref";
            // "8.0.10" sorts below "8.0.9" as text, so the test expects the highest version
            // compared by number.
            foreach (string version in new[] { "8.0.2", "8.0.9", "8.0.10" })
            {
                Directory.CreateDirectory(In(pack, version));
                Write(Path.Combine(pack, version + "\\ref\\net8.0", version + ".dll"));
            }
            string web = "C:\\Program Files\\dotnet\\packs\\Microsoft.AspNetCore.App.Ref";
            Directory.CreateDirectory(In(web, "8.0.0"));
            Write(Path.Combine(web, "8.0.0\\ref\\net8.0", "AspNet.dll"));
            string project = Write("App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup>"
                + "<ItemGroup><FrameworkReference Include=\"Microsoft.AspNetCore.App\" /></ItemGroup></Project>");

            List<string> paths = Solution.LoadPaths(new Solution(project));

            Assert.Contains(paths, p => p.EndsWith("8.0.10.dll"));
            Assert.DoesNotContain(paths, p => p.EndsWith("8.0.2.dll") || p.EndsWith("8.0.9.dll"));
            // The AspNetCore pack is expected because App.csproj has a FrameworkReference to
            // Microsoft.AspNetCore.App.
            Assert.Contains(paths, p => p.EndsWith("AspNet.dll"));
        }
        finally
        {
            Directory.SetCurrentDirectory(current);
        }
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }
}
