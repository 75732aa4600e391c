/*
 * Declares AIRole, four chat roles; an unset one is System.
 */
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace GarsaLor
{
    internal enum AIRole { System, User, Assistant, Tool }
}
