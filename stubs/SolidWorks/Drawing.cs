// Stand-in for SolidWorks: drawings. A drawing keeps its sheets and their views in the model file
// ("sheets"); a view records the model it shows, its orientation, its centre on the sheet and its scale.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public sealed partial class DrawingDocument
    {
        internal static readonly string[] StandardViewNames = { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom", "*Isometric", "*Trimetric", "*Dimetric" };

        internal SheetData CurrentSheetData
        {
            get
            {
                if (File.Sheets.Count == 0) File.Sheets.Add(new SheetData());
                return File.Sheets.FirstOrDefault(s => s.Name == File.CurrentSheet) ?? File.Sheets[0];
            }
        }

        public object GetSheetNames() => File.Sheets.Select(s => s.Name).ToArray();

        public bool ActivateSheet(string name)
        {
            var sheet = File.Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (sheet == null) return false;
            File.CurrentSheet = sheet.Name;
            return true;
        }

        public object GetCurrentSheet() => new SheetImpl(this, CurrentSheetData);

        /// <summary>The sheet comes first, as in SolidWorks; GetNextView then walks the sheet's drawing views.</summary>
        public object GetFirstView() => new ViewImpl(this, CurrentSheetData, -1);

        public object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch) =>
            InsertModelAnnotations4(source, types, allViews, duplicateDims, hiddenFeatureDims, usePlacementInSketch, false, false);

        /// <summary>
        /// Imports the model dimensions into the views of the current sheet: those marked for drawings when
        /// the types ask for them (32768), the others when they ask for unmarked ones (524288). Each view
        /// gets the dimensions of the model it shows, so a dimension can land in several views.
        /// </summary>
        public object InsertModelAnnotations4(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch, bool hiddenSketchDims, bool hiddenAnnotations)
        {
            const int markedForDrawing = 32768, notMarkedForDrawing = 524288;
            var added = new List<object>();
            var sheet = CurrentSheetData;
            for (int i = 0; i < sheet.Views.Count; i++)
            {
                var view = new ViewImpl(this, sheet, i);
                var model = App.Load(view.GetReferencedModelName());
                if (model == null) continue;
                foreach (var dim in model.File.Dimensions)
                {
                    bool wanted = dim.MarkedForDrawing ? (types & markedForDrawing) != 0 : (types & notMarkedForDrawing) != 0;
                    if (!wanted || view.Data.Dimensions.Any(d => d.Name == dim.Name)) continue;
                    view.Data.Dimensions.Add(new ViewDimensionData { Name = dim.Name, Value = dim.Value });
                    added.Add(dim.Name);
                }
            }
            if (added.Count > 0) Dirty = true;
            return added.ToArray();
        }

        /// <summary>Adds a view of a saved model in one of its standard orientations, at the sheet's scale.</summary>
        public View CreateDrawViewFromModelView3(string modelName, string viewName, double locX, double locY, double locZ)
        {
            if (string.IsNullOrWhiteSpace(modelName) || !System.IO.File.Exists(modelName)) return null;
            if (!StandardViewNames.Contains(viewName, StringComparer.OrdinalIgnoreCase)) return null;
            var sheet = CurrentSheetData;
            int number = File.Sheets.Sum(s => s.Views.Count) + 1;
            var model = App.Load(modelName);
            sheet.Views.Add(new ViewData
            {
                Name = "Drawing View" + number,
                Model = System.IO.Path.GetFullPath(modelName),
                Configuration = model?.File.ActiveConfiguration ?? "",
                Orientation = viewName,
                X = locX,
                Y = locY
            });
            Dirty = true;
            return new ViewImpl(this, sheet, sheet.Views.Count - 1);
        }
    }

    public sealed partial class SheetImpl : Sheet
    {
        private readonly DrawingDocument _doc;
        internal SheetImpl(DrawingDocument doc, SheetData data)
        {
            _doc = doc;
            Data = data;
        }

        internal SheetData Data { get; }
        public string GetName() => Data.Name;
        public string GetTemplateName() => Data.Template ?? "";

        /// <summary>Paper size, template, scale numerator and denominator, first angle, width, height, same custom properties.</summary>
        public object GetProperties() => new double[] { 0, 0, Data.Scale[0], Data.Scale[1], 0, Data.Width, Data.Height, 1 };

        public bool SetProperties(double paperSize, double template, double scale1, double scale2, double firstAngle, double width, double height, double sameCustomProps)
        {
            if (scale1 <= 0 || scale2 <= 0) return false;
            Data.Scale = new[] { scale1, scale2 };
            if (width > 0.01 && height > 0.01) { Data.Width = width; Data.Height = height; }
            _doc.Dirty = true;
            return true;
        }
    }

    /// <summary>A drawing view; index -1 is the sheet itself, as the first view of a sheet is in SolidWorks.</summary>
    public sealed partial class ViewImpl : View
    {
        private readonly DrawingDocument _doc;
        private readonly SheetData _sheet;
        private readonly int _index;

        internal ViewImpl(DrawingDocument doc, SheetData sheet, int index)
        {
            _doc = doc;
            _sheet = sheet;
            _index = index;
        }

        internal ViewData Data => _index >= 0 ? _sheet.Views[_index] : null;

        public string Name
        {
            get => Data?.Name ?? _sheet.Name;
            set { if (Data != null) Data.Name = value; else _sheet.Name = value; }
        }

        public object GetNextView() => _index + 1 < _sheet.Views.Count ? new ViewImpl(_doc, _sheet, _index + 1) : null;
        /// <summary>The model's full path; a view stores it relative to the drawing's folder.</summary>
        public string GetReferencedModelName()
        {
            if (Data == null) return "";
            if (System.IO.Path.IsPathRooted(Data.Model) || string.IsNullOrEmpty(_doc.GetPathName())) return Data.Model;
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_doc.GetPathName()), Data.Model));
        }
        public string GetOrientationName() => Data?.Orientation ?? "";

        public string ReferencedConfiguration
        {
            get => Data?.Configuration ?? "";
            set { if (Data != null) Data.Configuration = value; }
        }

        private double[] Ratio => Data?.Scale ?? _sheet.Scale;

        public object ScaleRatio
        {
            get => Ratio.ToArray();
            set
            {
                if (!(value is double[] ratio) || ratio.Length < 2) return;
                if (Data != null) Data.Scale = ratio.ToArray(); else _sheet.Scale = ratio.ToArray();
                _doc.Dirty = true;
            }
        }

        public double ScaleDecimal
        {
            get => Ratio[1] == 0 ? 0 : Ratio[0] / Ratio[1];
            set => ScaleRatio = new[] { value, 1.0 };
        }

        public object Position
        {
            get => Data == null ? new[] { _sheet.Width / 2, _sheet.Height / 2 } : new[] { Data.X, Data.Y };
            set
            {
                if (Data == null || !(value is double[] xy) || xy.Length < 2) return;
                Data.X = xy[0];
                Data.Y = xy[1];
                _doc.Dirty = true;
            }
        }

        public DisplayDimension GetFirstDisplayDimension5() =>
            Data != null && Data.Dimensions.Count > 0 ? new DisplayDimensionImpl(this, Data, 0) : null;

        /// <summary>1 when the view follows the sheet's scale; setting 1 drops the view's own scale.</summary>
        public int UseSheetScale
        {
            get => Data == null || Data.Scale == null ? 1 : 0;
            set { if (Data != null && value != 0) Data.Scale = null; }
        }
    }

    /// <summary>A model dimension shown in a drawing view.</summary>
    public sealed partial class DisplayDimensionImpl : DisplayDimension, Dimension, Annotation
    {
        private readonly ViewImpl _view;
        private readonly ViewData _data;
        private readonly int _index;

        internal DisplayDimensionImpl(ViewImpl view, ViewData data, int index)
        {
            _view = view;
            _data = data;
            _index = index;
        }

        private ViewDimensionData Item => _data.Dimensions[_index];

        /// <summary>The value in millimetres for the main text (0); the other texts are empty.</summary>
        public string GetText(int whichText) =>
            whichText == 0 ? (Item.Value * 1000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        public string GetLinkedText() => "";
        public string GetLowerText() => "";
        public bool SetUnits(bool useDoc, int uType, int fractBase, int fractDenom, bool roundToFraction) => true;
        public bool IsHoleCallout() => false;
        public object GetNext5() => _index + 1 < _data.Dimensions.Count ? new DisplayDimensionImpl(_view, _data, _index + 1) : null;
        public string GetNameForSelection() => Item.Name + "@" + _view.Name;
        public Dimension GetDimension2(int index) => this;
        public object GetAnnotation() => this;

        public string Name { get => Item.Name.Split('@')[0]; set { } }
        public string FullName => Item.Name;
        public double SystemValue { get => Item.Value; set => Item.Value = value; }

        public int Visible
        {
            get => (int)(Item.Hidden ? swAnnotationVisibilityState_e.swAnnotationHidden : swAnnotationVisibilityState_e.swAnnotationVisible);
            set => Item.Hidden = value == (int)swAnnotationVisibilityState_e.swAnnotationHidden;
        }
    }

    public sealed partial class ExportPdfDataImpl : ExportPdfData
    {
        public bool ExportAs3D { get; set; }
        /// <summary>The sheets named for the export; empty means the current sheet.</summary>
        internal List<string> SheetNames { get; } = new List<string>();

        public bool SetSheets(int which, object sheets)
        {
            SheetNames.Clear();
            foreach (object item in sheets as object[] ?? new object[0])
            {
                object sheet = item is System.Runtime.InteropServices.DispatchWrapper wrapper ? wrapper.WrappedObject : item;
                if (sheet is Sheet named) SheetNames.Add(named.GetName());
            }
            return true;
        }
    }

    /// <summary>MBD 3D PDF publishing is a licensed SolidWorks product; the stand-in has no licence for it.</summary>
    public sealed partial class MBD3DPdfDataImpl : MBD3DPdfData
    {
        public string FilePath { get; set; }
        public string ThemeName { get; set; }
        public bool ViewPdfAfterSaving { get; set; }
        public bool SetStandardViews(object views) => true;
    }
}
