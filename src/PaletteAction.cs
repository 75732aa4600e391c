using System;

namespace GarsaLor
{
    /// <summary>
    /// One tool that the command palette lists and runs. Name, Description and Keywords are searched,
    /// so they are never null; Icon is a single glyph drawn beside the name.
    /// </summary>
    public sealed class PaletteAction
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Icon { get; set; } = "•";
        public bool RequiresLicense { get; set; } = true;
        public Action Execute { get; set; }
    }
}
