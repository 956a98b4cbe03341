using System;
using System.IO;
using ClassObeliskHost;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>One booted host for the whole test run: the plug-in keeps static state and Harmony
    /// patches once per process.</summary>
    public sealed class HostFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "class-obelisk-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly HostSession Session;
        public readonly string BootLog;

        public HostFixture()
        {
            Session = new HostSession(Output);
            Session.Boot(Root);
            BootLog = Output.ToString();
        }

        public string Do(string line) => HostSession.Run(Session, Output, line);
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
