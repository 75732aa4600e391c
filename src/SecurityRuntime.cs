using System;
using System.IO;
using System.Reflection;

namespace GarsaLor
{
    /// <summary>
    /// Startup check run by ConnectToSW before anything else: the add-in must have been loaded from its
    /// own file on a local disk, not from memory or a network share, and that file must be the one
    /// SolidWorks loaded.
    /// </summary>
    internal static class SecurityRuntime
    {
        public static bool EnsureStartupTrusted()
        {
            try
            {
                Assembly assembly = typeof(SecurityRuntime).Assembly;
                string location = assembly.Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    throw new InvalidOperationException("El complemento no se cargo desde un archivo.");
                if (new Uri(location).IsUnc)
                    throw new InvalidOperationException("El complemento se cargo desde una ruta de red: " + location);
                if (!AssemblyName.ReferenceMatchesDefinition(AssemblyName.GetAssemblyName(location), assembly.GetName()))
                    throw new InvalidOperationException("El archivo del complemento no coincide con el ensamblado cargado.");
                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Security", "EnsureStartupTrusted");
                return false;
            }
        }
    }
}
