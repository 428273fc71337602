/*
 * Defines the plug-in that Rhino loads at startup. On load it creates the shared manager, picks a
 * light or dark panel colour mode and keeps it in step with application settings, checks the
 * license and registers a per-document panel. The same manager singleton saves its settings into
 * the document archive and reloads them when a file is opened. It also backs the scripting object
 * returned by GetPlugInObject.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using System;
using System.Reflection;
using AllaRo.license;
using AllaRo.plugin;
using AllaRo.ui;

namespace ZalnoRex
{
    public class ZalnoRexPlugIn : PlugIn
    {
        public static int MAJOR_VERSION = 2024;
        public static int MINOR_VERSION = 3;

        public ZalnoRexPlugIn()
        {
            DaltarelConstants.setSoftwareType(DaltarelConstants.RHINO);
            // Keeps the first instance created, even if the constructor runs again.
            if (Instance == null) Instance = this;
        }

        ///<summary>Gets the only instance of the ZalnoRexPlugIn plug-in.</summary>
        public static ZalnoRexPlugIn Instance { get; private set; }

        public override object GetPlugInObject()
        {
            return new DaltarelScript(RhinoPluginManager.getInstance());
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoPluginManager.getInstance(); // intitialise the manager.

            int colourMode = MainETO.LEGACY;

            if (Rhino.ApplicationSettings.AppearanceSettings.UsingDefaultDarkModeColors())
            {
                colourMode = MainETO.DARK;
            }
            else
            {
                colourMode = MainETO.LIGHT;
            }
            // The handler captures colourMode and recomputes it on every settings change, then
            // rebuilds the icons and the panel icon; Init receives only the initial value.
            RhinoApp.AppSettingsChanged += (c, e) =>
            {
                if (Rhino.ApplicationSettings.AppearanceSettings.UsingDefaultDarkModeColors())
                {
                    colourMode = MainETO.DARK;
                }
                else
                {
                    colourMode = MainETO.LIGHT;
                }
                MainETO.setColourMode(colourMode);
                MainETO.RebuildIcons();
                Rhino.UI.Panels.ChangePanelIcon(typeof(MainETO), "Daltarel.Resources.m3d.png");
            };
            
            MainETO.Init(RhinoPluginManager.getInstance(), colourMode);
            
            LicenseChecker.checkLicense(true);

            Rhino.UI.Panels.RegisterPanel(this, typeof(MainETO), "XSTREAM3D", Assembly.GetExecutingAssembly(), "Daltarel.Resources.m3d.png", PanelType.PerDoc);
            return LoadReturnCode.Success;
        }
        
        private void RhinoApp_AppSettingsChanged(object sender, EventArgs e)
        {
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            return true;
        }

        /// <summary>
        /// Settings are written only when the options include history, even though
        /// ShouldCallWriteDocument always returns true, so this method runs on every save.
        /// </summary>
        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            if (options.IncludeHistory)
            {
                RhinoPluginManager.getInstance().saveSettings(archive);
            }
        }

        /// <summary>
        /// Imports leave the current settings untouched. A normal open resets the manager before
        /// loading, so nothing from the previous document carries over.
        /// </summary>
        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            if (!options.ImportMode)
            {
                RhinoPluginManager.getInstance().reset();
                RhinoPluginManager.getInstance().loadSettings(archive);
            }
        }
    }
}
