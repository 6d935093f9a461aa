// Stand-in for Internet Explorer 8's iexplore.exe (and, built as libraries, its DLLs): a program
// that carries the version resource the tools read, and does nothing when run.
using System.Reflection;

[assembly: AssemblyTitle("Internet Explorer")]
[assembly: AssemblyProduct("Windows Internet Explorer")]
[assembly: AssemblyCompany("Internet Explorer stand-in")]
[assembly: AssemblyVersion("8.0.6001.18702")]
[assembly: AssemblyFileVersion("8.0.6001.18702")]

static class IExplore
{
    static void Main()
    {
    }
}
