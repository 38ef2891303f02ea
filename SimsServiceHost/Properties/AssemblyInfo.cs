using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("SimsServiceHost")]
[assembly: AssemblyVersion("1.4.8.1")]
[assembly: SimsService.Service]
[assembly: InternalsVisibleTo("SimsServicesManager.Tests")]
