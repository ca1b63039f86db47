/*
 * Finds the repository root by walking up from the test output folder until the solution file
 * appears, and builds data paths from it. Root is computed once, during static initialisation.
 */
namespace SmartCard.Tests;

/// <summary>Locates the repository's files from the test's output folder.</summary>
public static class TestPaths
{
    public static readonly string Root = FindRoot();

    public static string Data(string name) => Path.Combine(Root, "tests", "data", name);

    /// <summary>
    /// Static initialisers run in textual order, so Root is already set here. If this field moved
    /// above Root, Path.Combine would be handed null.
    /// </summary>
    public static readonly string DriverCard = Path.Combine(Root, "004_DddFilesParser", "src", "DddFilesParser",
        "DRIVER-NDE11-Example_Driver_20250123095225.DDD");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TachographCardReader.slnx")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("repository root not found");
        return dir.FullName;
    }
}
