namespace CacheChecker.Core.Models;

/// <summary>
/// A project whose node_modules resolved a browser into the shared cache tree.
/// </summary>
public sealed record PlaywrightProject(string Name, string Path);
