// Stand-in for Jotunn's extension methods (Jotunn is not available here): the plug-in imports the namespace but calls
// none of them, so only the namespace is kept.
namespace Jotunn.Extensions;

public static class GameObjectExtension
{
}
