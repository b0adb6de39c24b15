/*
 * Builds a major.minor.build string once from the assembly version, and falls back to "?" if
 * reading the version throws.
 */
using System;
namespace MelviRo.Maxxforce.Renrimex {
    internal static class AppVersion {
        private static string Read() {
            try { Version version = typeof(AppVersion).Assembly.GetName().Version; return version.Major + "." + version.Minor + "." + version.Build; }
            catch (Exception) { return "?"; }
        }
        internal static readonly string Text = Read();
    }
}
