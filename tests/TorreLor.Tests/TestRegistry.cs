using System;
using System.IO;
using Microsoft.Win32;

namespace TorreLor.Tests
{
    /// <summary>
    /// Points Mono's file-backed registry at a folder of the test run's own before the first
    /// registry call (Open, or the first Set), and writes HKLM values there.
    /// </summary>
    static class TestRegistry
    {
        public const string Hbs = "HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\";
        public const string Odbc = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBC.INI\\";

        static TestRegistry()
        {
            string dir = Path.Combine(Path.GetTempPath(), "torrelor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
        }

        public static void Open()
        {
        }

        public static void Set(string key, string name, string value)
        {
            Registry.SetValue(key, name, value);
        }
    }
}
