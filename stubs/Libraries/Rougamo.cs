// Stand-in for Rougamo (not served by the NuGet reachable here). Its weaving is a build step that cannot be had here,
// so an attribute derived from MoAttribute only marks a method: nothing runs around it.
namespace Rougamo
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public abstract class MoAttribute : Attribute { }
}
