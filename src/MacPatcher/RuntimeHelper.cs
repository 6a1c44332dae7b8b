using System;
using System.IO;
using System.Reflection;
using Eto.Forms;
using Eto.Drawing;

namespace MacPatcher
{
    /// <summary>
    /// Helpful methods and eventhandlers to prepare the runtime environment
    /// </summary>
    static class RuntimeHelper
    {
        public static void LoadEmbeddedAssemblies()
        {
            // Runs only for assemblies the runtime cannot find by itself, and looks them up among
            // this program's embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
            {
                // Uses only the simple name, so any version in the request is ignored. For example
                // "Eto" maps to the resource "MacPatcher.Eto.dll".
                string resourceName = "MacPatcher." + new AssemblyName(args.Name).Name + ".dll";
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null lets the load fail as usual when no matching resource is
                    // embedded.
                    if (stream == null)
                        return null;
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            });
        }

        /// <summary>
        /// Provide a method to ensure the Mono-runtime exectutables used in the update process
        /// has execute permissions. They should be set however as permissions are lost during transport.
        /// </summary>
        public static void MarkAsExecutable(string path)
        {
            uint attributes = (uint)File.GetAttributes(path);
            // ORs in the high bit so all existing attributes are kept.
            attributes |= 0x80000000;

            File.SetAttributes(path, (FileAttributes)attributes);
        }
    }
}
