/*
 * Wraps a project-system property-page rule and exposes one evaluated property from it, falling
 * back to a rule built from an embedded XAML resource when the bound rule is missing or lacks the
 * property. Most constructors bind the rule through a catalog picked by context, file, item type
 * and item name, and the overloads funnel into that one. The fallback is created lazily under a
 * per-instance lock. Its XAML is parsed once and cached in a static field shared by all instances,
 * then registered on the configured project and bound with this instance's file and item values.
 * The fallback needs a configured project, so an instance built from a rule alone never gets one.
 */
using System;
using System.Collections.Immutable;
using System.Reflection;
using System.Xaml;

using ContextCatalog = System.Collections.Immutable.IImmutableDictionary<string, Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog>;

namespace LlilumApplication
{
    internal class MyCustomPropertyPage
    {
        /// <summary>
        /// Process-wide cache of the parsed rule, so later instances skip reading the resource;
        /// each instance still registers and binds its own fallback.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
        /// <summary>
        /// Per-instance lock guarding the lazy creation of fallbackRule.
        /// </summary>
        private object locker = new Object();

        private Microsoft.VisualStudio.ProjectSystem.Properties.IRule rule;
        private string file;
        private string itemType;
        private string itemName;
        private Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Stays null when there is no configured project.
        /// </summary>
        private Microsoft.VisualStudio.ProjectSystem.Properties.IRule fallbackRule;

        internal const string SchemaName = "MyCustomPropertyPage";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "Configuration";
        internal const string SomePropertyProperty = "SomeProperty";

        /// <summary>
        /// With no configured project the fallback path is closed, so SomeProperty depends on this
        /// rule alone and returns null if it is null.
        /// </summary>
        internal MyCustomPropertyPage(Microsoft.VisualStudio.ProjectSystem.Properties.IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// If catalogs has no entry for context, GetValueOrDefault yields null, GetRule returns
        /// null and Rule stays null, leaving SomeProperty to the fallback. File, item type and item
        /// name are kept for binding that fallback.
        /// </summary>
        internal MyCustomPropertyPage(
            Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject,
            ContextCatalog catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }
        
        /// <summary>
        /// File, item type and item name are copied from the rule so a later fallback binds to the
        /// same target.
        /// </summary>
        internal MyCustomPropertyPage(Microsoft.VisualStudio.ProjectSystem.Properties.IRule rule, Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject)
            : this(rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;

            this.rule = rule;

            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// For a project-file context the file becomes null, so it binds the same way as the
        /// project-scope overload.
        /// </summary>
        internal MyCustomPropertyPage(
            Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject,
            ContextCatalog catalogs,
            string context,
            Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project scope: the "Project" context with no file or item.
        /// </summary>
        internal MyCustomPropertyPage(
            Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject,
            ContextCatalog catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        #region Rule properties

        public Microsoft.VisualStudio.ProjectSystem.Properties.IRule Rule
        {
            get { return this.rule; }
        }

        internal Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty SomeProperty
        {
            get
            {
                // Covers an instance whose catalog lookup gave no rule.
                Microsoft.VisualStudio.ProjectSystem.Properties.IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                // A bound rule without this property yields null here, and the fallback is tried
                // next.
                Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty value = (Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)rule.GetProperty(SomePropertyProperty);
                if ((value == null) && (GeneratedFallbackRule != null))
                {
                    rule = GeneratedFallbackRule;
                    value = (Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)rule.GetProperty(SomePropertyProperty);
                }
                return value;
            }
        }
       
        #endregion
        private Microsoft.VisualStudio.ProjectSystem.Properties.IRule GeneratedFallbackRule
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once the rule exists, and the
                // inner test stops two threads from both registering a rule definition.
                if ((fallbackRule == null) && (configuredProject != null))
                {
                    lock(locker)
                    {
                        if (fallbackRule == null)
                        {
                            InitializeFallbackRule();
                        }
                    }
                }
                return fallbackRule;
            }
        }
        private static Microsoft.VisualStudio.ProjectSystem.Properties.IRule GetRule(
            Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog catalog,
            string file,
            string itemType,
            string itemName)
        {
            // A null catalog, such as a context missing from the dictionary, gives a null rule
            // rather than an exception.
            if (catalog == null)
            {
                return null;
            }
            // Binds by SchemaName, the same name the fallback search looks for.
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        private static string GetContextFile(Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }
        private void InitializeFallbackRule()
        {
            // Without a configured project there are no services to register or bind the rule.
            if (configuredProject == null)
            {
                return;
            }

            // Reuses the rule another instance already parsed, so the resource is read only until
            // a match is cached.
            Microsoft.Build.Framework.XamlTypes.Rule deserializedRule = MyCustomPropertyPage.deserializedFallbackRule;
            if (deserializedRule == null)
            {
                System.IO.Stream resourceStream = null;
                Assembly assembly = Assembly.GetExecutingAssembly();
                try
                {
                    resourceStream = assembly.GetManifestResourceStream("XamlRuleToCode:CustomPropertyPage.xaml");
                    Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode projectSchemaNode = (Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)XamlServices.Load(resourceStream);
                    // Scans every Rule in the loaded schema and takes the first whose name equals
                    // SchemaName ignoring case; the others are ignored.
                    foreach (object schemaObject in projectSchemaNode.GetSchemaObjects(typeof(Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        Microsoft.Build.Framework.XamlTypes.Rule rule = (Microsoft.Build.Framework.XamlTypes.Rule)schemaObject;
                        if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, MyCustomPropertyPage.SchemaName))
                        {
                            deserializedRule = rule;

                            // Set default rule name
                            deserializedRule.Name = "09a3bedd-08b5-4212-8392-21129fbd2035";
                            // The rule is renamed before caching, so all instances register and
                            // bind it under that new name. The cache is set only on a match, so a
                            // resource without one is read again on the next call.
                            MyCustomPropertyPage.deserializedFallbackRule = deserializedRule;
                            break;
                        }
                    }
                }
                finally
                {
                    // Runs even when loading or a cast throws, so the stream is always released.
                    if (resourceStream != null)
                    {
                        resourceStream.Dispose();
                    }
                }
            }
            // Registered under the same context string used for the memory-only catalog below; the
            // catalog can only bind the rule if both strings match.
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserializedRule, "FallbackRuleCodeGenerationContext");
            Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog memoryOnlyCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds by the rule's new name with this instance's file and item, so fallback values
            // come from the same target as the primary rule.
            fallbackRule = memoryOnlyCatalog.BindToContext(deserializedRule.Name, file, itemType, itemName);
        }
    }
}
