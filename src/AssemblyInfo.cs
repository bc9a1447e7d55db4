using System.Reflection;
using System.Resources;

[assembly: AssemblyDescription("Your assembly description")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("Stalker Mod Manager")]
[assembly: AssemblyCopyright("Example Author")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: NeutralResourcesLanguage ("en")]

[assembly: AssemblyVersion("0.0.0.0")]

[assembly: AssemblyDelaySign(false)]
