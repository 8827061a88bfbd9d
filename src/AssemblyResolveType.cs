/*
 * Names the ways the locator can look for the BenchVue install folder.
 */
namespace Keysight.BenchVue.Common.Locator
{
    public enum AssemblyResolveType
    {
        Directory = 0,
        EnvironmentVariable = 1,
        UserPrompt = 2
    }
}
