/*
 * Builds the point-cloud tab: a grid of the clouds the plugin manager holds, toolbar buttons that
 * load, remove, restore, focus, clash-test, align, snap and rotate them, and two sub-tabs of
 * display and placement controls. The constructor creates the controls, lays them out, sets icons,
 * hides what the host application does not use, wires the events and finally fills the grid from
 * the manager. The order matters because the grid built during layout is used by the later steps.
 * Grid rows are PointCloudItem wrappers; a selection change rebinds the property controls to the
 * first selected wrapper, and each wrapper setter copies its new value to every wrapper in a
 * shared static selection list. Changes are pushed to the static manager, usually followed by a
 * redraw and a dirty flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.ObjectModel;
using AllaRo.sdk;
using AllaRo.plugin;
using Eto.Forms;
using Eto.Drawing;

namespace AllaRo.ui
{
    /// <summary>
    /// A tab page, so the host adds it to a TabControl; its Image and ToolTip, set in RebuildIcons
    /// and SetupUI, become the tab's icon and hover text.
    /// </summary>
    public class PointCloudETO : TabPage
    {
        // UI
        private Button addPointCloudButton;
        /// <summary>
        /// Pop-up menu shown under the add button, offering a local-file load or a network load.
        /// </summary>
        private ContextMenu loadMenu;
        private ButtonMenuItem localCloudMenuItem, networkCloudMenuItem;
        private Button removePointCloudButton;
        private DropDown swToolCombo;
        private ToggleButton swDrawButton;
        private Button clashPointsButton;
        private ToggleButton clashToggleButton;
        private Button restoreButton;
        private Button zoomToButton;
        /// <summary>
        /// Static, so one slider object is shared by every instance of this page; with the snapping
        /// set in SetupUI it stops on multiples of 10 from 0 to 200, which gives 21 positions, and
        /// it binds to Quality.
        /// </summary>
        private static Slider qualitySlider = new Slider() { MinValue = 0, MaxValue = 200 };
        /// <summary>
        /// Backing store for the grid; because it is an ObservableCollection, Add and Remove here
        /// add and remove grid rows without a manual refresh.
        /// </summary>
        private ObservableCollection<PointCloudItem> m_pointclouds = new ObservableCollection<PointCloudItem>();
        private GridView m_grid;
        private Label qualityLabel;
        private Label pointSizeLabel;
        /// <summary>
        /// Ranges from 1 to 10 in steps of 1 and binds to PointSize of the first selected cloud.
        /// </summary>
        private Slider pointSizeSlider = new Slider() { MinValue = 1, MaxValue = 10 };
        private Label fillingLabel;
        private CheckBox fillingCheckBox;

        private Label ratioLabel;
        /// <summary>
        /// Ranges from 0 to 10 in steps of 1 and binds to PointRatio, the cloud's smoothing ratio.
        /// </summary>
        private Slider ratioSlider = new Slider() { MinValue = 0, MaxValue = 10 };
        private Label brightnessLabel;
        /// <summary>
        /// Ranges from -100 to 100 in steps of 10, which gives 21 positions, and binds to
        /// Brightness.
        /// </summary>
        private Slider brightnessSlider = new Slider() { MinValue = -100, MaxValue = 100 };
        private Label contrastLabel;
        /// <summary>
        /// Uses the same -100 to 100 range and step of 10 as brightness and binds to Contrast.
        /// </summary>
        private Slider contrastSlider = new Slider() { MinValue = -100, MaxValue = 100 };
        private Label opacityLabel;
        private CheckBox opacityCheckbox;
        private Label strengthLabel;
        /// <summary>
        /// Ranges from 0 to 100 in steps of 10, which gives 11 positions, and binds to Strength.
        /// </summary>
        private Slider strengthSlider = new Slider() { MinValue = 0, MaxValue = 100 };
        private Label whiteLabel;
        /// <summary>
        /// Uses the same 0 to 100 range and step of 10 and binds to White, the cloud's white point.
        /// </summary>
        private Slider whiteSlider = new Slider() { MinValue = 0, MaxValue = 100 };
        private CheckBox gaussianCheckBox;
        private Label gaussianLabel;

        private Label renderLabel;
        private DropDown renderCombo;
        /// <summary>
        /// Render-mode names. Their order defines the ColourMode numbers, because renderCombo's
        /// SelectedIndex is bound straight to ColourMode: intensity is 0, colour is 1 and ramp is
        /// 2.
        /// </summary>
        private List<string> colourList = new List<string>();
        private Label xLabel = new Label() { Text = "X" };
        /// <summary>
        /// Bound to the first selected cloud's XPos and allows up to 10 decimal places. The Y and Z
        /// steppers below work the same way for their axes.
        /// </summary>
        private NumericStepper xBox = new NumericStepper();
        private Label yLabel = new Label() { Text = "Y" };
        private NumericStepper yBox = new NumericStepper();
        private Label zLabel = new Label() { Text = "Z" };
        private NumericStepper zBox = new NumericStepper();
        /// <summary>
        /// Shows the first selected cloud's position as text through the XYZPos binding; the
        /// placeholder text stays only until a row is bound.
        /// </summary>
        private Label xyzLabel = new Label() { Text = "[0,0,0]" };
        private Label scaleLabel = new Label() { Text = "Scale" };
        /// <summary>
        /// Bound to Scale, with a lower limit set in SetupUI that keeps the multiplier above zero.
        /// </summary>
        private NumericStepper scaleBox = new NumericStepper();
        private Label alignLabel = new Label() { Text = "Align" };
        private Button resetButton;
        private Button originButton;
        private Button alignButton;
        private Button snapButton;
        /// <summary>
        /// Axis choice for the rotate button: index 0 is X, 1 is Y and 2 is Z, and the index is
        /// passed as it stands to flipPointCloud.
        /// </summary>
        private DropDown xyzCombo;
        private Button rotateButton;
        /// <summary>
        /// Static because the nested PointCloudItem reads it in update(). The constructor assigns
        /// it, so item setters must not run before a page has been constructed, and a later
        /// construction replaces it for every item.
        /// </summary>
        private static AllaRo.plugin.PluginManagerInterface manager;
        /// <summary>
        /// Created in SetupUI; every localised label, tooltip and list entry below is looked up
        /// through it, and GetString returns null for a key the resource set lacks.
        /// </summary>
        private static System.Resources.ResourceManager res_man;
        /// <summary>
        /// Extra options panel, built from the manager and added to the layout only when the host
        /// is not Revit.
        /// </summary>
        private static OptionsETO optionsETO;
        /// <summary>
        /// Configured once in SetupUI for multi-select and the point-cloud extensions, then reused
        /// for each local load.
        /// </summary>
        private OpenFileDialog openFileDialog = new OpenFileDialog();

        /// <summary>
        /// Creates every control before anything touches it and stores the manager in the static
        /// field. It then runs the setup steps in a fixed order: SetupUI builds m_grid, which
        /// RebuildIcons reloads and SetupListeners subscribes to, so neither may move ahead of it.
        /// LoadData runs last, so the grid and its listeners already exist when rows arrive.
        /// </summary>
        public PointCloudETO(AllaRo.plugin.PluginManagerInterface plugin)
        {
            addPointCloudButton = MainETO.CreateButton();
            loadMenu = new ContextMenu();
            localCloudMenuItem = MainETO.CreateButtonMenuItem();
            networkCloudMenuItem = MainETO.CreateButtonMenuItem();
            removePointCloudButton = MainETO.CreateButton();
            swToolCombo = new DropDown();
            swDrawButton = MainETO.CreateToggleButton();
            clashPointsButton = MainETO.CreateButton();
            clashToggleButton = MainETO.CreateToggleButton();
            restoreButton = MainETO.CreateButton();
            zoomToButton = MainETO.CreateButton();

            qualityLabel = new Label();
            pointSizeLabel = new Label();
            fillingLabel = new Label();
            fillingCheckBox = new CheckBox();

            ratioLabel = new Label();
            brightnessLabel = new Label();
            contrastLabel = new Label();
            opacityLabel = new Label();
            opacityCheckbox = new CheckBox();
            strengthLabel = new Label();
            whiteLabel = new Label();
            gaussianCheckBox = new CheckBox();
            gaussianLabel = new Label();

            renderLabel = new Label();
            renderCombo = new DropDown();

            resetButton = MainETO.CreateButton();
            originButton = MainETO.CreateButton();
            alignButton = MainETO.CreateButton();
            snapButton = MainETO.CreateButton();
            xyzCombo = new DropDown();
            rotateButton = MainETO.CreateButton();

            manager = plugin;
            // Needs the manager assigned on the line above, since the panel is built from it.
            optionsETO = new OptionsETO(manager);

            SetupUI();
            RebuildIcons();
            SetupUIVisibility();
            SetupListeners();
            LoadData();

        }

        /// <summary>
        /// Re-renders every icon from its SVG file, after first asking the options panel to rebuild
        /// its own icons. It then reloads each grid row so the cells redraw too.
        /// </summary>
        public void RebuildIcons()
        {
            optionsETO.RebuildIcons();

            this.Image = MainETO.SVGtoBitmap("cloud.svg", -1, -1, -1);

            localCloudMenuItem.Image = MainETO.SVGtoBitmap("save.svg", -1, -1, -1);
            networkCloudMenuItem.Image = MainETO.SVGtoBitmap("wifi.svg", -1, -1, -1);

            addPointCloudButton.Image = MainETO.SVGtoBitmap("plus-circle.svg", 0, 0.75f, 0);
            removePointCloudButton.Image = MainETO.SVGtoBitmap("minus-circle.svg", 1, 0, 0);

            swDrawButton.Image = MainETO.SVGtoBitmap("edit-2.svg", -1, -1, -1);

            clashPointsButton.Image = MainETO.SVGtoBitmap("grid.svg", -1, -1, -1);
            clashToggleButton.Image = MainETO.SVGtoBitmap("shuffle.svg", -1, -1, -1);
            zoomToButton.Image = MainETO.SVGtoBitmap("search.svg", -1, -1, -1);
            restoreButton.Image = MainETO.SVGtoBitmap("refresh-ccw.svg", -1, -1, -1);
            resetButton.Image = MainETO.SVGtoBitmap("refresh-ccw.svg", -1, -1, -1);
            originButton.Image = MainETO.SVGtoBitmap("map-pin.svg", -1, -1, -1);
            alignButton.Image = MainETO.SVGtoBitmap("layers.svg", -1, -1, -1);
            snapButton.Image = MainETO.SVGtoBitmap("loader.svg", -1, -1, -1);
            rotateButton.Image = MainETO.SVGtoBitmap("corner-right-up.svg", -1, -1, -1);
            // Reloads row by row from index 0 to Count-1; with no clouds loaded the loop does
            // nothing.
            for (int i = 0; i < m_pointclouds.Count; i++)
            {
                m_grid.ReloadData(i);
            }
        }

        /// <summary>
        /// Replaces the grid contents with a fresh wrapper for each cloud the manager currently
        /// returns, so wrappers from an earlier load are dropped. The options panel reloads its
        /// data first.
        /// </summary>
        public void LoadData()
        {
            optionsETO.LoadData();

            m_pointclouds.Clear();
            foreach (AllaRo.api.PointCloudObject obj in manager.getPointCloudsObjects())
            {
                PointCloudItem item = new PointCloudItem(obj);
                m_pointclouds.Add(item);
            }
            // Empties the shared selection list, so setters of the new wrappers do not copy values
            // into old wrappers that no longer have rows.
            PointCloudItem.selectedItems.Clear();
        }

        /// <summary>
        /// Subscribes the buttons, the grid and renderCombo; it must follow SetupUI because m_grid
        /// is null until then.
        /// </summary>
        private void SetupListeners()
        {

            addPointCloudButton.Click += (sender, e) =>
            {
                // The add button loads nothing itself; it opens the local or network menu anchored
                // to the button.
                loadMenu.Show(addPointCloudButton);
            };

            // Loads each chosen file through the manager. A null result means that file did not
            // load, and it is skipped without a message.
            localCloudMenuItem.Click += (sender, e) =>
            {
                if (openFileDialog.ShowDialog(addPointCloudButton) == DialogResult.Ok)
                {
                    foreach (String filename in openFileDialog.Filenames)
                    {
                        AllaRo.api.PointCloudObject obj = manager.loadPointCloud(filename);
                        if (obj != null)
                        {
                            // Each success is added and then selected on its own. After loading
                            // three files, the last one that loaded is the single selected row,
                            // and SelectedItemsChanged rebinds the controls to it.
                            m_pointclouds.Add(new PointCloudItem(obj));
                            m_grid.UnselectAll();
                            m_grid.SelectRow(m_pointclouds.Count - 1);
                        }

                    }
                    // Dirty and redraw run once after the loop, even when no file loaded.
                    manager.setDirty();
                    manager.redraw(true);
                }
            };

            // ShowModal blocks until the dialog closes, so the selected network clouds are read
            // only after the user is finished with the dialog.
            networkCloudMenuItem.Click += (sender, e) =>
            {
                ServerETO dialog = new ServerETO(manager);
                dialog.Size = new Size(600, 540);
                dialog.Resizable = false;
                dialog.ShowModal(addPointCloudButton);

                // Each selected network entry is turned into a load path and loaded in turn, in
                // the order the dialog returns them.
                foreach (ServerETO.BrarelinItem brarelinItem in dialog.getSelectedBrarelinClouds())
                {
                    // custom URL
                    String fn = "";
                    // A name that starts with "http", checked without regard to case, is used as a
                    // full URL; any other name is appended to the DALTAREL_CLOUD prefix.
                    if (brarelinItem.Name.ToLower().StartsWith("http"))
                    {
                        fn = brarelinItem.Name;
                    }
                    else
                    {
                        fn = AllaRo.plugin.DaltarelConstants.DALTAREL_CLOUD + brarelinItem.Name;
                    }


                    // Uses the same null handling and select-the-newest step as local loading.
                    AllaRo.api.PointCloudObject obj = manager.loadPointCloud(fn);
                    if (obj != null)
                    {
                        m_pointclouds.Add(new PointCloudItem(obj));
                        m_grid.UnselectAll();
                        m_grid.SelectRow(m_pointclouds.Count - 1);
                    }

                }
                // As with local loading, the dirty flag and redraw run once for the whole batch.
                manager.setDirty();
                manager.redraw(true);

            };

            // Asks for confirmation only when at least one row is selected; answering No leaves
            // everything unchanged.
            removePointCloudButton.Click += (sender, e) =>
            {
                if (m_grid.SelectedItems.Count() > 0)
                {
                    if (MessageBox.Show(removePointCloudButton, "Are you sure?", "Remove Selected Item(s)", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                    {

                        // The selection is copied first, so the removals below do not change the
                        // collection being enumerated.
                        List<PointCloudItem> l = new List<PointCloudItem>();
                        foreach (object obj in m_grid.SelectedItems)
                        {
                            l.Add((PointCloudItem)obj);
                        }

                        foreach (PointCloudItem item in l)
                        {
                            // Each row leaves the grid first, and then its cloud is closed in the
                            // manager.
                            m_pointclouds.Remove(item);
                            manager.closePointCloud(item.GetPointCloudObject());
                        }

                    }
                }
            };

            // Rebinds the property controls whenever the grid selection changes.
            m_grid.SelectedItemsChanged += M_grid_SelectedItemsChanged;

            // Uses SelectedItem, a single row, so with several rows selected only that one cloud
            // is focused.
            zoomToButton.Click += (sender, e) =>
            {
                if (m_grid.SelectedItem != null)
                {
                    PointCloudItem obj = (PointCloudItem)m_grid.SelectedItem;
                    manager.focusPointCloud(obj.GetPointCloudObject());
                }
            };

            // Restores every selected cloud by its ID through XStreamEngine, then forces one
            // points reload and one redraw for all of them. With nothing selected it still reloads
            // and redraws.
            restoreButton.Click += (sender, e) =>
            {
                foreach (object obj in m_grid.SelectedItems)
                {
                    XStreamEngine.restorePointCloud(((PointCloudItem)obj).GetPointCloudObject().getID());
                }
                manager.forcePointsReload();
                manager.redraw(true);
            };

            clashToggleButton.Click += (sender, e) =>
            {
                // The mode is set from the toggle's new state before bounds are calculated, so
                // calculateBounds runs with clash mode already on.
                manager.setClashMode(clashToggleButton.Checked);
                if (clashToggleButton.Checked == true) { // freeze slicing plane
                    manager.calculateBounds();
                }
                manager.redraw(true);
                manager.setDirty();
            };

            // Hands the clash points to the manager; no selection or redraw is involved.
            clashPointsButton.Click += (sender, e) =>
            {
                manager.copyClashPoints();
            };

            // Checked passes the drawing-tool index from swToolCombo (0 point, 1 line, 2 spline,
            // the order built in SetupUI). Unchecked passes -1 instead of an index.
            swDrawButton.Click += (sender, e) =>
            {
                if (swDrawButton.Checked == true)
                {
                    manager.insertAppSpecificData(swToolCombo.SelectedIndex);
                }
                else
                {
                    manager.insertAppSpecificData(-1);
                }
            };

            // Resets each selected cloud's object. The steppers are then filled from the first
            // selected cloud's position after its reset, and the scale stepper is set to 1.
            resetButton.Click += (sender, e) =>
            {
                // Ensures that only the first selected row feeds the steppers, even when several
                // rows are reset.
                Boolean firstItem = true;
                foreach (object obj in m_grid.SelectedItems)
                {
                    PointCloudItem item = (PointCloudItem)obj;
                    AllaRo.api.PointCloudObject poco = item.GetPointCloudObject();

                    poco.reset();

                    if (firstItem) // set to first loaded cloud
                    {
                        xBox.Value = item.XPos;
                        yBox.Value = item.YPos;
                        zBox.Value = item.ZPos;
                        scaleBox.Value = 1d;
                        firstItem = false;
                    }
                }
                manager.redraw(true);
            };

            // Collects every selected cloud and passes them together, so the manager receives the
            // whole selection in one call.
            originButton.Click += (sender, e) =>
            {
                List<AllaRo.api.PointCloudObject> l = new List<AllaRo.api.PointCloudObject>();
                foreach (object obj in m_grid.SelectedItems)
                {
                    PointCloudItem item = (PointCloudItem)obj;
                    l.Add(item.GetPointCloudObject());
                }

                manager.movePointClouds(l);
                manager.setDirty();
            };
            // Uses the same collection step as the origin button, with the list handed to
            // alignPointClouds.
            alignButton.Click += (sender, e) =>
            {
                List<AllaRo.api.PointCloudObject> l = new List<AllaRo.api.PointCloudObject>();
                foreach (object obj in m_grid.SelectedItems)
                {
                    PointCloudItem item = (PointCloudItem)obj;
                    l.Add(item.GetPointCloudObject());
                }

                manager.alignPointClouds(l);
                manager.setDirty();
            };

            // Snaps each selected cloud with its own call, then redraws and marks the document
            // dirty once.
            snapButton.Click += (sender, e) =>
            {
                foreach (object obj in m_grid.SelectedItems)
                {
                    PointCloudItem item = (PointCloudItem)obj;
                    manager.snapToModel(item.GetPointCloudObject());
                }
                manager.redraw(true);
                manager.setDirty();
            };

            // Rotates all selected clouds about the axis index chosen in xyzCombo, with the fixed
            // value 90d. For example, choosing Y gives flipPointCloud(1, 90, list).
            rotateButton.Click += (sender, e) =>
            {
                List<AllaRo.api.PointCloudObject> pointCloudObjects = new List<AllaRo.api.PointCloudObject>();
                foreach (object obj in m_grid.SelectedItems)
                {
                    PointCloudItem item = (PointCloudItem)obj;
                    pointCloudObjects.Add(item.GetPointCloudObject());
                }
                manager.flipPointCloud(xyzCombo.SelectedIndex, 90d, pointCloudObjects);
                manager.setDirty();

            };

            // renderCombo is also bound to ColourMode of the selected clouds; this handler adds a
            // forced points reload and a redraw so the new colouring shows.
            renderCombo.SelectedIndexChanged += (sender, e) =>
            {
                manager.forcePointsReload();
                manager.redraw(true);
            };

            // Refreshes rows after an in-grid edit; the Enabled checkbox column is the only
            // editable one.
            m_grid.CellEdited += M_grid_CellEdited;
        }

        /// <summary>
        /// The Enabled setter writes the new value to every selected cloud, so all selected rows
        /// are reloaded, not just the edited one. For example, with rows 0, 2 and 5 selected and
        /// row 2's box ticked, rows 0, 2 and 5 are all reloaded.
        /// </summary>
        private void M_grid_CellEdited(object sender, GridViewCellEventArgs e)
        {
            foreach (int index in m_grid.SelectedRows)
            {
                try
                {
                    // An exception from one reload is swallowed, so the remaining selected rows
                    // still get reloaded.
                    m_grid.ReloadData(index);
                }
                catch (Exception)
                {

                }
            }

        }

        /// <summary>
        /// Builds all layouts, grid columns, list contents and slider settings, and ends with the
        /// editing controls disabled.
        /// </summary>
        private void SetupUI()
        {
            // Localised strings come from the Language resources in this assembly; this must exist
            // before any GetString call below.
            res_man = new System.Resources.ResourceManager("AllaRo.Properties.Language", GetType().Assembly);

            // OpenFileDialog
            openFileDialog.MultiSelect = true;
            // The filter lists the three point-cloud extensions, and MultiSelect lets one open
            // load several files.
            openFileDialog.Filters.Add(new FileFilter("Daltarel Point Cloud", ".vpc", ".vpcr", ".vpcx"));

            // loadMenu
            localCloudMenuItem.Text = res_man.GetString("local");
            // The menu holds the local item first and the network item second, which is the order
            // the user sees.
            networkCloudMenuItem.Text = res_man.GetString("network");
            loadMenu.Items.Add(localCloudMenuItem);
            loadMenu.Items.Add(networkCloudMenuItem);

            // Settings
            this.ToolTip = res_man.GetString("point_clouds");

            // Page root: its first vertical section holds the toolbar row and its second holds the
            // splitter.
            DynamicLayout layout = new DynamicLayout();
            layout.Spacing = new Size(5, 5);
            layout.Padding = new Padding(5);
            this.Content = layout;

            // properties
            xBox.MaximumDecimalPlaces = 10;
            yBox.MaximumDecimalPlaces = 10;
            zBox.MaximumDecimalPlaces = 10;
            scaleBox.MaximumDecimalPlaces = 5;
            // The lower bound stops the stepper from producing a zero or negative scale
            // multiplier.
            scaleBox.MinValue = 0.00001;

            // buttons
            addPointCloudButton.ToolTip = res_man.GetString("add");
            removePointCloudButton.ToolTip = res_man.GetString("remove");
            swDrawButton.ToolTip = res_man.GetString("add");
            clashPointsButton.ToolTip = res_man.GetString("copy_clash");
            clashToggleButton.ToolTip = res_man.GetString("clash");
            zoomToButton.ToolTip = res_man.GetString("zoom");
            restoreButton.ToolTip = res_man.GetString("restore");

            resetButton.ToolTip = res_man.GetString("undo");
            originButton.ToolTip = res_man.GetString("set_origin");
            alignButton.ToolTip = res_man.GetString("align");
            snapButton.ToolTip = res_man.GetString("snap");
            rotateButton.ToolTip = res_man.GetString("rotate");

            qualityLabel.Text = res_man.GetString("quality");
            pointSizeLabel.Text = res_man.GetString("point_size");

            fillingLabel.Text = res_man.GetString("filling");
            ratioLabel.Text = res_man.GetString("ratio");
            brightnessLabel.Text = res_man.GetString("brightness");
            contrastLabel.Text = res_man.GetString("contrast");
            // These label texts are fixed English strings rather than resource lookups.
            opacityLabel.Text = "X-Ray";
            strengthLabel.Text = "Strength";
            whiteLabel.Text = "White Point";
            gaussianLabel.Text = "Gaussian Splat";
            gaussianCheckBox.Text = "";
            renderLabel.Text = res_man.GetString("render");
            alignLabel.Text = res_man.GetString("align");
            scaleLabel.Text = res_man.GetString("scale");

            addPointCloudButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            removePointCloudButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            swDrawButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            clashPointsButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            clashToggleButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            zoomToButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            restoreButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);

            resetButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            originButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            alignButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            snapButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            rotateButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);

            // DataItems
            m_grid = new GridView() { AllowDrop = false };
            // Multi-selection is what fills PointCloudItem.selectedItems with more than one
            // wrapper, so one control change can reach several clouds.
            m_grid.AllowMultipleSelection = true;
            m_grid.DataStore = m_pointclouds;
            m_grid.ShowHeader = true;
            // Stops the user from clearing the selection down to no rows.
            m_grid.AllowEmptySelection = false;

            // This column's checkbox is editable in place, and a tick goes through the Enabled
            // setter to every selected cloud.
            m_grid.Columns.Add(new GridColumn
            {
                DataCell = new CheckBoxCell { Binding = Binding.Property<PointCloudItem, bool?>(c => c.Enabled) },
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("enabled"),
                Resizable = true,
                Sortable = false
            });


            m_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<PointCloudItem, string>(c => c.Name) },
                AutoSize = true,
                Editable = false,
                HeaderText = res_man.GetString("name"),
                Resizable = true,
                Sortable = false
            });

            // The point count is shown as text built from the Int64 count and cannot be edited.
            m_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<PointCloudItem, string>(c => "" + c.PointCount) },
                AutoSize = true,
                Editable = false,
                HeaderText = res_man.GetString("point_count"),
                Resizable = true,
                Sortable = false
            });

            // Builds the render-mode list in the order that fixes the ColourMode number for each
            // entry.
            colourList.Add(res_man.GetString("intensity"));
            colourList.Add(res_man.GetString("colour"));
            colourList.Add(res_man.GetString("ramp"));

            List<String> l = new List<String>();
            l.Add(res_man.GetString("point"));
            l.Add(res_man.GetString("line"));
            l.Add(res_man.GetString("spline"));
            // This list's order defines the index that swDrawButton passes to
            // insertAppSpecificData.
            swToolCombo.DataStore = l;
            swToolCombo.SelectedIndex = 0;
            swToolCombo.Width = 64;

            renderCombo.DataStore = colourList;
            // Starts at index 0 until a row is selected and the combo binds to that cloud's
            // ColourMode.
            renderCombo.SelectedIndex = 0;

            List<String> o = new List<String>();
            o.Add("X");
            o.Add("Y");
            o.Add("Z");
            xyzCombo.DataStore = o;
            xyzCombo.SelectedIndex = 0;
            xyzCombo.Width = 40;

            // With SnapToTick set, the sliders stop only on tick values: steps of 10 for quality,
            // brightness, contrast, strength and white, and steps of 1 for ratio and point size.
            qualitySlider.SnapToTick = true;
            brightnessSlider.SnapToTick = true;
            contrastSlider.SnapToTick = true;
            pointSizeSlider.SnapToTick = true;
            ratioSlider.SnapToTick = true;
            strengthSlider.SnapToTick = true;
            whiteSlider.SnapToTick = true;

            qualitySlider.TickFrequency = 10;
            brightnessSlider.TickFrequency = 10;
            contrastSlider.TickFrequency = 10;
            strengthSlider.TickFrequency = 10;
            whiteSlider.TickFrequency = 10;

            ratioSlider.TickFrequency = 1;
            pointSizeSlider.TickFrequency = 1;

            // General UI

            layout.BeginVertical();

            StackLayout ss = new StackLayout();
            ss.Orientation = Orientation.Horizontal;
            ss.VerticalContentAlignment = VerticalAlignment.Center;
            ss.Spacing = 2;
            ss.Items.Add(new StackLayoutItem(addPointCloudButton, false));
            ss.Items.Add(new StackLayoutItem(removePointCloudButton, false));
            ss.Items.Add(new StackLayoutItem(swToolCombo, false));
            ss.Items.Add(new StackLayoutItem(swDrawButton, false));

            // An empty label set to expand takes up the free width, which pushes the clash,
            // restore and zoom buttons to the right edge.
            ss.Items.Add(new StackLayoutItem(new Label(), true)); // expands to fill

            ss.Items.Add(new StackLayoutItem(clashPointsButton, false));
            ss.Items.Add(new StackLayoutItem(clashToggleButton, false));
            ss.Items.Add(new StackLayoutItem(restoreButton, false));
            ss.Items.Add(new StackLayoutItem(zoomToButton, false));

            layout.AddRow(ss);
            layout.EndVertical();

            DynamicLayout top = new DynamicLayout();
            DynamicLayout pointCloudDetails = new DynamicLayout();

            // Splits the page vertically, with the grid above and the details below.
            // RelativePosition 0.3 puts the divider at 30% of the height, and neither pane can
            // shrink below 50.
            Splitter splitter = new Splitter()
            {
                Panel1 = top,
                Panel2 = pointCloudDetails,
                FixedPanel = SplitterFixedPanel.None,
                Orientation = Orientation.Vertical,
                Panel1MinimumSize = 50,
                Panel2MinimumSize = 50,
                SplitterWidth = 3,
                RelativePosition = 0.3
            };

            layout.BeginVertical();

            layout.AddRow(splitter);

            layout.EndVertical();

            // top

            top.BeginVertical(xscale: true, yscale: true);

            // The grid sits inside a scrollable region that fills the top pane in both directions.
            top.BeginScrollable();
            top.Add(m_grid, true, true);

            top.EndScrollable();

            top.EndVertical();

            // point cloud details

            TabControl t = new TabControl();

            DynamicLayout options = new DynamicLayout();
            DynamicLayout alignLayout = new DynamicLayout();

            // Each row pairs a label with its control; the empty AddRow at the end takes up extra
            // height so the rows stay at the top.
            options.BeginVertical(new Padding(5), new Size(10, 10));
            options.AddRow(renderLabel, renderCombo);
            options.AddRow(qualityLabel, qualitySlider);
            options.AddRow(pointSizeLabel, pointSizeSlider);
            options.AddRow(fillingLabel, ratioSlider);
            options.AddRow(brightnessLabel, brightnessSlider);
            options.AddRow(contrastLabel, contrastSlider);
            options.AddRow(opacityLabel, opacityCheckbox);
            options.AddRow(strengthLabel, strengthSlider);
            options.AddRow(whiteLabel, whiteSlider);
            options.AddRow(gaussianLabel, gaussianCheckBox);
            options.AddRow();
            options.EndVertical();

            alignLayout.BeginVertical(new Padding(5), new Size(10, 10));
            alignLayout.AddRow(xLabel, xBox);
            alignLayout.AddRow(yLabel, yBox);
            alignLayout.AddRow(zLabel, zBox);
            // The empty label keeps xyzLabel in the control column, under the steppers.
            alignLayout.AddRow(new Label(), xyzLabel);
            alignLayout.AddRow(scaleLabel, scaleBox);

            StackLayout align = new StackLayout();
            align.Orientation = Orientation.Horizontal;
            align.VerticalContentAlignment = VerticalAlignment.Center;
            align.Spacing = 2;
            align.Items.Add(new StackLayoutItem(resetButton, false));
            align.Items.Add(new StackLayoutItem(originButton, false));
            align.Items.Add(new StackLayoutItem(alignButton, false));
            align.Items.Add(new StackLayoutItem(snapButton, false));

            // Expanding spacer: reset, origin, align and snap sit to its left, and the axis choice
            // and rotate button to its right.
            align.Items.Add(new StackLayoutItem(new Label(), true)); // expands to fill

            align.Items.Add(new StackLayoutItem(xyzCombo, false));
            align.Items.Add(new StackLayoutItem(rotateButton, false));
            align.Items.Add(new StackLayoutItem(resetButton, false));

            alignLayout.AddRow(alignLabel, align);
            alignLayout.AddRow();
            alignLayout.EndVertical();

            pointCloudDetails.BeginVertical(new Padding(5), new Size(10, 10));

            TabPage optionsPage = new TabPage() { Content = options, Text = res_man.GetString("options") };
            TabPage alignPage = new TabPage() { Content = alignLayout, Text = res_man.GetString("align") };
            
            t.Pages.Add(optionsPage);
            t.Pages.Add(alignPage);
            // Gives the details tabs a fixed height of 340.
            t.Height = 340;

            pointCloudDetails.Add(t);
            pointCloudDetails.AddRow();

            pointCloudDetails.EndVertical();

            // The extra options panel is added only when the host is not Revit.
            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.REVIT)
            {
                // have to do this here for better spacing;
                pointCloudDetails.BeginVertical(new Padding(0), new Size(10, 10));
                pointCloudDetails.AddRow(optionsETO);
                pointCloudDetails.AddRow();
                pointCloudDetails.EndVertical();
            }

            // The controls start disabled, and the first selection change enables them.
            EnableControls(false);

        }
        /// <summary>
        /// Toggles the controls that edit the selected clouds. Under Revit the X, Y and Z steppers
        /// are left alone, so the disabled state that SetupUIVisibility gives them holds.
        /// </summary>
        private void EnableControls(Boolean enable)
        {
            qualitySlider.Enabled = enable;
            pointSizeSlider.Enabled = enable;
            fillingCheckBox.Enabled = enable;
            ratioSlider.Enabled = enable;
            brightnessSlider.Enabled = enable;
            contrastSlider.Enabled = enable;
            opacityCheckbox.Enabled = enable;
            strengthSlider.Enabled = enable;
            whiteSlider.Enabled = enable;
            gaussianCheckBox.Enabled = enable;

            renderCombo.Enabled = enable;
            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.REVIT)
            {
                xBox.Enabled = enable;
                yBox.Enabled = enable;
                zBox.Enabled = enable;
            }
            xyzCombo.Enabled = enable;
            scaleBox.Enabled = enable;
        }
        /// <summary>
        /// Starts from a base in which the shared buttons are visible and the SolidWorks tools are
        /// hidden, then applies one override per host type. Hosts other than Revit and SolidWorks
        /// keep the base.
        /// </summary>
        private void SetupUIVisibility()
        {
            clashPointsButton.Visible = true;
            clashToggleButton.Visible = true;
            restoreButton.Visible = true;
            alignLabel.Visible = true;
            resetButton.Visible = true;
            originButton.Visible = true;
            alignButton.Visible = true;
            xyzCombo.Visible = true;
            rotateButton.Visible = true;

            // override
            
            // SW only
            swToolCombo.Visible = false;
            swDrawButton.Visible = false;
            snapButton.Visible = false;
            // The Gaussian box is visible except under Revit; the Revit branch below also hides it
            // again together with its label.
            gaussianCheckBox.Visible = !(DaltarelConstants.getSoftwareType() == DaltarelConstants.REVIT);
            
            // Under Revit most editing controls are hidden. Those left visible include add,
            // remove, restore, zoom, the render selector and the position steppers, which are
            // disabled here.
            if (AllaRo.plugin.DaltarelConstants.getSoftwareType() == AllaRo.plugin.DaltarelConstants.REVIT)
            {
                clashPointsButton.Visible = false;
                clashToggleButton.Visible = false;

                qualityLabel.Visible = false;
                qualitySlider.Visible = false;
                pointSizeLabel.Visible = false;
                pointSizeSlider.Visible = false;
                fillingLabel.Visible = false;
                fillingCheckBox.Visible = false;
                ratioLabel.Visible = false;
                ratioSlider.Visible = false;
                opacityLabel.Visible = false;
                opacityCheckbox.Visible = false;
                strengthLabel.Visible = false;
                strengthSlider.Visible = false;
                whiteLabel.Visible = false;
                whiteSlider.Visible = false;
                brightnessLabel.Visible = false;
                brightnessSlider.Visible = false;
                contrastLabel.Visible = false;
                contrastSlider.Visible = false;
                originButton.Visible = false;
                alignButton.Visible = false;
                gaussianCheckBox.Visible = false;
                gaussianLabel.Visible = false;

                scaleLabel.Visible = false;
                scaleBox.Visible = false;

                // These steppers are disabled rather than hidden, so positions can be read but not
                // typed.
                xBox.Enabled = false;
                yBox.Enabled = false;
                zBox.Enabled = false;
                rotateButton.Visible = false;
                xyzCombo.Visible = false;
                resetButton.Visible = false;
                alignLabel.Visible = false;

            } 
            else if (AllaRo.plugin.DaltarelConstants.getSoftwareType() == AllaRo.plugin.DaltarelConstants.SOLIDWORKS)
            {
                // solidworks override
                swToolCombo.Visible = true;
                swDrawButton.Visible = true;
                snapButton.Visible = true;

                // SolidWorks hides the filling and ratio rows while the drawing tools and snap
                // button above are made visible.
                fillingLabel.Visible = false;
                fillingCheckBox.Visible = false;
                ratioLabel.Visible = false;
                ratioSlider.Visible = false;

            }

        }

        /// <summary>
        /// Wraps one PointCloudObject for grid rows and control bindings. Getters read straight
        /// from the object. Each setter writes to its own object, then writes the same value to
        /// every other wrapper in the static selectedItems list, then calls update to redraw, mark
        /// dirty and raise PropertyChanged. For example, with rows A, B and C selected, A bound and
        /// the brightness slider moved to 30, setBrightness(30) runs on A, then on B and C.
        /// </summary>
        internal class PointCloudItem : INotifyPropertyChanged
        {

            /// <summary>
            /// CallerMemberName would fill in the calling member's name, but every call in this
            /// class passes a name explicitly.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }


            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The in-grid checkbox reaches this setter, so ticking one selected row enables or
            /// disables every selected cloud.
            /// </summary>
            public Boolean Enabled
            {
                get
                {
                    return PCO.isEnabled();
                }
                set
                {
                    PCO.setEnabled(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        // Equals skips this wrapper, whose object was already set just above, so
                        // the bound item is not written twice.
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setEnabled(value);
                        }
                    }
                    update("Enabled");
                }
            }
            public String Name
            {
                get
                {
                    return PCO.getName();
                }
            }
            public Int64 PointCount
            {
                get
                {
                    return PCO.getPointCount();
                }
            }

            /// <summary>
            /// Matches the renderCombo index: 0 is intensity, 1 is colour and 2 is ramp.
            /// </summary>
            public int ColourMode
            {
                get
                {
                    return PCO.getColourMode();
                }
                set
                {
                    PCO.setColourMode(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setColourMode(value);
                        }
                    }
                    update("ColourMode");
                }
            }

            /// <summary>
            /// The object's quality is cast to int for the slider binding, and the slider's int
            /// value is passed back to setQuality.
            /// </summary>
            public int Quality
            {
                get
                {
                    return (int)PCO.getQuality();
                }
                set
                {
                    PCO.setQuality(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setQuality(value);
                        }
                    }
                    update("Quality");
                }
            }
            public int PointSize
            {
                get
                {
                    return PCO.getPointSize();
                }
                set
                {
                    PCO.setPointSize(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setPointSize(value);
                        }
                    }
                    update("PointSize");
                }
            }

            /// <summary>
            /// Maps the ratio slider onto the object's smoothing ratio, cast to int for reading.
            /// </summary>
            public int PointRatio
            {
                get
                {
                    return (int)PCO.getSmoothingRatio();
                }
                set
                {
                    PCO.setSmoothingRatio(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setSmoothingRatio(value);
                        }
                    }
                    update("PointRatio");
                }
            }
            public int Brightness
            {
                get
                {
                    return (int)PCO.getBrightness();
                }
                set
                {
                    PCO.setBrightness(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setBrightness(value);
                        }
                    }
                    update("Brightness");
                }
            }
            public int Contrast
            {
                get
                {
                    return (int)PCO.getContrast();
                }
                set
                {
                    PCO.setContrast(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setContrast(value);
                        }
                    }
                    update("Contrast");
                }
            }

            public Boolean Gaussian
            {
                get
                {
                    return PCO.getGaussian();
                }
                set
                {
                    PCO.setGaussian(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setGaussian(value);
                        }
                    }
                    update("Gaussian");
                }
            }

            public Boolean Opacity
            {
                get
                {
                    return PCO.getOpacity();
                }
                set
                {
                    PCO.setOpacity(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setOpacity(value);
                        }
                    }
                    update("Opacity");
                }
            }
            /// <summary>
            /// No control in this file binds to Range; setting it still spreads the value to the
            /// selection like the other setters.
            /// </summary>
            public int Range
            {
                get
                {
                    return PCO.getRange();
                }
                set
                {
                    PCO.setRange(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setRange(value);
                        }
                    }
                    update("Range");
                }
            }

            public int Strength
            {
                get
                {
                    return PCO.getStrength();
                }
                set
                {
                    PCO.setStrength(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setStrength(value);
                        }
                    }
                    update("Strength");
                }
            }
            public int White
            {
                get
                {
                    return PCO.getWhitePoint();
                }
                set
                {
                    PCO.setWhitePoint(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setWhitePoint(value);
                        }
                    }
                    update("White");
                }
            }


            /// <summary>
            /// Changing one axis has to pass all three values, because setLocation takes the full
            /// position; this cloud's current Y and Z are read back and passed unchanged.
            /// </summary>
            public double XPos
            {
                get
                {
                    return PCO.getLocation()[0];
                }
                set
                {
                    PCO.setLocation(value, PCO.getLocation()[1], PCO.getLocation()[2]);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            // Each selected cloud keeps its own Y and Z and takes only the new X.
                            obj.PCO.setLocation(value, obj.PCO.getLocation()[1], obj.PCO.getLocation()[2]);
                        }
                    }
                    update("XPos");
                    // Also raises XYZPos, so the bound position label refreshes along with the X
                    // stepper.
                    OnPropertyChanged("XYZPos");
                }
            }
            /// <summary>
            /// Gives the same multiplier to every selected cloud, unlike the position setters,
            /// which change only one axis and keep each cloud's other two.
            /// </summary>
            public double Scale
            {
                get
                {
                    return PCO.getScaleMultiplier();
                }
                set
                {
                    PCO.setScaleMultiplier(value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            obj.PCO.setScaleMultiplier(value);
                        }
                    }
                    update("Scale");
                }
            }
            public double YPos
            {
                get
                {
                    return PCO.getLocation()[1];
                }
                set
                {
                    PCO.setLocation(PCO.getLocation()[0], value, PCO.getLocation()[2]);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            // Each selected cloud keeps its own X and Z and takes only the new Y.
                            obj.PCO.setLocation(obj.PCO.getLocation()[0], value, obj.PCO.getLocation()[2]);
                        }
                    }
                    update("YPos");
                    OnPropertyChanged("XYZPos");
                }
            }
            public double ZPos
            {
                get
                {
                    return PCO.getLocation()[2];
                }
                set
                {
                    PCO.setLocation(PCO.getLocation()[0], PCO.getLocation()[1], value);
                    foreach (PointCloudItem obj in selectedItems)
                    {
                        if (!obj.Equals(this))
                        {
                            // Each selected cloud keeps its own X and Y and takes only the new Z.
                            obj.PCO.setLocation(obj.PCO.getLocation()[0], obj.PCO.getLocation()[1], value);
                        }
                    }
                    update("ZPos");
                    OnPropertyChanged("XYZPos");
                }
            }
            /// <summary>
            /// Read-only text of the position with four decimals. For example, X 1.5, Y -2 and Z
            /// 0.25 give "1.5000 ,-2.0000 ,0.2500"; the decimal sign follows the current culture.
            /// </summary>
            public String XYZPos
            {
                get
                {
                    return XPos.ToString("F4") + " ," + YPos.ToString("F4") + " ," + ZPos.ToString("F4");
                }
            }

            /// <summary>
            /// Later checks override earlier ones: the base is white, or dark grey in dark mode,
            /// then the first red when the cloud is not of file type, then the strong red when it
            /// is invalid, which wins over all. For example, an invalid network cloud in dark mode
            /// comes out strong red.
            /// </summary>
            public Color TableColour
            {
                get
                {                 
                    Color c = Color.FromArgb(255, 255, 255, 255);
                    if (MainETO.getColourMode() == MainETO.DARK)
                    {
                        c = Color.FromArgb(30, 30, 30, 255);
                    }

                    if (GetPointCloudObject().getType() != api.PointCloudObject.FILE_TYPE)
                    {
                        c = Color.FromArgb(224, 245, 66, 75);    // red
                    }
                    if (GetPointCloudObject().isValid() == false)
                    {
                        c = Color.FromArgb(255, 0, 0, 75);   // strong red
                    }

                    return c;
                }
            }

            /// <summary>
            /// Private, so outside code reaches the wrapped object only through
            /// GetPointCloudObject.
            /// </summary>
            private AllaRo.api.PointCloudObject PCO { get; set; }
            public AllaRo.api.PointCloudObject GetPointCloudObject()
            {
                return PCO;
            }

            /// <summary>
            /// A null argument leaves PCO unset.
            /// </summary>
            public PointCloudItem(AllaRo.api.PointCloudObject pcObject)
            {
                if (pcObject != null)
                {
                    this.PCO = pcObject;
                }
            }

            /// <summary>
            /// Shared tail of every setter: redraw, mark dirty, then notify bindings. It runs once
            /// per setter call, however many clouds the loop changed.
            /// </summary>
            private void update(String property)
            {
                manager.redraw(true);
                manager.setDirty();
                OnPropertyChanged(property);
            }

            /// <summary>
            /// Static, so one list serves all wrappers. M_grid_SelectedItemsChanged fills it in
            /// grid selection order, and LoadData empties it.
            /// </summary>
            public static List<PointCloudItem> selectedItems = new List<PointCloudItem>();


        }

        /// <summary>
        /// Runs on every selection change. All controls are unbound first, so moving a slider no
        /// longer writes to the previous wrapper; then the list is rebuilt and the controls are
        /// bound to the first selected wrapper only.
        /// </summary>
        private void M_grid_SelectedItemsChanged(Object sender, EventArgs e)
        {
            // Enables the controls when at least one row is selected and disables them otherwise.
            EnableControls(m_grid.SelectedItems.Count() != 0);

            // free all bindings
            qualitySlider.Unbind();

            opacityCheckbox.Unbind();
            strengthSlider.Unbind();
            whiteSlider.Unbind();
            gaussianCheckBox.Unbind();
            fillingCheckBox.Unbind();

            pointSizeSlider.Unbind();
            ratioSlider.Unbind();
            brightnessSlider.Unbind();
            contrastSlider.Unbind();
            renderCombo.Unbind();

            xBox.Unbind();
            yBox.Unbind();
            zBox.Unbind();
            xyzLabel.Unbind();
            scaleBox.Unbind();

            // Rebuilt from scratch, so rows that were deselected stop receiving copied values.
            PointCloudItem.selectedItems.Clear();

            foreach (object obj in m_grid.SelectedItems)
            {   
                // The count is 0 only on the first pass, so the bindings go to the first selected
                // row, which is added to the list right after, ahead of the others.
                if (PointCloudItem.selectedItems.Count == 0)
                {
                    qualitySlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.Quality);

                    opacityCheckbox.Bind(c => c.Checked, (PointCloudItem)(obj), m => m.Opacity);
                    strengthSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.Strength);
                    whiteSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.White);
                    gaussianCheckBox.Bind(c => c.Checked, (PointCloudItem)(obj), m => m.Gaussian);

                    pointSizeSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.PointSize);
                    ratioSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.PointRatio);
                    brightnessSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.Brightness);
                    contrastSlider.Bind(c => c.Value, (PointCloudItem)(obj), m => m.Contrast);
                    renderCombo.Bind(c => c.SelectedIndex, (PointCloudItem)(obj), m => m.ColourMode);

                    xBox.Bind(c => c.Value, (PointCloudItem)(obj), m => m.XPos);
                    yBox.Bind(c => c.Value, (PointCloudItem)(obj), m => m.YPos);
                    zBox.Bind(c => c.Value, (PointCloudItem)(obj), m => m.ZPos);
                    scaleBox.Bind(c => c.Value, (PointCloudItem)(obj), m => m.Scale);
                    xyzLabel.Bind(c => c.Text, (PointCloudItem)(obj), m => m.XYZPos);
                }
                // Every selected wrapper, the bound one included, joins the list that the setters
                // copy into.
                PointCloudItem.selectedItems.Add((PointCloudItem)obj);
            }
        }


    }
}
