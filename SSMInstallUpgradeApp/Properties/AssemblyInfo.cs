using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("SSMInstallUpgradeApp")]
[assembly: AssemblyDescription("SIMS Services Manager Installer")]
[assembly: AssemblyProduct("SIMS Services Manager Installer")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.4.8.1")]
[assembly: AssemblyFileVersion("1.4.8.1")]
[assembly: InternalsVisibleTo("InstallerDriver")]
