using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ZenraTo")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Devices Inc.")]
[assembly: AssemblyProduct("ZenraTo")]
[assembly: AssemblyCopyright("Copyright © 2015")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]

[assembly: AssemblyVersion("2.3.8")]
