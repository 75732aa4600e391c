/*
 * Reads one measurement of the current selection in the active SolidWorks document and returns it
 * as a number. It creates the measure object by late binding, runs Calculate, then reads the
 * property named by the caller; a missing document, extension or measure object returns an Error
 * result.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// propertyName must name a readable property of the measure object, or InvokeMember
        /// throws.
        /// </summary>
        private object MeasureSelectionValue(string propertyName)
        {
            var app = (ISldWorks)Sw();
            var doc = app.ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo.");
            var ext = (ModelDocExtension)((IModelDoc2)doc).Extension; if (ext == null) return Error("No se pudo acceder a Extension.");
            var measure = ext.GetType().InvokeMember("CreateMeasure", BindingFlags.InvokeMethod, null, ext, new object[0]);
            if (measure == null) return Error("No se pudo crear Measure.");
            // new object[1] passes Calculate one null argument.
            measure.GetType().InvokeMember("Calculate", BindingFlags.InvokeMethod, null, measure, new object[1]);
            var value = measure.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, measure, new object[0]);
            double numeric = 0.0;
            // A null value converts to 0 and a failed conversion leaves 0.0, so both look the same
            // as a real zero.
            try { numeric = Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { }
            return Ok(new { name = propertyName, value = numeric });
        }
    }
}
