// Stand-in for Visual Studio's project system (CPS): the code only names this namespace in a using.
// A namespace with no type leaves no trace in an assembly, so the projects that use it compile this file.
namespace Microsoft.VisualStudio.ProjectSystem.Designers
{
}
