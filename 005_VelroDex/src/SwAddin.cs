/*
 * Connects the add-in to SolidWorks. COM registration writes and removes the registry keys the
 * host reads. ConnectToSW builds an Eto panel, hosts its WPF element in a WinForms ElementHost and
 * shows it in a task pane, and DisconnectFromSW tears this down. Per-document event handlers live
 * in openDocs, keyed by document. The plugin manager is saved, reset and reloaded as the active
 * document changes, with previousModelDoc recording which document to save before the next load.
 */
using Eto.Forms;
using Microsoft.Win32;
using OpenTK;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using AllaRo.license;
using AllaRo.plugin;
using AllaRo.sdk;
using AllaRo.ui;

namespace VelroDex
{
    [ComVisible(true), Guid("65E39F49-D325-4887-9E7E-210CD2C7937C")]    
    [SwAddin(
    Description = "XSTREAM.CAD for SolidWorks",
    Title = "XSTREAM.CAD",
    LoadAtStartup = true
    )]
    public partial class SwAddin : ISwAddin
    {
        public ISldWorks SwApp
        {
            get { return iSwApp; }
        }

        public SWPluginManager getSWPluginManager()
        {
            return manager;
        }

        #region Constructor

        /// <summary>
        /// Maps each tracked document to the event handler attached to it; an entry is added once
        /// per document and removed on detach.
        /// </summary>
        Hashtable openDocs = new Hashtable();
        /// <summary>
        /// Last active document seen by AttachModelDocEventHandler; OnDocChange saves it before
        /// loading the new one.
        /// </summary>
        ModelDoc2 previousModelDoc;
        SWPluginManager manager;
        /// <summary>
        /// Task pane created in ConnectToSW and deleted in DisconnectFromSW.
        /// </summary>
        TaskpaneView ctrl;
        #endregion

        #region Instance Variables

        ISldWorks iSwApp;
        ICommandManager iCmdMgr;
        int addinID;

        BitmapHandler iBmp;
        SldWorks SwEventPtr = null;

        #endregion


        #region Menu Call Back

        const UInt32 DLGC_WANTARROWS = 0x00000001; // Control wants arrow keys		
        const UInt32 DLGC_WANTTAB = 0x00000002; // Control wants tab keys		
        const UInt32 DLGC_WANTALLKEYS = 0x00000004; // Control wants all keys		
        const UInt32 DLGC_HASSETSEL = 0x00000008; // Understands EM_SETSEL message		
        const UInt32 DLGC_WANTCHARS = 0x00000080; // Control wants WM_CHAR messages		
        private const uint WM_GETDLGCODE = 0x0087; // constant

        /// <summary>
        /// Set after the first key press, so the message hook is added to the window source only
        /// once.
        /// </summary>
        bool hookAdded = false;

