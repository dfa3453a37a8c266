/*
 * Checks that composing ProjectProperties over a generated project file gives pages whose
 * properties read that file's PropertyGroup values. This holds both when the page's XAML rule is
 * imported through a PropertyPageSchema item and when it is not. Each test works in its own
 * temporary directory, which Dispose removes. Compose writes the rule files and the project there
 * and builds the MEF container the same way the example host does.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Xunit;

namespace LlilumApplication.Tests
{
    public class ProjectPropertiesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh random
        /// directory and cannot see another test's files.
        /// </summary>
        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // The recursive delete removes the copied rules and every project file written during
            // the test.
            Directory.Delete(directory, true);
        }

        // Writes a project file that sets the given properties and imports the given embedded rules,
        // then composes the extension's ProjectProperties over it as the host does.
        private ProjectProperties Compose(string properties, params string[] rules)
        {
            var items = "";
            foreach (var rule in rules)
            {
                // Rules come from the extension assembly's embedded resources under the prefixed
                // name. The copy goes into the test directory because ConfiguredProject resolves
                // each Include against the project file's folder.
                using (var resource = typeof(ProjectProperties).Assembly.GetManifestResourceStream("XamlRuleToCode:" + rule))
                using (var file = File.Create(Path.Combine(directory, rule)))
                {
                    resource.CopyTo(file);
                }
                items += "<PropertyPageSchema Include=\"" + rule + "\" />";
            }
            // A random name keeps the two Compose calls in the last test from overwriting each
            // other's project file. Rule files may be copied twice, but each copy holds the same
            // content.
            var projectFile = Path.Combine(directory, Path.GetRandomFileName() + ".proj");
            // The properties text is pasted in as is, so callers pass ready-made XML elements.
            // With no rules the ItemGroup stays empty and no schema is loaded.
            File.WriteAllText(projectFile, "<Project><PropertyGroup>" + properties + "</PropertyGroup><ItemGroup>" + items + "</ItemGroup></Project>");
            var container = new CompositionContainer(new AssemblyCatalog(typeof(ProjectProperties).Assembly));
            container.ComposeExportedValue(new ConfiguredProject(projectFile));
            return container.GetExportedValue<ProjectProperties>();
        }

        [Fact]
        public async Task LlilumDebuggerReadsTheProjectThroughItsRule()
        {
            var debugger = await Compose(
                "<LlilumGdbPath>/opt/gdb</LlilumGdbPath><LlilumGdbServerOption>openocd</LlilumGdbServerOption><LlilumDeployTool>copytodrive</LlilumDeployTool>",
                "LlilumDebugger.xaml").GetLlilumDebuggerPropertiesAsync();

            Assert.NotNull(debugger.Rule);
            Assert.Equal("/opt/gdb", await debugger.LlilumGdbPath.GetEvaluatedValueAtEndAsync());
            Assert.Equal(LlilumDebugger.LlilumGdbServerOptionValues.openocd, await debugger.LlilumGdbServerOption.GetEvaluatedValueAtEndAsync());
            Assert.Equal(LlilumDebugger.LlilumDeployToolValues.copytodrive, await debugger.LlilumDeployTool.GetEvaluatedValueAtEndAsync());
            // LlilumDriveToCopyTo is not set in the project, so its value comes back as an empty
            // string rather than null.
            Assert.Equal("", await debugger.LlilumDriveToCopyTo.GetEvaluatedValueAtEndAsync());
        }

        [Fact]
        public async Task LlilumDebuggerFallsBackToTheEmbeddedRule()
        {
            var debugger = await Compose("<LlilumOpenOcdArgs>-f board.cfg</LlilumOpenOcdArgs><LlilumDeployTool>nodeploy</LlilumDeployTool>")
                .GetLlilumDebuggerPropertiesAsync();

            // Without a PropertyPageSchema item the catalog has no LlilumDebugger rule, so Rule is
            // null, yet the values are still read from the project's properties.
            Assert.Null(debugger.Rule);
            Assert.Equal("-f board.cfg", await debugger.LlilumOpenOcdArgs.GetEvaluatedValueAtEndAsync());
            Assert.Equal(LlilumDebugger.LlilumDeployToolValues.nodeploy, await debugger.LlilumDeployTool.GetEvaluatedValueAtEndAsync());
        }

        [Fact]
        public async Task SomePropertyIsReadThroughTheProjectsRuleOrTheFallback()
        {
            // Both projects live in the same directory: one imports the rule and one does not, and
            // each reads its own SomeProperty value.
            var imported = await Compose("<SomeProperty>imported</SomeProperty>", "CustomPropertyPage.xaml").GetMyCustomPropertyPagePropertiesAsync();
            var fallback = await Compose("<SomeProperty>fallback</SomeProperty>").GetMyCustomPropertyPagePropertiesAsync();

            Assert.NotNull(imported.Rule);
            Assert.Equal("imported", await imported.SomeProperty.GetEvaluatedValueAtEndAsync());
            Assert.Null(fallback.Rule);
            Assert.Equal("fallback", await fallback.SomeProperty.GetEvaluatedValueAtEndAsync());
        }
    }
}
