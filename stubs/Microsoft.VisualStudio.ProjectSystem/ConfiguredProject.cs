// Stand-in for Visual Studio's project system (CPS): a configured project read from an MSBuild
// project file. Its properties are the PropertyGroup elements' values (the last one wins; conditions
// are not evaluated); its "Project" catalog holds the rules of the files its PropertyPageSchema items name.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xaml;
using System.Xml.Linq;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace Microsoft.VisualStudio.ProjectSystem
{
    public class ConfiguredProject
    {
        public ConfiguredProject(string projectFile)
        {
            var project = XDocument.Load(projectFile).Root;
            var directory = Path.GetDirectoryName(Path.GetFullPath(projectFile));
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in project.Elements().Where(e => e.Name.LocalName == "PropertyGroup").SelectMany(group => group.Elements()))
            {
                properties[property.Name.LocalName] = property.Value;
            }
            var rules = project.Descendants().Where(e => e.Name.LocalName == "PropertyPageSchema")
                .Select(item => (IProjectSchemaNode)XamlServices.Load(Path.Combine(directory, item.Attribute("Include").Value)))
                .SelectMany(schema => schema.GetSchemaObjects(typeof(Rule)).Cast<Rule>());
            Services = new ConfiguredProjectServices(properties, rules.ToList());
        }

        public ConfiguredProjectServices Services { get; }
    }

    public class ConfiguredProjectServices
    {
        internal ConfiguredProjectServices(IDictionary<string, string> properties, IList<Rule> projectRules)
        {
            AdditionalRuleDefinitions = new AdditionalRuleDefinitionsService();
            PropertyPagesCatalog = new PropertyPagesCatalogProvider(properties, projectRules, AdditionalRuleDefinitions);
        }

        public AdditionalRuleDefinitionsService AdditionalRuleDefinitions { get; }

        public PropertyPagesCatalogProvider PropertyPagesCatalog { get; }
    }

    public class AdditionalRuleDefinitionsService
    {
        internal readonly Dictionary<string, List<Rule>> RulesByContext = new Dictionary<string, List<Rule>>();

        public void AddRuleDefinition(Rule rule, string context)
        {
            if (!RulesByContext.TryGetValue(context, out var rules))
            {
                RulesByContext[context] = rules = new List<Rule>();
            }
            rules.Add(rule);
        }
    }

    public class PropertyPagesCatalogProvider
    {
        private readonly IDictionary<string, string> properties;
        private readonly IList<Rule> projectRules;
        private readonly AdditionalRuleDefinitionsService additionalRules;

        internal PropertyPagesCatalogProvider(IDictionary<string, string> properties, IList<Rule> projectRules, AdditionalRuleDefinitionsService additionalRules)
        {
            this.properties = properties;
            this.projectRules = projectRules;
            this.additionalRules = additionalRules;
        }

        /// <summary>
        /// Only a "Project" entry is built, and it is rebuilt on each call; Visual Studio's
        /// provider also returns catalogs for other contexts, such as File and BrowseObject.
        /// </summary>
        public Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetCatalogsAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = ImmutableDictionary<string, IPropertyPagesCatalog>.Empty
                .Add("Project", new PropertyPagesCatalog(properties, projectRules));
            return Task.FromResult(catalogs);
        }

        public IPropertyPagesCatalog GetMemoryOnlyCatalog(string context)
        {
            additionalRules.RulesByContext.TryGetValue(context, out var rules);
            return new PropertyPagesCatalog(properties, rules ?? new List<Rule>());
        }
    }
}
