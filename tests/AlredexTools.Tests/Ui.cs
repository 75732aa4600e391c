using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace AlredexTools.Tests
{
    /// <summary>Drives a form's own handlers and reads its state, as a click in the window would.</summary>
    internal static class Ui
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Members | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == method && m.GetParameters().Length == args.Length)
                    {
                        try { return m.Invoke(target is Type ? null : target, args); }
                        catch (TargetInvocationException ex) { throw ex.InnerException; }
                    }
                }
            }
            throw new MissingMethodException(type.Name, method);
        }

        public static T Get<T>(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Members | BindingFlags.DeclaredOnly);
                if (f != null) return (T)f.GetValue(target);
                PropertyInfo p = t.GetProperty(field, Members | BindingFlags.DeclaredOnly);
                if (p != null) return (T)p.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>The values of one property across a list of the form's private row objects.</summary>
        public static object[] Column(System.Collections.IEnumerable rows, string property)
        {
            var values = new System.Collections.Generic.List<object>();
            foreach (object row in rows) values.Add(Get<object>(row, property));
            return values.ToArray();
        }

        /// <summary>
        /// Answers the next modal dialog whose type name contains the given text, or whose title is that
        /// text, as the user would: a timer running inside the dialog's modal loop does what the user does
        /// there and, unless the answer is None (the action closes it), closes it with the answer.
        /// </summary>
        public static void AnswerNextDialog(string typeName, DialogResult answer, Action<Form> act = null)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open.Text != typeName && open.GetType().Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    timer.Dispose();
                    act?.Invoke(open);
                    if (answer != DialogResult.None) open.DialogResult = answer;
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>Every control under the given one, depth first.</summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static void Click(object form, string handler) => Call(form, handler, form, EventArgs.Empty);

        /// <summary>Runs the message loop until the condition holds (work posted with BeginInvoke runs there).</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met");
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }
    }
}
