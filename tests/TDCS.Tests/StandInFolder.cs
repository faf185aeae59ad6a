using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TDCS.Tests
{
    /// <summary>
    /// A fresh copy of the stand-ins' sample data, named by STUBS_DIR while the test runs.
    /// </summary>
    public sealed class StandInFolder : IDisposable
    {
        public StandInFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tdcs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.txt")
                .Concat(new[] { System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "policy.json") }))
            {
                File.Copy(file, System.IO.Path.Combine(Path, System.IO.Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("STUBS_DIR", Path);
        }

        public string Path { get; }

        public string FileOf(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUBS_DIR", null);
            Directory.Delete(Path, true);
        }
    }
}
