// Stand-in for OpenTK's GLControl (not served): a WinForms control whose graphics context does nothing.
using OpenTK.Graphics;
using OpenTK.Platform;

namespace OpenTK
{
    public class GLControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// MakeCurrent and SwapBuffers do nothing, unlike OpenTK, which drives a real OpenGL
        /// context.
        /// </summary>
        public IGraphicsContext Context { get; } = new NoContext();

        private class NoContext : IGraphicsContext
        {
            public void SwapBuffers() { }
            public void MakeCurrent(IWindowInfo window) { }
            public bool IsCurrent => false;
            public bool IsDisposed => false;
            public bool VSync { get; set; }
            public int SwapInterval { get; set; }
            public void Update(IWindowInfo window) { }
            public GraphicsMode GraphicsMode => null;
            public bool ErrorChecking { get; set; }
            public void LoadAll() { }
            public void Dispose() { }
        }
    }
}
