/*
 * Checks that both settings builders survive a ToXml/FromXml round trip. The runtime builder
 * stores each assembly once, keeps the entry names and raw flag, and returns the exact entry
 * bytes. GetEntryAssembly rejects a missing name with specific messages. The on-premises builder
 * keeps primitive value types, turns null into an empty string, and rejects other types when ToXml
 * is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NetAssemblyEnvironment.Tests
{
    public class ConfigBuilderTests
    {
        /// <summary>
        /// The sample guests are built into the assembly named NetAssemblyEnvironment. The tests
        /// assembly supplies a second, different name.
        /// </summary>
        private static readonly string SamplePath = typeof(Samples.SampleGuestFullFeatured).Assembly.Location;
        private static readonly string TestsPath = typeof(ConfigBuilderTests).Assembly.Location;

        [Fact]
        public void RuntimeSettingsStoreEachAssemblyOnceAndKeepAllThroughXml()
        {
            var builder = new NetAssemblyRuntimeConfigBuilder();
            Assert.Equal("NetAssemblyEnvironment", builder.AddAssemblyFromFile(SamplePath));
            // Adding the same file again returns the same name and adds no second entry, which is
            // why only two assemblies are listed afterwards.
            Assert.Equal("NetAssemblyEnvironment", builder.AddAssemblyFromFile(SamplePath));
            var testsName = builder.AddAssemblyFromFile(TestsPath);
            Assert.Equal(new[] { "NetAssemblyEnvironment", testsName }, builder.ListAssemblies());
            // Removed before serializing, so the copy lists only the sample assembly.
            builder.RemoveAssembly(testsName);
            builder.EntryAssemblyName = "NetAssemblyEnvironment";
            builder.EntryClassName = "Cls";
            builder.EntryMethodName = "Mtd";
            builder.OutputsRawXml = true;

            var copy = new NetAssemblyRuntimeConfigBuilder();
            copy.FromXml(builder.ToXml());

            Assert.Equal(new[] { "NetAssemblyEnvironment" }, copy.ListAssemblies());
            Assert.Equal("Cls", copy.EntryClassName);
            Assert.Equal("Mtd", copy.EntryMethodName);
            Assert.True(copy.OutputsRawXml);
            // The copy holds the entry assembly's exact file bytes, so they travel inside the XML
            // rather than as a path.
            Assert.Equal(File.ReadAllBytes(SamplePath), copy.GetEntryAssembly());
        }

        [Fact]
        public void GetEntryAssemblyRefusesAnUnsetOrUnknownName()
        {
            var builder = new NetAssemblyRuntimeConfigBuilder();
            builder.AddAssemblyFromFile(SamplePath);
            // The unset-name check comes before the lookup. Each case has its own exact message.
            Assert.Equal("EntryAssemblyName is not set", Assert.Throws<ApplicationException>(() => builder.GetEntryAssembly()).Message);
            builder.EntryAssemblyName = "Missing";
            Assert.Equal("EntryAssembly 'Missing' is not found", Assert.Throws<ApplicationException>(() => builder.GetEntryAssembly()).Message);
        }

        [Fact]
        public void OnPremisesValuesKeepTheirTypesThroughXml()
        {
            var builder = new NetAssemblyOnPremisesConfigBuilder();
            builder.Data["int"] = 5;
            // 1.0 / 3 has no short decimal form, so it only compares equal if the double
            // round-trips exactly.
            builder.Data["double"] = 1.0 / 3;
            builder.Data["bool"] = true;
            builder.Data["text"] = "a\r\nb";
            builder.Data["none"] = null;

            var copy = new NetAssemblyOnPremisesConfigBuilder();
            copy.FromXml(builder.ToXml());

            // Each value comes back with its original type, except null, which reads back as "".
            Assert.Equal(new Dictionary<string, object> { ["int"] = 5, ["double"] = 1.0 / 3, ["bool"] = true, ["text"] = "a\r\nb", ["none"] = "" }, copy.Data);
        }

        [Fact]
        public void OnPremisesRefusesNonPrimitiveValues()
        {
            var builder = new NetAssemblyOnPremisesConfigBuilder();
            builder.Data["date"] = DateTime.Now;
            // Assigning a DateTime succeeds; the refusal only comes when ToXml is called.
            Assert.Throws<ApplicationException>(() => builder.ToXml());
        }
    }
}
