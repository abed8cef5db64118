// Stand-in for AOPMethodsCommon (not served by the NuGet reachable here). Its source generator and template.txt
// cannot be had, so [AutoMethods] only marks a class: no method is generated from it.
namespace AOPMethodsCommon
{
    public enum TemplateMethod
    {
        CustomTemplateFile,
        CustomTaskMoAsyncExceptionSyn
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AutoMethodsAttribute : Attribute
    {
        public TemplateMethod template;

        public string CustomTemplateFileName { get; set; }
    }
}