        /// <summary>
        /// Answers WM_GETDLGCODE with all five flags (combined 0x8F) and marks the message handled,
        /// so the hosting window passes arrows, tab and character keys to the hosted control
        /// instead of using them for dialog navigation. Other messages return zero and stay
        /// unhandled.
        /// </summary>
        static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETDLGCODE)
            {
                handled = true;
                return (IntPtr)(DLGC_WANTARROWS | DLGC_WANTTAB | DLGC_WANTALLKEYS | DLGC_HASSETSEL | DLGC_WANTCHARS);
            }
            else
            {
                return IntPtr.Zero;
            }
        }


        /// <summary>
        /// The hook is installed from the first key event, using that event's input source as the
        /// window source.
        /// </summary>
        private void NativeETO_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!hookAdded)
            {
                var source = (System.Windows.Interop.HwndSource)e.InputSource;
                source.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
            }
            hookAdded = true;
        }


        #endregion

        #region ISwAddin Implementation

        /// <summary>
        /// Reads the SwAddin attribute from this class by reflection and writes its description and
        /// title under the machine-wide add-ins key. It then writes the load-at-startup flag (true
        /// becomes DWORD 1) under the current user's startup key.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            SwAddinAttribute SWattr = null;

            Type type = typeof(SwAddin);

            foreach (Attribute attr in type.GetCustomAttributes(false))
            {
                if (attr is SwAddinAttribute)
                {
                    SWattr = attr as SwAddinAttribute;
                    break;
                }
            }

            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                String keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                Microsoft.Win32.RegistryKey addinkey = hklm.CreateSubKey(keyname);
                addinkey.SetValue(null, 0);

                addinkey.SetValue("Description", SWattr.Description);
                addinkey.SetValue("Title", SWattr.Title);
                addinkey.Close();

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                Microsoft.Win32.RegistryKey addinkey2 = hkcu.CreateSubKey(keyname);
                addinkey2.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), Microsoft.Win32.RegistryValueKind.DWord);
                addinkey2.Close();
            }
            catch (System.NullReferenceException nl)
            {
                Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
                System.Windows.Forms.MessageBox.Show("There was a problem registering this dll: SWattr is null.\n\"" + nl.Message + "\"");
            }

            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);

                System.Windows.Forms.MessageBox.Show("There was a problem registering the function: \n\"" + e.Message + "\"");
            }
        }

        /// <summary>
        /// Deletes the same two keys. A missing key makes DeleteSubKey throw into the general
        /// catch, and if the first delete throws, the startup key is not reached.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                String keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                hklm.DeleteSubKey(keyname);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                hkcu.DeleteSubKey(keyname);
            }
            catch (System.NullReferenceException nl)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + nl.Message + "\"");
            }
            catch (System.Exception e)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + e.Message + "\"");
            }
        }

        /// <summary>
        /// The Eto application and license check come before the manager and panel are built. The
        /// callback info and event handlers are set before the task pane is created, and the
        /// panel's host window is shown only after AttachNative. Any exception shows its text and
        /// returns false.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int cookie)
        {            
            try
            {
                AllaRo.plugin.DaltarelConstants.setSoftwareType(AllaRo.plugin.DaltarelConstants.SOLIDWORKS);                
                this.iSwApp = (ISldWorks)ThisSW;
                this.iSwApp.RevisionNumber();

                new Eto.Forms.Application(Eto.Platforms.Wpf).Attach(null);               

                AllaRo.license.LicenseChecker.checkLicense(true);

                manager = new SWPluginManager(iSwApp);
                AllaRo.plugin.DaltarelConstants.setSoftwareType(AllaRo.plugin.DaltarelConstants.SOLIDWORKS);

                MainETO.Init(manager, MainETO.LEGACY);
                MainETO eto = new MainETO(0);

                // Calls WpfHelpers.ToNative(control, true) from Eto.Wpf by reflection to get the
                // WPF element behind the Eto panel; throwOnError makes a missing type throw into
                // the catch below.
                System.Windows.FrameworkElement nativeControl = (System.Windows.FrameworkElement)Type.GetType("Eto.Forms.WpfHelpers, Eto.Wpf", true).GetMethod("ToNative", new[] { typeof(Eto.Forms.Control), typeof(bool) }).Invoke(null, new object[] { eto, true });
                
                // The ElementHost wraps the WPF element in a WinForms window whose handle the task
                // pane can display.
                ElementHost eh = new ElementHost
                {
                    Child = nativeControl,
                    Dock = System.Windows.Forms.DockStyle.Fill
                };

                nativeControl.KeyDown += NativeETO_KeyDown;
                this.addinID = cookie;

                iSwApp.SetAddinCallbackInfo(0, this, addinID);

                SwEventPtr = (SldWorks)iSwApp;
                openDocs = new Hashtable();
                AttachEventHandlers();

                // Six icon sizes from 16 to 128 pixels are extracted from embedded resources to
                // files, and their paths are passed to the task pane.
                string[] icons = new string[6];
                if (iBmp == null)
                {
                    iBmp = new BitmapHandler();
                }
                Assembly thisAssembly = Assembly.GetAssembly(this.GetType());
                icons[0] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_16.png", thisAssembly);
                icons[1] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_32.png", thisAssembly);
                icons[2] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_40.png", thisAssembly);
                icons[3] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_64.png", thisAssembly);
                icons[4] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_96.png", thisAssembly);
                icons[5] = iBmp.CreateFileFromResourceBitmap("VelroDex.Resources.m3d_128.png", thisAssembly);

                string title = "XSTREAM.CAD";
                ctrl = iSwApp.CreateTaskpaneView3(icons, title);

                eto.AttachNative();  // Force the XSTREAM control to take focus momentarily.

                // Passing the host's 64-bit handle places the WinForms window, and with it the Eto
                // panel, inside the task pane.
                ctrl.DisplayWindowFromHandlex64(eh.Handle.ToInt64());
                return true;
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show(e.ToString());
            }

            return false;
        }


        /// <summary>
        /// Shuts down the engine, then removes the callback and deletes the task pane while iSwApp
        /// is still set. Only afterwards does it release and clear the application reference.
        /// </summary>
        public bool DisconnectFromSW()
        {
            XStreamEngine.shutdownEngine();

            iSwApp.RemoveCallback(addinID);
            ctrl.DeleteView();
            Marshal.ReleaseComObject(iSwApp);

            iSwApp = null;
            //The addin _must_ call GC.Collect() here in order to retrieve all managed code pointers 
            GC.Collect();
            GC.WaitForPendingFinalizers();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            return true;
        }

        /// <summary>
        /// Compares the two arrays as multisets by sorting copies: {3,1,2} and {1,2,3} match, {1,1}
        /// and {1,2} differ at index 1, and different lengths fail at once. The caller's arrays are
        /// not reordered.
        /// </summary>
        public bool CompareIDs(int[] storedIDs, int[] addinIDs)
        {

            List<int> storedList = new List<int>(storedIDs);
            List<int> addinList = new List<int>(addinIDs);

            addinList.Sort();
            storedList.Sort();

            if (addinList.Count != storedList.Count)
                return false;
            else
            {
                for (int i = 0; i < addinList.Count; i++)
                {
                    if (addinList[i] != storedList[i])
                        return false;
                }
            }

            return true;
        }

        #endregion

        #region EventHandlers
        /// <summary>
        /// Attaches a part, assembly or drawing handler to the active document the first time it is
        /// seen, then resets the manager and loads the document. Any other document type returns
        /// false before previousModelDoc is updated. A null or already tracked document just
        /// becomes previousModelDoc.
        /// </summary>
        public bool AttachModelDocEventHandler()
        {
            ModelDoc2 modelDoc = SwApp.ActiveDoc;

            if (modelDoc != null)
            {
                DocumentEventHandler docHandler = null;

                if (!openDocs.Contains(modelDoc))
                {
                    switch (modelDoc.GetType())
                    {
                        case (int)swDocumentTypes_e.swDocPART:
                            {
                                docHandler = new PartEventHandler(modelDoc, this);
                                break;
                            }
                        case (int)swDocumentTypes_e.swDocASSEMBLY:
                            {
                                docHandler = new AssemblyEventHandler(modelDoc, this);
                                break;
                            }
                        case (int)swDocumentTypes_e.swDocDRAWING:
                            {
                                docHandler = new DrawingEventHandler(modelDoc, this);
                                break;
                            }
                        default:
                            return false;
                    }

                    docHandler.AttachEventHandlers();

                    // For a document first seen through OnDocChange, this reset follows the load
                    // done there, and the document is loaded again.
                    manager.reset();
                    manager.onLoad(modelDoc, false);

                    openDocs.Add(modelDoc, docHandler);
                }
            }

            previousModelDoc = modelDoc;

            return true;
        }

        /// <summary>
        /// Removes the document's entry and resets the manager. Clearing previousModelDoc when it
        /// is the same document keeps the next OnDocChange from saving a document that is no longer
        /// tracked.
        /// </summary>
        public bool DetachModelDocEventHandler(ModelDoc2 modelDoc)
        {
            if (modelDoc != null)
            {
                // The handler has detached itself; its entry leaves openDocs with the document.
                DocumentEventHandler docHandler = (DocumentEventHandler)openDocs[modelDoc];
                openDocs.Remove(modelDoc);

                manager.reset();

                if (modelDoc == previousModelDoc)
                {
                    previousModelDoc = null;
                }
            }
            return true;
        }
        //Events
        /// <summary>
        /// This method is invoked each time the active document changes
        /// </summary>
        public int OnDocChange()
        {

            // The save uses previousModelDoc before AttachModelDocEventHandler below replaces it
            // with the new active document, so the order of these calls matters.
            if (previousModelDoc != null)
            {
                manager.onSave(previousModelDoc);
            }

            manager.onLoad((ModelDoc2)SwApp.ActiveDoc, false);
            manager.redraw(false);
            AttachModelDocEventHandler();

            return 0; //return value not used.
        }

        #endregion
    }
}
