/*
 * Builds the plugin's tabbed main panel and holds the UI state its page panels share. Init must
 * run first: it stores the plugin manager and colour mode in static fields, and the constructor
 * passes that manager to each page panel it creates. The panels, manager and colour mode are all
 * static, so a later constructor call replaces the panels that RebuildIcons, refreshUI, setLicense
 * and GetHideButtonState act on. The factory methods and SVGtoBitmap give pages buttons and icons
 * styled from the current colour mode and ICON_SIZE.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Svg.Skia;
using SkiaSharp;
using AllaRo.plugin;
using System.Runtime.InteropServices;
using System.Reflection;
using AllaRo.api;
using AllaRo.license;

namespace AllaRo.ui
{
    [Guid("CDC51805-D44C-4E12-B14A-B0E34DF555E3")] // Assigns a GUID to the class.
    public class MainETO : TabControl
    {
        /// <summary>
        /// Reads the value of the Guid attribute above, so the panel id is the same on every run.
        /// </summary>
        public static Guid PanelId => typeof(MainETO).GUID;

        private static PluginManagerInterface manager;

        private static PointCloudETO pointCloudETO;
        private static SlicesETO sliceETO;
        private static AboutETO aboutETO;
        private static ViewpointsETO viewpointsETO;
        private static ShaderETO shaderETO;
        private static ClippingETO clippingETO;
        private static AIETO aiETO;
        
        public static readonly int LEGACY = 0;
        public static readonly int LIGHT = 1;
        public static readonly int DARK = 2;

        /// <summary>
        /// Read by CreateButton, CreateToggleButton and SVGtoBitmap each time they are called, so a
        /// mode change only reaches controls and icons made afterwards unless RebuildIcons is
        /// called.
        /// </summary>
        private static int colourMode = LEGACY;

        public static int ICON_SIZE = 22;


        public static int getColourMode()
        {
            return colourMode;
        }

        public static void setColourMode(int mode)
        {
            colourMode = mode;
        }

        /// <summary>
        /// Requires the constructor to have run, since before that every panel field is null and
        /// the first call throws. Slices and viewpoints are rebuilt even when they were not added
        /// as pages.
        /// </summary>
        public static void RebuildIcons() {
            pointCloudETO.RebuildIcons();
            sliceETO.RebuildIcons();
            viewpointsETO.RebuildIcons();
            shaderETO.RebuildIcons();
            aboutETO.RebuildIcons();
            clippingETO.RebuildIcons();
            aiETO.RebuildIcons();
        }

        /// <summary>
        /// Every panel is built and stored before pages are added, so each static field is set
        /// whatever the host type; slices is left out for Revit and viewpoints for SolidWorks. For
        /// the licence, a failed sdaCheck forces false whatever getLicenseLevel returned: sdaCheck
        /// true with level true gives true, sdaCheck false with level true gives false.
        /// </summary>
        public MainETO(uint docSn)
        {
            pointCloudETO = new PointCloudETO(manager);
            sliceETO = new SlicesETO(manager);
            aboutETO = new AboutETO(manager, VersionChecker.checkVersion(manager));
            viewpointsETO = new ViewpointsETO(manager);
            shaderETO = new ShaderETO(manager);
            clippingETO = new ClippingETO(manager);
            aiETO = new AIETO(manager);

            Pages.Add(pointCloudETO);

            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.REVIT)
            {
                Pages.Add(sliceETO);
            }

            Pages.Add(shaderETO);
            Pages.Add(clippingETO);

            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.SOLIDWORKS)
            {
                Pages.Add(viewpointsETO);
            }

            Pages.Add(aiETO);
            Pages.Add(aboutETO);

            bool licenseOk = LicenseChecker.sdaCheck(manager.getVersion());
            bool licenseState = LicenseChecker.getLicenseLevel();
            
            if (licenseOk == false)
            {
                licenseState = false;
            }

            setLicense(licenseState);
        }

        /// <summary>
        /// The hand cursor and zero border are set on the underlying WPF control, and the cast
        /// throws InvalidCastException on any other Eto backend.
        /// </summary>
        public static ButtonMenuItem CreateButtonMenuItem()
        {
            var button = new ButtonMenuItem();

            ((System.Windows.Controls.MenuItem)button.ControlObject).Cursor = System.Windows.Input.Cursors.Hand;
            ((System.Windows.Controls.MenuItem)button.ControlObject).BorderThickness = new System.Windows.Thickness(0);

            return button;
        }

        public static Button CreateButton()
        {
            var button = new Button();

            button.Size = new Size(ICON_SIZE, ICON_SIZE);
            if (colourMode == LEGACY) { 
                button.BackgroundColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }
            button.Cursor = Cursors.Pointer;

            ((System.Windows.Controls.Button)button.ControlObject).BorderThickness = new System.Windows.Thickness(0);

            return button;
        }

        public static ToggleButton CreateToggleButton()
        {
            var toggleButton = new ToggleButton();
   
            toggleButton.Size = new Size(ICON_SIZE, ICON_SIZE);
            if (colourMode == LEGACY)
            {
                toggleButton.BackgroundColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }
            toggleButton.Cursor = Cursors.Pointer;

            ((System.Windows.Controls.Primitives.ToggleButton)toggleButton.ControlObject).BorderThickness = new System.Windows.Thickness(0);

            return toggleButton;
        }


        /// <summary>
        /// Must be called before the first MainETO is constructed, because the constructor hands
        /// the stored manager to each panel.
        /// </summary>
        public static void Init(PluginManagerInterface _manager, int currentColourMode)
        {
            colourMode = currentColourMode;

            var runPath = Assembly.GetExecutingAssembly().Location;
            // Strips the file name, leaving the directory with no trailing separator.
            runPath = Path.GetDirectoryName(runPath);

            // Appends the assembly's directory to this process's PATH, which Windows searches when
            // loading a DLL by name; the change lasts only for the process.
            System.Environment.SetEnvironmentVariable("PATH",
                System.Environment.GetEnvironmentVariable("PATH") + ";" + runPath);
           
            manager = _manager;
        }

        /// <summary>
        /// Loads an embedded SVG named under AllaRo.Resources.svg, renders it to PNG at 0.75 scale
        /// and recolours it. Colour components run from 0 to 1, and a negative red picks black, or
        /// white in dark mode. Errors are written to the console and rethrown.
        /// </summary>
        public static Bitmap SVGtoBitmap(string filename, float red = -1, float green = -1, float blue = -1)
        {
            using var svg1Stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "AllaRo.Resources.svg." + filename);
            Bitmap bitmap = null;
            try
            {
                using var svg = SKSvg.CreateFromStream(svg1Stream);
                var imageStream = new MemoryStream();
                svg.Save(imageStream, SKColors.Empty, SKEncodedImageFormat.Png, 100, 0.75f,
                    0.75f);
                imageStream.Seek(0, SeekOrigin.Begin);
                bitmap = new Bitmap(imageStream);

                if (red < 0)
                {
                    red = 0;
                    green = 0;
                    blue = 0;

                    if (colourMode == DARK)
                    {
                        red = 1;
                        green = 1;
                        blue = 1; 
                    }
                }

                for (var x = 0; x < bitmap.Width; x++)
                for (var y = 0; y < bitmap.Height; y++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    // Any pixel with nonzero alpha, antialiased edges included, gets the flat
                    // colour but keeps its alpha, so edges stay soft; fully transparent pixels are
                    // untouched.
                    if (pixel.A != 0)
                    {
                        pixel.R = red;
                        pixel.G = green;
                        pixel.B = blue;
                        bitmap.SetPixel(x, y, pixel);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                throw;
            }

            return bitmap;
        }

        public static void setLicense(bool licenseState)
        {
            aboutETO.setValidLicense(licenseState);

            manager.redraw(true);
        }

        public static void refreshUI()
        {
            if (pointCloudETO != null)
            {
                // Invoke runs the reload on the UI thread and waits for it, so this may be called
                // from a worker thread.
                Application.Instance.Invoke(delegate
                {
                    pointCloudETO.LoadData();
                    shaderETO.LoadData();
                    sliceETO.LoadData();
                    viewpointsETO.LoadData();
                    clippingETO.LoadData();
                });
            }
        }

        public static bool GetHideButtonState()
        {
            return clippingETO.GetHideButtonState();
        }
    }
}
