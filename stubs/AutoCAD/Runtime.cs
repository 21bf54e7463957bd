// Stand-in for AutoCAD: the Autodesk.AutoCAD.Runtime members that PointTools calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Only the global-name form exists here. AutoCAD's attribute also takes a group name and
        /// command flags.
        /// </summary>
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public class RXClass
    {
        internal RXClass(string name) { Name = name; }
        public string Name { get; }
    }
}
