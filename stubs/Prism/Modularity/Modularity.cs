// Stand-in for the namespace Prism.Modularity (Prism.Core, not served here). The apps import it
// without using any of its types; a namespace reaches a referencing assembly only with a type in
// it, so it holds this marker and nothing else.
namespace Prism.Modularity;

internal static class NamespaceMarker
{
}
