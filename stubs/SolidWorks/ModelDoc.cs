// Stand-in for SolidWorks' documents (SolidWorks.Interop.sldworks): views, features, bodies, selections and custom properties held in lists.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class IModelDoc2
    {
        internal readonly List<ModelView> Views = new List<ModelView>();
        public readonly List<Feature> Features = new List<Feature>();
        public readonly List<object> Selection = new List<object>();
        public bool EditingSelf = true;

        public ModelDocExtension Extension { get; } = new ModelDocExtension();
        public SketchManager SketchManager { get; }
        public FeatureManager FeatureManager { get; } = new FeatureManager();
        public SelectionMgr ISelectionManager { get; }
        public object SelectionManager => ISelectionManager;

        public IModelDoc2()
        {
            Views.Add(new ModelView(this));
            SketchManager = new SketchManager(this);
            ISelectionManager = new SelectionMgr(this);
        }

        public ModelView IActiveView => Views.Count > 0 ? Views[0] : null;
        public object ActiveView => IActiveView;

        public object GetFirstModelView() => IActiveView;

        public bool IsEditingSelf() => EditingSelf;

        // Flags and redraws the stand-in has no use for.
        public void SetSaveFlag()
        {
        }

        public void SetAddToDB(bool addToDB)
        {
        }

        public void SetDisplayWhenAdded(bool display)
        {
        }

        public void GraphicsRedraw2()
        {
        }

        public void ViewZoomTo2(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            IActiveView.ZoomBox = new[] { x1, y1, z1, x2, y2, z2 };
        }

        public SketchPoint ICreatePoint2(double x, double y, double z) => SketchManager.CreatePoint(x, y, z);

        public SketchSegment ICreateLine2(double x1, double y1, double z1, double x2, double y2, double z2) => SketchManager.CreateLine(x1, y1, z1, x2, y2, z2);

        /// <summary>A spline through the packed x, y, z points; null without an active sketch.</summary>
        public SketchSegment CreateSpline(object pointData) => SketchManager.add(new SketchSegment(SketchManager.ActiveSketch, (double[])pointData, false));

        public void ClearSelection2(bool all)
        {
            Selection.Clear();
        }

        /// <summary>Adds a reference plane through the three selected (3D sketch, so model) points: origin at the first, X towards the second.</summary>
        public bool CreatePlaneThru3Points3(bool useSelection)
        {
            List<double[]> p = new List<double[]>();
            foreach (object o in Selection)
            {
                if (o is SketchPoint sp)
                {
                    p.Add(new[] { sp.X, sp.Y, sp.Z });
                }
            }
            if (p.Count != 3)
            {
                return false;
            }
            double[] x = Vec.sub(p[1], p[0]);
            double[] z = Vec.cross(x, Vec.sub(p[2], p[0]));
            if (Vec.len(z) == 0)
            {
                return false;
            }
            x = Vec.unit(x);
            z = Vec.unit(z);
            double[] y = Vec.cross(z, x);
            MathTransform t = new MathTransform(new[] { x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2], p[0][0], p[0][1], p[0][2], 1, 0, 0, 0 });
            Features.Add(new Feature { Specific = new RefPlane { Transform = t } });
            return true;
        }

        /// <summary>Writes a blank bitmap of the given size: the stand-in draws nothing.</summary>
        public void SaveBMP(string fileName, int width, int height)
        {
            using (Bitmap b = new Bitmap(width, height))
            {
                b.Save(fileName, ImageFormat.Bmp);
            }
        }
    }

    public class ModelDoc2 : IModelDoc2
    {
        public new int GetType() => (int)(this is PartDoc ? swDocumentTypes_e.swDocPART
            : this is AssemblyDoc ? swDocumentTypes_e.swDocASSEMBLY
            : this is DrawingDoc ? swDocumentTypes_e.swDocDRAWING
            : swDocumentTypes_e.swDocNONE);
    }

    public class PartDoc : ModelDoc2
    {
        public readonly List<Body2> Bodies = new List<Body2>();

        public event DPartDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DPartDocEvents_DragStateChangeNotifyEventHandler DragStateChangeNotify;
        public event DPartDocEvents_RegenNotifyEventHandler RegenNotify;
        public event DPartDocEvents_SketchSolveNotifyEventHandler SketchSolveNotify;
        public event DPartDocEvents_ModifyNotifyEventHandler ModifyNotify;
        public event DPartDocEvents_DestroyNotifyEventHandler DestroyNotify;

        /// <summary>
        /// Both arguments are ignored and every body comes back. SolidWorks filters the bodies by
        /// type and, if asked, by visibility.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly) => Bodies.ToArray();
    }

    public class AssemblyDoc : ModelDoc2
    {
        public readonly List<Component2> Components = new List<Component2>();

        public event DAssemblyDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DAssemblyDocEvents_DragStateChangeNotifyEventHandler DragStateChangeNotify;
        public event DAssemblyDocEvents_RegenNotifyEventHandler RegenNotify;
        public event DAssemblyDocEvents_SketchSolveNotifyEventHandler SketchSolveNotify;
        public event DAssemblyDocEvents_ModifyNotifyEventHandler ModifyNotify;
        public event DAssemblyDocEvents_DestroyNotifyEventHandler DestroyNotify;

        /// <summary>
        /// The flag is ignored and every listed component comes back. SolidWorks returns only
        /// top-level components when the flag is true.
        /// </summary>
        public object GetComponents(bool topLevelOnly) => Components.ToArray();
    }

    public class DrawingDoc : ModelDoc2
    {
        public event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DDrawingDocEvents_DestroyNotifyEventHandler DestroyNotify;
    }

    public class ModelDocExtension
    {
        private MathPoint boxMin;
        private MathPoint boxMax;

        public Configurations<CustomPropertyManager> CustomPropertyManager { get; } = new Configurations<CustomPropertyManager>();

        public bool GetVisibleBox(out MathPoint min, out MathPoint max)
        {
            min = boxMin;
            max = boxMax;
            return boxMin != null;
        }

        public void SetVisibleBox(MathPoint min, MathPoint max)
        {
            boxMin = min;
            boxMax = max;
        }

        public void RemoveVisibleBox()
        {
            boxMin = boxMax = null;
        }
    }

    /// <summary>One object per configuration name ("" is the document's own).</summary>
    public class Configurations<T> where T : new()
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>();

        public T this[string configuration]
        {
            get
            {
                if (!items.TryGetValue(configuration, out T item))
                {
                    items[configuration] = item = new T();
                }
                return item;
            }
        }
    }

    public class CustomPropertyManager
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>Sets the value (the add-in always asks to overwrite).</summary>
        public void Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            // The type and overwrite arguments are ignored, so a value is replaced even where
            // SolidWorks would keep an existing one. SolidWorks' Add3 also returns a status, which
            // this one does not.
            values[fieldName] = fieldValue;
        }

        public string Get(string fieldName) => values.TryGetValue(fieldName, out string v) ? v : "";
    }

    public class FeatureManager
    {
    }

    public class Feature
    {
        internal object Specific;

        public object GetSpecificFeature2() => Specific;
    }

    public class RefPlane
    {
        public MathTransform Transform { get; internal set; }
    }

    public class SelectionMgr
    {
        private readonly IModelDoc2 doc;

        internal SelectionMgr(IModelDoc2 doc)
        {
            this.doc = doc;
        }

        public int GetSelectedObjectCount() => doc.Selection.Count;

        /// <summary>
        /// The mark is ignored. SolidWorks counts only objects with the given mark unless the mark
        /// is -1.
        /// </summary>
        public object GetSelectedObject6(int index, int mark) => index >= 1 && index <= doc.Selection.Count ? doc.Selection[index - 1] : null;

        public object GetSelectedObject5(int index) => GetSelectedObject6(index, -1);

        /// <summary>The add-in tells only reference planes apart.</summary>
        public int GetSelectedObjectType3(int index, int mark) => (int)(GetSelectedObject6(index, mark) is Feature f && f.Specific is RefPlane
            ? swSelectType_e.swSelDATUMPLANES : swSelectType_e.swSelNOTHING);
    }

    public class IComponent2
    {
        public readonly List<Body2> Bodies = new List<Body2>();

        public MathTransform Transform2 { get; set; } = MathTransform.Identity();

        public object GetBodies2(int bodyType) => Bodies.ToArray();
    }

    public class Component2 : IComponent2
    {
    }

    public class Body2
    {
        private readonly Face[] faces;

        public Body2(params Face[] faces)
        {
            this.faces = faces;
        }

        public int GetFaceCount() => faces.Length;

        public object GetFaces() => faces;
    }

    /// <summary>A planar convex face given by its corners (x, y, z each), tessellated as a fan from the first corner.</summary>
    public class Face
    {
        private readonly double[] corners;

        public Face(params double[] corners)
        {
            this.corners = corners;
        }

        public int GetTessTriangleCount() => corners.Length / 3 - 2;

        public object GetTessTriangles(bool noConversion)
        {
            int n = GetTessTriangleCount();
            float[] t = new float[n * 9];
            for (int i = 0; i < n; i++)
            {
                int[] c = { 0, i + 1, i + 2 };
                for (int k = 0; k < 3; k++)
                {
                    for (int d = 0; d < 3; d++)
                    {
                        t[i * 9 + k * 3 + d] = (float)corners[c[k] * 3 + d];
                    }
                }
            }
            return t;
        }
    }

    internal static class Vec
    {
        public static double[] sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        public static double[] cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        public static double len(double[] a) => Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
        public static double[] unit(double[] a) => new[] { a[0] / len(a), a[1] / len(a), a[2] / len(a) };
    }
}
