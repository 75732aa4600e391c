/*
 * Two handlers with the standard (sender, EventArgs) signature ignore their arguments and each
 * pass the editor field to the same dha call, reached through jyh.jyb.jxy.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        private sealed partial class zy
        {
            internal void jyk(object s, EventArgs e)
            {
                jyh.jyb.jxy.dha(editor);
            }

            internal void jyl(object s, EventArgs e)
            {
                jyh.jyb.jxy.dha(editor);
            }
        }
    }
}
