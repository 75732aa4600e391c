/*
 * Holds one bill-of-materials row as a mutable property bag, with text fields defaulting to a dash
 * placeholder, Quantity defaulting to one, and a case-insensitive dictionary of named properties
 * kept alongside a SolidWorks document reference and configuration name.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using SolidWorksTools;
using SolidWorksTools.File;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Management;

namespace GarsaLor
{
    internal sealed class BomRow
    {
        public int Item { get; set; }
        public string ItemNumber { get; set; } = "";
        /// <summary>
        /// These text fields start as a dash rather than null, so reading one before it is set
        /// yields the placeholder; ItemNumber starts empty instead.
        /// </summary>
        public string PartNumber { get; set; } = "—";
        public string Description { get; set; } = "—";
        public string Material { get; set; } = "—";
        public string Thickness { get; set; } = "—";
        public string Weight { get; set; } = "—";
        public string CostPerKg { get; set; } = "—";
        public int Quantity { get; set; } = 1;
        public string FileName { get; set; } = "—";
        public string Config { get; set; } = "—";
        public string FilePath { get; set; } = "—";
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so setting "Material" and then "MATERIAL" through
        /// the indexer overwrites the same entry.
        /// </summary>
        public Dictionary<string, string> AllProps { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int Level { get; set; }
        public bool IsAssembly { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsSheetMetal { get; set; }
        public bool IsSheetMetalBent { get; set; }

        /// <summary>
        /// Unlike the dash-defaulted text fields above, these strings start as null until assigned.
        /// </summary>
        public string PartNumberKey { get; set; }
        public string DescriptionKey { get; set; }
        public string OrigPartNumber { get; set; }
        public string OrigDescription { get; set; }
        public string OrigMaterial { get; set; }

        public ModelDoc2 Doc { get; set; }   // SW component doc
        public string CompConfig { get; set; }   // config name for this component
    }
}
