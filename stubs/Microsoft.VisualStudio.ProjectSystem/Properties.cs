// Stand-in for Visual Studio's project system (CPS): catalogs of property-page rules bound to a
// project's properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Framework.XamlTypes;

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    public interface IPropertyPagesCatalog
    {
        IRule BindToContext(string schemaName, string file, string itemType, string itemName);
    }

    public interface IRule
    {
        string File { get; }

        string ItemType { get; }

        string ItemName { get; }

        object GetProperty(string propertyName);
    }

    public interface IEvaluatedProperty
    {
        Task<string> GetEvaluatedValueAtEndAsync();
    }

    public interface IProjectPropertiesContext
    {
        bool IsProjectFile { get; }

        string File { get; }

        string ItemType { get; }

        string ItemName { get; }
    }

    internal class PropertyPagesCatalog : IPropertyPagesCatalog
    {
        private readonly IDictionary<string, string> properties;
        private readonly IList<Rule> rules;

        internal PropertyPagesCatalog(IDictionary<string, string> properties, IList<Rule> rules)
        {
            this.properties = properties;
            this.rules = rules;
        }

        public IRule BindToContext(string schemaName, string file, string itemType, string itemName)
        {
            var schema = rules.LastOrDefault(rule => StringComparer.OrdinalIgnoreCase.Equals(rule.Name, schemaName));
            // The file, item type and item name are only stored here, and values always come from
            // the project's single property table; Visual Studio reads item metadata when an item
            // is named.
            return schema == null ? null : new BoundRule(schema, properties, file, itemType, itemName);
        }
    }

    internal class BoundRule : IRule
    {
        private readonly Rule schema;
        private readonly IDictionary<string, string> properties;

        internal BoundRule(Rule schema, IDictionary<string, string> properties, string file, string itemType, string itemName)
        {
            this.schema = schema;
            this.properties = properties;
            File = file;
            ItemType = itemType;
            ItemName = itemName;
        }

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }

        public object GetProperty(string propertyName)
        {
            if (!schema.Properties.Any(property => StringComparer.OrdinalIgnoreCase.Equals(property.Name, propertyName)))
            {
                return null;
            }
            properties.TryGetValue(propertyName, out var value);
            return new EvaluatedProperty(value ?? "");
        }
    }

    internal class EvaluatedProperty : IEvaluatedProperty
    {
        private readonly string value;

        internal EvaluatedProperty(string value)
        {
            this.value = value;
        }

        public Task<string> GetEvaluatedValueAtEndAsync()
        {
            // The stored text is returned unchanged, whereas Visual Studio evaluates the value
            // with MSBuild, so $(...) references would be expanded there.
            return Task.FromResult(value);
        }
    }
}
