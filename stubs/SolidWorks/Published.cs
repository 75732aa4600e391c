// Stand-in for SolidWorks: the add-in contract (swpublished) and SolidWorksTools' attribute, as the add-in calls them.
using System;

namespace SolidWorks.Interop.swpublished
{
    public interface SwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorksTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public bool LoadAtStartup { get; set; }
    }
}

namespace SolidWorksTools.File
{
    // The add-in names this namespace in its using lines; nothing in it is called.
    internal static class NamespaceMarker { }
}
