/*
 * MEF export that keeps the ConfiguredProject injected through its constructor. On every call it
 * awaits the project's property-page catalogs afresh and passes the project and those catalogs to
 * a new LlilumDebugger or MyCustomPropertyPage, so nothing is cached between calls.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;

namespace LlilumApplication
{
    [Export]
    internal class ProjectProperties
    {
        private readonly ConfiguredProject configuredProject;

        [ImportingConstructor]
        public ProjectProperties(ConfiguredProject configuredProject)
        {
            this.configuredProject = configuredProject;
        }

        public async Task<LlilumDebugger> GetLlilumDebuggerPropertiesAsync()
        {
            var catalogs = await configuredProject.Services.PropertyPagesCatalog.GetCatalogsAsync();
            return new LlilumDebugger(configuredProject, catalogs);
        }

        public async Task<MyCustomPropertyPage> GetMyCustomPropertyPagePropertiesAsync()
        {
            var catalogs = await configuredProject.Services.PropertyPagesCatalog.GetCatalogsAsync();
            return new MyCustomPropertyPage(configuredProject, catalogs);
        }
    }
}
