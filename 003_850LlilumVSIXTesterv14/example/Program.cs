/*
 * Runs as a console host over one project file. The ConfiguredProject has to be registered in the
 * container before ProjectProperties is requested, because that export's constructor imports it.
 * Both pages are fetched by blocking on their tasks. Each page is printed by reflecting over its
 * non-public IEvaluatedProperty properties.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using LlilumApplication;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace LlilumExample
{
    // Does the host's part: makes a configured project from an MSBuild project file, composes the
    // extension's ProjectProperties with MEF, and prints the values of each property page.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any other argument count prints usage and exits with code 2, while a completed run
            // returns 0.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LlilumExample <MSBuild project file>");
                return 2;
            }
            var container = new CompositionContainer(new AssemblyCatalog(typeof(ProjectProperties).Assembly));
            // This supplies the single ConfiguredProject that the importing constructor of
            // ProjectProperties needs; without it, GetExportedValue could not satisfy that import
            // and composition would fail.
            container.ComposeExportedValue(new ConfiguredProject(args[0]));
            var projectProperties = container.GetExportedValue<ProjectProperties>();
            // Result blocks the console thread until the catalogs have been read and the page has
            // been built.
            var debugger = projectProperties.GetLlilumDebuggerPropertiesAsync().Result;
            Print(LlilumDebugger.SchemaName, debugger.Rule, debugger);
            var customPage = projectProperties.GetMyCustomPropertyPagePropertiesAsync().Result;
            Print(MyCustomPropertyPage.SchemaName, customPage.Rule, customPage);
            return 0;
        }

        private static void Print(string schemaName, IRule rule, object page)
        {
            Console.WriteLine("{0}: values from the {1}", schemaName, rule != null ? "project's rule" : "fallback rule");
            // Only non-public instance properties of type IEvaluatedProperty are listed, so public
            // members and properties of other types are skipped; reflection does not promise any
            // particular order.
            var properties = page.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(property => property.PropertyType == typeof(IEvaluatedProperty));
            foreach (var property in properties)
            {
                var value = (IEvaluatedProperty)property.GetValue(page);
                Console.WriteLine("  {0} = {1}", property.Name, value.GetEvaluatedValueAtEndAsync().Result);
            }
        }
    }
}
