/*
 * Gives typed access to the properties of the project-system rule schema named LlilumDebugger,
 * such as tool paths, command arguments and deploy options. Each constructor ends up holding an
 * IRule bound to a file, item type and item name. That rule is either passed in or obtained from a
 * property-pages catalog chosen by context name. Every property getter reads from that bound rule,
 * and when the rule or the property is missing it reads from a fallback rule instead. The fallback
 * rule is parsed from a XAML resource embedded in the assembly, cached in a static field,
 * registered with the configured project and bound on first use in a memory-only catalog. It can
 * only be produced when a ConfiguredProject was supplied.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Designers;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using XamlTypes = Microsoft.Build.Framework.XamlTypes;


namespace LlilumApplication
{
    /// <summary>
    /// Instances store no property values; each getter asks the rule again on every call.
    /// </summary>
    internal class LlilumDebugger
    {
        /// <summary>
        /// Shared by every instance: the Rule parsed from the embedded XAML and already renamed, so
        /// later fallback initializations skip loading and parsing the resource. Stays null if the
        /// resource held no rule named LlilumDebugger, and then the next initialization parses
        /// again.
        /// </summary>
        private static Rule deserializedFallbackRule;
        /// <summary>
        /// Rule name passed to BindToContext by GetRule, and matched, ignoring case, against the
        /// rule names found in the embedded XAML.
        /// </summary>
        internal const string SchemaName = "LlilumDebugger";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = null;
        /// <summary>
        /// Each *Property constant is the exact name handed to IRule.GetProperty by the getter of
        /// the same name, so it must match a property name in the schema for that getter to return
        /// anything but null.
        /// </summary>
        internal const string LlilumDebuggerCommandProperty = "LlilumDebuggerCommand";
        internal const string LlilumDebuggerCommandArgumentsProperty = "LlilumDebuggerCommandArguments";
        internal const string LlilumDebuggerSolutionDirectoryProperty = "LlilumDebuggerSolutionDirectory";
        internal const string LlilumDebuggerOutputNameProperty = "LlilumDebuggerOutputName";
        internal const string LlilumSDKPathProperty = "LlilumSDKPath";
        internal const string LlilumOutputBinProperty = "LlilumOutputBin";
        internal const string LlilumDebuggerWorkingDirectoryProperty = "LlilumDebuggerWorkingDirectory";
        internal const string LlilumDebuggerDebuggerAttachProperty = "LlilumDebuggerDebuggerAttach";
        internal const string LlilumPyOcdPathProperty = "LlilumPyOcdPath";
        internal const string LlilumPyOcdArgsProperty = "LlilumPyOcdArgs";
        internal const string LlilumOpenOcdPathProperty = "LlilumOpenOcdPath";
        internal const string LlilumOpenOcdArgsProperty = "LlilumOpenOcdArgs";
        internal const string LlilumFlashToolPathProperty = "LlilumFlashToolPath";
        internal const string LlilumFlashToolArgsProperty = "LlilumFlashToolArgs";
        internal const string LlilumSTLinkUtilityPathProperty = "LlilumSTLinkUtilityPath";
        internal const string LlilumSTLinkUtilityConnectArgsProperty = "LlilumSTLinkUtilityConnectArgs";
        internal const string LlilumSTLinkUtilityEraseArgsProperty = "LlilumSTLinkUtilityEraseArgs";
        internal const string LlilumSTLinkUtilityProgramArgsProperty = "LlilumSTLinkUtilityProgramArgs";
        internal const string LlilumGdbPathProperty = "LlilumGdbPath";
        internal const string LlilumGdbArgsProperty = "LlilumGdbArgs";
        internal const string LlilumDriveToCopyToProperty = "LlilumDriveToCopyTo";
        internal const string LlilumGdbServerOptionProperty = "LlilumGdbServerOption";
        internal const string LlilumDeployToolProperty = "LlilumDeployTool";
        /// <summary>
        /// Main rule, bound from the caller's catalog or passed in; null when no catalog exists for
        /// the context, and then every getter goes straight to the fallback rule.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// Per-instance lock object that guards the one-time creation of fallbackRule.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// file, itemType and itemName form the binding context reused when the fallback rule is
        /// bound, so the fallback reads from the same file and item as the main rule.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Null only after the IRule-only constructor; in that case GeneratedFallbackRule stays
        /// null and getters see only the main rule.
        /// </summary>
        private ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Per-instance fallback rule bound in the memory-only catalog; created lazily by
        /// GeneratedFallbackRule and never reset once set.
        /// </summary>
        private IRule fallbackRule;
        /// <summary>
        /// Holds string constants for the gdb server choice; the private constructor means the type
        /// has no instances and only groups the constants.
        /// </summary>
        internal class LlilumGdbServerOptionValues
        {
            internal const string pyocd = "pyocd";
            internal const string openocd = "openocd";

            private LlilumGdbServerOptionValues()
            {
            }
        }

        /// <summary>
        /// Holds string constants for the deploy tool choice, grouped the same way as
        /// LlilumGdbServerOptionValues.
        /// </summary>
        internal class LlilumDeployToolValues
        {
            internal const string pyocdflashtool = "pyocdflashtool";
            internal const string stlinkutility = "stlinkutility";
            internal const string copytodrive = "copytodrive";
            internal const string gdbloadcommand = "gdbloadcommand";
            internal const string nodeploy = "nodeploy";

            private LlilumDeployToolValues()
            {
            }
        }

        /// <summary>
        /// Stores the rule as given, with no null check; configuredProject stays null, so this
        /// instance can never produce a fallback rule.
        /// </summary>
        internal LlilumDebugger(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// Looks up the catalog registered under the context name, then binds the LlilumDebugger
        /// schema to the given file and item; a missing catalog gives a null main rule rather than
        /// an error.
        /// </summary>
        internal LlilumDebugger(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // This check runs only after the chained constructor has already bound the rule,
            // because a this(...) initializer executes before the constructor body.
            if (configuredProject == null) {
                throw new ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            // Kept together with the binding context so InitializeFallbackRule can later bind the
            // fallback rule to the same file and item.
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Wraps an existing bound rule and takes its file, item type and item name as the binding
        /// context for any fallback rule.
        /// </summary>
        internal LlilumDebugger(IRule rule, ConfiguredProject configuredProject) : this(rule)
        {
            // The null checks come after this(rule) has stored the rule, but they still throw
            // before any member of the rule is read.
            if (rule == null) {
                throw new ArgumentNullException("rule");
            }
            if (configuredProject == null) {
                throw new ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.rule = rule;
            // Copying the context from the rule keeps the fallback binding in step with the rule
            // the caller supplied.
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Derives the binding context from a properties context: a project-file context yields a
        /// null file through GetContextFile, while item type and item name are passed through
        /// unchanged.
        /// </summary>
        internal LlilumDebugger(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project-level view: uses the catalog stored under the key Project and binds with a null
        /// file, item type and item name.
        /// </summary>
        internal LlilumDebugger(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        /// <summary>
        /// Exposes only the main bound rule; it can be null and never returns the fallback.
        /// </summary>
        public IRule Rule
        {
            get { return rule; }
        }

        /// <summary>
        /// Lookup order shared by every getter below: use the main rule, or the fallback when there
        /// is no main rule; return null when neither exists; if the chosen rule has no such
        /// property, ask the fallback once more.
        /// </summary>
        internal IEvaluatedProperty LlilumDebuggerCommand
        {
            get
            {
                // Local copy, so switching to the fallback inside the getter leaves the field
                // untouched.
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                // The explicit cast throws InvalidCastException if GetProperty returns an object
                // that is not an IEvaluatedProperty; a null result passes through the cast as
                // null.
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerCommandProperty);
                // Example: the main rule lacks LlilumDebuggerCommand and a ConfiguredProject was
                // given, so the fallback is created here if needed and asked instead; with no
                // ConfiguredProject, the null from the main rule is returned as is.
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerCommandProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order as LlilumDebuggerCommand, keyed by
        /// LlilumDebuggerCommandArgumentsProperty.
        /// </summary>
        internal IEvaluatedProperty LlilumDebuggerCommandArguments
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerCommandArgumentsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerCommandArgumentsProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumDebuggerSolutionDirectoryProperty.
        /// </summary>
        internal IEvaluatedProperty LlilumDebuggerSolutionDirectory
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerSolutionDirectoryProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerSolutionDirectoryProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumDebuggerOutputName
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerOutputNameProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerOutputNameProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumSDKPathProperty; the result is the evaluated property
        /// object, not a checked path.
        /// </summary>
        internal IEvaluatedProperty LlilumSDKPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumSDKPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumSDKPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumOutputBin
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumOutputBinProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumOutputBinProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumDebuggerWorkingDirectoryProperty.
        /// </summary>
        internal IEvaluatedProperty LlilumDebuggerWorkingDirectory
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerWorkingDirectoryProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerWorkingDirectoryProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumDebuggerDebuggerAttachProperty; any conversion of its
        /// value is left to the caller.
        /// </summary>
        internal IEvaluatedProperty LlilumDebuggerDebuggerAttach
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerDebuggerAttachProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDebuggerDebuggerAttachProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Paths and arguments for each tool are read through separate getters, each with the same
        /// main-then-fallback order.
        /// </summary>
        internal IEvaluatedProperty LlilumPyOcdPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumPyOcdPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumPyOcdPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumPyOcdArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumPyOcdArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumPyOcdArgsProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumOpenOcdPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumOpenOcdPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumOpenOcdPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumOpenOcdArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumOpenOcdArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumOpenOcdArgsProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumFlashToolPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumFlashToolPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumFlashToolPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumFlashToolArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumFlashToolArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumFlashToolArgsProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// The ST-Link utility has separate connect, erase and program argument properties, each
        /// read on its own.
        /// </summary>
        internal IEvaluatedProperty LlilumSTLinkUtilityPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumSTLinkUtilityConnectArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityConnectArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityConnectArgsProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumSTLinkUtilityEraseArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityEraseArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityEraseArgsProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumSTLinkUtilityProgramArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityProgramArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumSTLinkUtilityProgramArgsProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumGdbPathProperty.
        /// </summary>
        internal IEvaluatedProperty LlilumGdbPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbPathProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbPathProperty);
                }
                return result;
            }
        }

        internal IEvaluatedProperty LlilumGdbArgs
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbArgsProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbArgsProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Same lookup order, keyed by LlilumDriveToCopyToProperty.
        /// </summary>
        internal IEvaluatedProperty LlilumDriveToCopyTo
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDriveToCopyToProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDriveToCopyToProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the gdb server selection; string constants to compare its value against are
        /// grouped in LlilumGdbServerOptionValues.
        /// </summary>
        internal IEvaluatedProperty LlilumGdbServerOption
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbServerOptionProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumGdbServerOptionProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the deploy tool selection; string constants to compare its value against are
        /// grouped in LlilumDeployToolValues.
        /// </summary>
        internal IEvaluatedProperty LlilumDeployTool
        {
            get
            {
                var rule = this.rule;
                if (rule == null) {
                    rule = GeneratedFallbackRule;
                }
                if (rule == null) {
                    return null;
                }
                var result = (IEvaluatedProperty)rule.GetProperty(LlilumDeployToolProperty);
                if (result == null && GeneratedFallbackRule != null) {
                    rule = GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(LlilumDeployToolProperty);
                }
                return result;
            }
        }

        /// <summary>
        /// Creates the fallback lazily with double-checked locking: the unlocked check skips the
        /// lock once the rule exists, and the check inside the lock keeps two threads that both saw
        /// null from initializing twice.
        /// </summary>
        IRule GeneratedFallbackRule
        {
            get
            {
                // With no ConfiguredProject there is nothing to register the rule with, so this
                // returns null on every call.
                if (fallbackRule == null && configuredProject != null) {
                    lock (locker) {
                        if (fallbackRule == null) {
                            InitializeFallbackRule();
                        }
                    }
                }
                // If InitializeFallbackRule throws, fallbackRule stays null and the next access
                // tries again.
                return fallbackRule;
            }
        }

        /// <summary>
        /// Returns null when no catalog exists for the requested context, and the constructors keep
        /// that as a null main rule.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null) {
                return null;
            }
            return catalog.BindToContext(LlilumDebugger.SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Maps a properties context to the file argument used for binding: null for the project
        /// file itself, otherwise the context's file.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile) {
                return null;
            }
            return propertiesContext.File;
        }

        /// <summary>
        /// Registers the LlilumDebugger rule definition from the embedded XAML with the project
        /// under the context FallbackRuleCodeGenerationContext, then binds it from that context's
        /// memory-only catalog to this instance's file and item. GeneratedFallbackRule calls this
        /// under its lock.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (configuredProject == null) {
                return;
            }
            // Reuses the static cached rule if any instance has already parsed the resource.
            var rule = deserializedFallbackRule;
            if (rule == null) {
                Stream xamlStream = null;
                var assembly = Assembly.GetExecutingAssembly();
                try {
                    // Loads the manifest resource by its embedded name; XamlServices.Load then
                    // builds the schema object graph from the stream.
                    xamlStream = assembly.GetManifestResourceStream("XamlRuleToCode:LlilumDebugger.xaml");
                    var schema = (XamlTypes.IProjectSchemaNode)System.Xaml.XamlServices.Load(xamlStream);
                    // Walks the Rule objects in the schema and stops at the first whose name
                    // matches SchemaName, ignoring case; later matches are never looked at.
                    var enumerator = schema.GetSchemaObjects(typeof(XamlTypes.Rule)).GetEnumerator();
                    while (rule == null && enumerator.MoveNext()) {
                        var potentialRule = (XamlTypes.Rule)enumerator.Current;
                        if (StringComparer.OrdinalIgnoreCase.Equals(potentialRule.Name, LlilumDebugger.SchemaName)) {
                            rule = potentialRule;
                            // The rule is renamed before it is cached and registered, and the
                            // final BindToContext looks it up by this new name, so the two must
                            // stay in step.
                            rule.Name = "240bbc1c-7943-4e6c-82d6-f294e57c89c1";
                            // Cached only on a match, so a resource with no matching rule is
                            // parsed again on the next initialization.
                            deserializedFallbackRule = rule;
                        }
                    }
                } finally {
                    // The finally disposes the stream even when parsing throws; the null check
                    // covers a resource that failed to load.
                    if (xamlStream != null) {
                        xamlStream.Dispose();
                    }
                }
            }
            // Registration comes before the catalog for the same context string is fetched, so the
            // bind that follows can find the rule by its name.
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            // Memory-only catalog keyed by the same context string used in the registration above.
            var catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds by the renamed rule name with this instance's file, item type and item name,
            // giving the fallback the same binding context as the main rule.
            fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
    }
}
