using System;
using System.IO;
using System.Reflection;

namespace IxlaVio.Util
{
    /// <summary>
    /// Loads an assembly that this one references, and that the runtime cannot find, from the
    /// "bin" folder beside this assembly.
    /// </summary>
    internal static class AssemblyResolver
    {
        internal static Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            foreach (AssemblyName referenced in executingAssembly.GetReferencedAssemblies())
            {
                if (referenced.Name == name)
                {
                    string path = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "bin", name + ".dll");
                    plsDebug.Trace("libpath: " + path);
                    return File.Exists(path) ? Assembly.LoadFrom(path) : null;
                }
            }
            return null;
        }
    }
}
