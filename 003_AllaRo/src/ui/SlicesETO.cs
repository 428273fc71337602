/*
 * Shows the plugin manager's slices in an editable grid and turns clicks on its buttons, check
 * boxes and steppers into calls on that manager. The constructor runs five setup steps in a fixed
 * order: building the controls and grid, loading icons, hiding controls by host software,
 * attaching handlers, and loading the rows. Each grid row is a SliceItem that reads and writes its
 * Slice directly, redraws, and marks the document dirty. When the selection changes, the setting
 * controls are rebound to the first selected row, and SliceItem setters copy most edits to every
 * other selected row through a shared static list. The manager, grid, row collection and resource
 * manager are static, so the nested classes and the static helpers can reach them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using AllaRo.api;
using AllaRo.plugin;
using Eto.Forms;

namespace AllaRo.ui
{
    public class SlicesETO : Eto.Forms.TabPage
    {
        /// <summary>
        /// Static so that SliceItem.update can reach it as SlicesETO.manager. Each construction
        /// overwrites it, so all rows talk to the manager passed to the most recent SlicesETO.
        /// </summary>
        private static PluginManagerInterface manager;

        #region controls

        private Eto.Forms.Button addButton = MainETO.CreateButton();
        /// <summary>
        /// Static because the static CheckSliceConfigurations must cancel edits and reload rows on
        /// it. It is created in SetupUI, so that method must run before anything touches the grid.
        /// </summary>
        private static Eto.Forms.GridView m_grid;
        private Eto.Forms.Button removeButton = MainETO.CreateButton();
        private Eto.Forms.Button twoPointButton = MainETO.CreateButton();
        private Eto.Forms.Button sliceFromPlaneButton = MainETO.CreateButton();
        private Eto.Forms.Button csvExportButton = MainETO.CreateButton();
        private Eto.Forms.Button vectorButton = MainETO.CreateButton();
        private Eto.Forms.Button outlineButton = MainETO.CreateButton();
        private Eto.Forms.Button positionSliceButton = MainETO.CreateButton();
        private Eto.Forms.Button planeFromSliceButton = MainETO.CreateButton();
        private Eto.Forms.Button positionWidthSliceButton = MainETO.CreateButton();
        private Eto.Forms.Button curveButton = MainETO.CreateButton();
        private Eto.Forms.Button planeButton = MainETO.CreateButton();
        private Eto.Forms.Button stepLeftButton = MainETO.CreateButton();
        private Eto.Forms.Button stepRightButton = MainETO.CreateButton();
        /// <summary>
        /// Set to indeterminate while a CSV report is written, and reset once the report is done.
        /// </summary>
        private Eto.Forms.ProgressBar progressBar = new Eto.Forms.ProgressBar();
        /// <summary>
        /// Kept as a field so the CSV filter added in SetupUI is still in place on every export.
        /// </summary>
        private Eto.Forms.SaveFileDialog saveFileDialog = new Eto.Forms.SaveFileDialog();

        private Eto.Forms.CheckBox lockCheckBox = new Eto.Forms.CheckBox();
        private Eto.Forms.CheckBox nativeCheckBox = new Eto.Forms.CheckBox();
        private Eto.Forms.CheckBox attachCheckBox = new Eto.Forms.CheckBox();
        private Eto.Forms.CheckBox highlightCheckBox = new Eto.Forms.CheckBox();
        private Eto.Forms.CheckBox perspectiveCheckBox = new Eto.Forms.CheckBox();
        private Eto.Forms.CheckBox clippingCheckBox = new Eto.Forms.CheckBox();

        private Eto.Forms.NumericStepper widthStepper = new Eto.Forms.NumericStepper();
        private Eto.Forms.NumericStepper stepStepper = new Eto.Forms.NumericStepper();
        private Eto.Forms.Label widthLabel = new Eto.Forms.Label();
        private Eto.Forms.Label stepLabel = new Eto.Forms.Label();

        /// <summary>
        /// Created in SetupUI and read again later by generateReport to show the completion
        /// message.
        /// </summary>
        private static System.Resources.ResourceManager res_man;

        /// <summary>
        /// The grid's DataStore. Because it is an ObservableCollection, adding or removing items
        /// here adds or removes grid rows. The index of an item in this collection is its grid row
        /// index. The add handlers rely on this when they select Count - 1, and
        /// CheckSliceConfigurations relies on it when it reloads row i.
        /// </summary>
        private static ObservableCollection<SliceItem> m_slices = new ObservableCollection<SliceItem>();


        #endregion controls

        /// <summary>
        /// Constructor for the GUI. This will set up the UI from scratch, as well as the
        /// underlying daltarel parameters.
        /// </summary>
        /// <param name="plugin">The plugin manager object controlling this interface.</param>
        public SlicesETO(PluginManagerInterface plugin)
        {
            // The manager is stored first. The later steps need it: the handlers call it, and
            // LoadData fills the grid from it. SetupUI must come before SetupListeners because the
            // handlers attach to m_grid, which SetupUI creates. LoadData comes last, so the rows
            // appear only once the grid and its handlers exist.
            manager = plugin;
            SetupUI();
            RebuildIcons();
            SetupUIVisibility();
            SetupListeners();
            LoadData();
        }

        /// <summary>
        /// Public so the icons can be rebuilt again later. It sets the tab's own image and one
        /// image for each button. The named colour arguments tint the add icon green and the remove
        /// icon red.
        /// </summary>
        public void RebuildIcons()
        {
            base.Image = MainETO.SVGtoBitmap("layers.svg");

            addButton.Image = MainETO.SVGtoBitmap("plus-circle.svg", green: 0.75F);
            removeButton.Image = MainETO.SVGtoBitmap("minus-circle.svg", red: 1, green: 0, blue: 0);
            twoPointButton.Image = MainETO.SVGtoBitmap("divide.svg");
            sliceFromPlaneButton.Image = MainETO.SVGtoBitmap("external-link.svg");
            csvExportButton.Image = MainETO.SVGtoBitmap("file-text.svg");
            vectorButton.Image = MainETO.SVGtoBitmap("edit-3.svg");
            outlineButton.Image = MainETO.SVGtoBitmap("align-justify.svg");
            positionSliceButton.Image = MainETO.SVGtoBitmap("crosshair.svg");
            planeFromSliceButton.Image = MainETO.SVGtoBitmap("external-link.svg");
            positionWidthSliceButton.Image = MainETO.SVGtoBitmap("divide.svg");
            curveButton.Image = MainETO.SVGtoBitmap("git-branch.svg");
            planeButton.Image = MainETO.SVGtoBitmap("layers.svg");
            stepLeftButton.Image = MainETO.SVGtoBitmap("skip-back.svg");
            stepRightButton.Image = MainETO.SVGtoBitmap("skip-forward.svg");
        }

        /// <summary>
        /// Rebuilds every row from manager.getSlices(). The collection is cleared first, so calling
        /// this again replaces the rows instead of adding a second copy of them.
        /// </summary>
        public void LoadData()
        {
            m_slices.Clear();
            foreach (Slice sl in manager.getSlices())
            {
                SliceItem item = new SliceItem(sl);
                
                m_slices.Add(item);
            }
            // The shared selection list still holds items from before the reload. Clearing it
            // stops later setters from copying values into slices that no longer have a row.
            SliceItem.selectedItems.Clear();
        }

        /// <summary>
        /// Construct all of the setting objects.
        /// </summary>
        void SetupUI()
        {
            //setting up the UI
            res_man = new System.Resources.ResourceManager("AllaRo.Properties.Language", this.GetType().Assembly);
            // The tab's tooltip and every label below are looked up by key in the language
            // resources, so the text follows the UI culture.
            base.ToolTip = res_man.GetString("slices");

            saveFileDialog.Filters.Add(new Eto.Forms.FileFilter("CSV File", ".csv"));

            // Every button is a square of MainETO.ICON_SIZE, so the toolbars line up.
            addButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            removeButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            twoPointButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            sliceFromPlaneButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            csvExportButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            vectorButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            outlineButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            positionSliceButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            planeFromSliceButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            positionWidthSliceButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            curveButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            planeButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            stepLeftButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            stepRightButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);

            addButton.ToolTip = res_man.GetString("add");
            removeButton.ToolTip = res_man.GetString("remove");
            twoPointButton.ToolTip = res_man.GetString("two_point");
            sliceFromPlaneButton.ToolTip = res_man.GetString("slice_from_plane");
            csvExportButton.ToolTip = res_man.GetString("csv");
            vectorButton.ToolTip = res_man.GetString("vector");
            outlineButton.ToolTip = res_man.GetString("outline");
            positionSliceButton.ToolTip = res_man.GetString("position_slice");
            planeFromSliceButton.ToolTip = res_man.GetString("plane_from_slice");
            positionWidthSliceButton.ToolTip = res_man.GetString("position_between");
            curveButton.ToolTip = res_man.GetString("align_curve");
            planeButton.ToolTip = res_man.GetString("align_plane");

            lockCheckBox.Text = res_man.GetString("locked");
            nativeCheckBox.Text = res_man.GetString("native");
            attachCheckBox.Text = res_man.GetString("attach");
            highlightCheckBox.Text = res_man.GetString("highlight");
            perspectiveCheckBox.Text = res_man.GetString("perspective");
            widthLabel.Text = res_man.GetString("width");
            stepLabel.Text = res_man.GetString("step");
            clippingCheckBox.Text = res_man.GetString("clipping");

            // Whole numbers are shown by default. A value that has a fraction can still show up to
            // ten decimal places.
            widthStepper.DecimalPlaces = 0;
            widthStepper.MaximumDecimalPlaces = 10;
            stepStepper.DecimalPlaces = 0;
            stepStepper.MaximumDecimalPlaces = 10;

            // Multiple selection must stay on: the settings panel and SliceItem's shared
            // selectedItems list both work with several selected rows. The Enabled and Name
            // columns are editable in place, and each edit goes through the row's SliceItem
            // setter.
            m_grid = new Eto.Forms.GridView
            {
                AllowDrop = false,
                AllowMultipleSelection = true,
                DataStore = m_slices,
                ShowHeader = true,

                Columns =
                {
                    new Eto.Forms.GridColumn
                    {
                        // CheckBoxCell binds to bool?, so the non-nullable Enabled property is
                        // bound through a bool? binding.
                        DataCell = new Eto.Forms.CheckBoxCell { Binding = Eto.Forms.Binding.Property<SliceItem, bool?>(c => c.Enabled) },
                        AutoSize = true,
                        Editable = true,
                        HeaderText = res_man.GetString("enabled"),
                        Resizable = true,
                        Sortable = false,
                    },

                    new Eto.Forms.GridColumn
                    {
                        DataCell = new Eto.Forms.TextBoxCell { Binding = Eto.Forms.Binding.Property<SliceItem, string>(c => c.Name) },
                        AutoSize = true,
                        Editable = true,
                        HeaderText = res_man.GetString("name"),
                        Resizable = true,
                        Sortable = false,
                    },


                },
            };
            // The colour column is added only when the host is not SOLIDWORKS. Because it is
            // appended after the Name column and before View, View is the last column in both
            // cases.
            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.SOLIDWORKS)
            {
                m_grid.Columns.Add(new Eto.Forms.GridColumn
                {
                    DataCell = new ColourPickerCell(),
                    AutoSize = true,
                    Editable = true,
                    HeaderText = res_man.GetString("colour"),
                    Resizable = true,
                    Sortable = false,
                });
            }
            // Read-only, because SliceItem.View has only a getter.
            m_grid.Columns.Add(new Eto.Forms.GridColumn
            {
                DataCell = new Eto.Forms.TextBoxCell { Binding = Eto.Forms.Binding.Property<SliceItem, string>(c => c.View) },
                AutoSize = true,
                Editable = false,
                HeaderText = res_man.GetString("view"),
                Resizable = true,
                Sortable = false,
            });

            // The sections are stacked from top to bottom: the add/remove toolbar, the scrollable
            // grid, the width and step steppers, the setting check boxes, the action toolbar, a
            // small gap, and the progress bar.
            Eto.Forms.DynamicLayout dynamicLayout = new Eto.Forms.DynamicLayout();
            dynamicLayout.Spacing = new Eto.Drawing.Size(5, 5);
            dynamicLayout.Padding = new Eto.Drawing.Padding(5);
            this.Content = dynamicLayout;
            dynamicLayout.BeginVertical();
            Eto.Forms.StackLayout stack2;
            // The empty label is set to expand, so it takes up the spare width. This pushes the
            // two-point and slice-from-plane buttons to the right edge, away from add and remove.
            dynamicLayout.AddRow(stack2 = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Spacing = 2,
                Items =
                {
                    new Eto.Forms.StackLayoutItem(addButton, expand: false),
                    new Eto.Forms.StackLayoutItem(removeButton, expand: false),
                    new Eto.Forms.StackLayoutItem(new Eto.Forms.Label(), expand: true),
                    new Eto.Forms.StackLayoutItem(twoPointButton, expand: false),
                    new Eto.Forms.StackLayoutItem(sliceFromPlaneButton, expand: false),
                }
            }
            );
            dynamicLayout.EndVertical();

            // Both scale flags are true, so the grid section takes the space the fixed-size
            // sections leave free.
            dynamicLayout.BeginVertical(null, null, true, true);
            dynamicLayout.BeginScrollable();
            dynamicLayout.AddSeparateRow(m_grid);
            dynamicLayout.EndScrollable();
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical(new Eto.Drawing.Padding(5), new Eto.Drawing.Size(10, 10), false, false);
            dynamicLayout.AddRow(widthLabel, widthStepper);
            dynamicLayout.AddRow(stepLabel, stepStepper);
            // Closes the stepper section and opens a new vertical section that the next sections
            // are placed inside.
            dynamicLayout.EndBeginVertical();

            dynamicLayout.BeginVertical(new Eto.Drawing.Padding(5), new Eto.Drawing.Size(10, 10), false, false);
            // On SOLIDWORKS only the lock and clipping boxes are placed. The other four are still
            // created and bound but never shown.
            if(DaltarelConstants.getSoftwareType() != DaltarelConstants.SOLIDWORKS)
            {
                dynamicLayout.AddRow(lockCheckBox, clippingCheckBox, attachCheckBox);
                dynamicLayout.AddRow(highlightCheckBox, perspectiveCheckBox, nativeCheckBox);
            }
            else
            {
                dynamicLayout.AddRow(lockCheckBox, clippingCheckBox);
            }
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical();
            Eto.Forms.StackLayout stack1;
            dynamicLayout.AddRow(stack1 = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Spacing = 2,
                Items =
                {
                    new Eto.Forms.StackLayoutItem(csvExportButton, expand: false),
                    new Eto.Forms.StackLayoutItem(vectorButton, expand: false),
                    new Eto.Forms.StackLayoutItem(outlineButton, expand: false),
                    new Eto.Forms.StackLayoutItem(positionSliceButton, expand: false),
                    new Eto.Forms.StackLayoutItem(planeFromSliceButton, expand: false),
                    new Eto.Forms.StackLayoutItem(positionWidthSliceButton, expand: false),
                    new Eto.Forms.StackLayoutItem(curveButton, expand: false),
                    //spacer.
                    new Eto.Forms.StackLayoutItem(new Eto.Forms.Label(), expand: true),
                    //align buttons.
                    new Eto.Forms.StackLayoutItem(stepLeftButton, expand: false),
                    new Eto.Forms.StackLayoutItem(planeButton, expand: false),
                    new Eto.Forms.StackLayoutItem(stepRightButton, expand: false),
                }
            }
            );
            dynamicLayout.EndVertical();

            // An empty padded row that leaves a small gap above the progress bar.
            dynamicLayout.BeginVertical(new Eto.Drawing.Padding(2), null, false, false);
            dynamicLayout.AddRow();
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical();
            dynamicLayout.AddRow(progressBar);
            dynamicLayout.EndVertical();
        }

        /// <summary>
        /// Affects only the setting controls, not the buttons. It is called with false at the end
        /// of SetupListeners, so nothing can be edited until a row is selected. The selection
        /// handler turns the controls back on when at least one row is selected.
        /// </summary>
        private void EnableControls(bool enable)
        {
            nativeCheckBox.Enabled = enable;
            attachCheckBox.Enabled = enable;
            clippingCheckBox.Enabled = enable;
            widthStepper.Enabled = enable;
            stepStepper.Enabled = enable;
            highlightCheckBox.Enabled = enable;
            perspectiveCheckBox.Enabled = enable;
            lockCheckBox.Enabled = enable;
        }

        /// <summary>
        /// In SOLIDWORKS these four buttons are only hidden. Their click handlers are still
        /// attached in SetupListeners.
        /// </summary>
        private void SetupUIVisibility()
        {
            //hide controls based on the software type.
            if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS)
            {
                curveButton.Visible = false;
                positionWidthSliceButton.Visible = false;
                planeButton.Visible = false;
                twoPointButton.Visible = false;
            }
        }

        private void SetupListeners()
        {

            // addSlice(false) may return null. In that case nothing is added, and no dirty flag or
            // selection change follows.
            addButton.Click += delegate (object b, EventArgs c)
            {
                Slice slice = manager.addSlice(false);
                if(slice != null)
                {
                    SliceItem item = new SliceItem(slice);
                    m_slices.Add(item);
                    // Runs the view and perspective rules with the new row as the reference. Any
                    // other slice with the same View is disabled.
                    CheckSliceConfigurations(item);
                    manager.setDirty();
                    m_grid.UnselectAll();
                    // Selecting the new last row raises SelectedItemsChanged. That binds the
                    // setting controls to the new row and makes its slice the manager's selected
                    // slice.
                    m_grid.SelectRow(m_slices.Count - 1);
                }
            };

            removeButton.Click += delegate (object b, EventArgs c)
            {
                // The && means the confirmation box appears only when at least one row is
                // selected. Only the Yes answer removes anything.
                if (m_grid.SelectedItems.Count() > 0 && Eto.Forms.MessageBox.Show(removeButton, "Are you sure?", "Remove Selected Item(s)", Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Question, Eto.Forms.MessageBoxDefaultButton.Default) == Eto.Forms.DialogResult.Yes)
                {
                    // The selected items are copied first because removing rows from m_slices
                    // changes the grid's SelectedItems while they would still be read.
                    List<SliceItem> remove = new List<SliceItem>();                   
                    foreach(SliceItem item in m_grid.SelectedItems)
                    {
                        remove.Add(item);
                    }
                    foreach(SliceItem item in remove)
                    {
                        m_slices.Remove(item);
                        // The row is taken out of the grid collection before the manager drops the
                        // slice.
                        manager.removeSlice(item.GetSlice());
                    }
                }
            };

            // Follows the same steps as add, but also marks the slice as two-point. The slice is
            // made the manager's selected slice before doTwoPointSlice runs, so that operation
            // works on this new slice.
            twoPointButton.Click += delegate (object b, EventArgs c)
            {
                Slice slice = manager.addSlice(false);
                if(slice != null)
                {
                    SliceItem item = new SliceItem(slice);
                    m_slices.Add(item);
                    m_grid.UnselectAll();
                    m_grid.SelectRow(m_slices.Count - 1);
                    slice.setTwoPoint();
                    CheckSliceConfigurations(item);
                    manager.setSelectedSlice(slice);
                    manager.doTwoPointSlice();
                    manager.setDirty();
                }
            };

            sliceFromPlaneButton.Click += delegate (object b, EventArgs c)
            {
                manager.sliceFromPlane();
            };

            csvExportButton.Click += delegate (object b, EventArgs c)
            {
                // Cancelling the dialog leaves without writing anything.
                if (saveFileDialog.ShowDialog(csvExportButton) != Eto.Forms.DialogResult.Ok)
                {
                    return;
                }
                string outputFile = saveFileDialog.FileName;
                // The report is written on a thread-pool thread, with the chosen path passed as
                // the work item's state, so the UI stays responsive during the export.
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(generateReport), outputFile);
            };

            vectorButton.Click += delegate (object b, EventArgs c)
            {
                // false asks generateVector for the vector result; the outline button below passes
                // true.
                manager.generateVector(false);
            };

            outlineButton.Click += delegate (object b, EventArgs c)
            {
                manager.generateVector(true);
            };

            positionSliceButton.Click += delegate (object b, EventArgs c)
            {
                // false gives a plain position. The position-between button below calls the same
                // method with true.
                manager.positionSlice(false);
            };

            planeFromSliceButton.Click += delegate (object b, EventArgs c)
            {
                manager.planeFromSlice();
            };

            positionWidthSliceButton.Click += delegate (object b, EventArgs c)
            {
                manager.positionSlice(true);
            };

            curveButton.Click += delegate (object b, EventArgs c)
            {
                manager.alignViewToCurve();
            };

            // Uses the manager's selected slice, which the selection handler sets to the first
            // selected row. The view is redrawn afterwards.
            planeButton.Click += delegate (object b, EventArgs c)
            {
                manager.setDirty();
                manager.alignToSlice(manager.getSelectedSlice());
                manager.redraw(true);
            };

            // Moves the manager's selected slice by its own step. Nothing moves if no slice is
            // selected or the selected slice is disabled, but the redraw at the end still runs.
            stepLeftButton.Click += delegate (object b, EventArgs c)
            {
                Slice slice = manager.getSelectedSlice();
                if (slice != null  && slice.isEnabled())
                {
                    // A curve slice is moved along its curve by the manager, with true for this
                    // direction. Other slices are moved along their normal.
                    if (slice.getCurveSlice())
                    {
                        Guid curveID = slice.getCurveID();
                        manager.sliceFollowCurve(true);
                    }
                    else
                    {
                        double[] localVector = slice.getNormal();
                        double[] origin = slice.getOrigin();
                        // The length of the normal. Dividing by it gives a unit vector, so the
                        // slice always moves exactly one step whatever length the normal has. For
                        // example, a normal of (0, 0, 2) has length 2 and becomes (0, 0, 1).
                        double hypotenuse = Math.Sqrt((localVector[0] * localVector[0]) + (localVector[1] * localVector[1]) + (localVector[2] * localVector[2]));
                        //unit vector.
                        localVector[0] = localVector[0] / hypotenuse;
                        localVector[1] = localVector[1] / hypotenuse;
                        localVector[2] = localVector[2] / hypotenuse;
                        //forward
                        origin[0] = origin[0] + (localVector[0] * slice.getStep());
                        // With origin (1, 2, 3), unit normal (0, 0, 1) and step 5, the new origin
                        // is (1, 2, 8).
                        origin[1] = origin[1] + (localVector[1] * slice.getStep());
                        origin[2] = origin[2] + (localVector[2] * slice.getStep());
                        // The point overload of positionSlice is handed the shifted origin.
                        manager.positionSlice(origin);
                    }
                    manager.setDirty();
                }
                manager.redraw(true);
            };

            // Mirrors stepLeftButton: curve slices call sliceFollowCurve(false), and other slices
            // move against their normal.
            stepRightButton.Click += delegate (object b, EventArgs c)
            {
                Slice slice = manager.getSelectedSlice();
                if (slice != null && slice.isEnabled()) 
                {
                    if (slice.getCurveSlice())
                    {
                        Guid curveID = slice.getCurveID();
                        manager.sliceFollowCurve(false);
                    }
                    else
                    {
                        double[] localVector = slice.getNormal();
                        double[] origin = slice.getOrigin();
                        double hypotenuse = Math.Sqrt((localVector[0] * localVector[0]) + (localVector[1] * localVector[1]) + (localVector[2] * localVector[2]));
                        //unit vector.
                        localVector[0] = localVector[0] / hypotenuse;
                        localVector[1] = localVector[1] / hypotenuse;
                        localVector[2] = localVector[2] / hypotenuse;
                        //backward
                        origin[0] = origin[0] - (localVector[0] * slice.getStep());
                        // With origin (1, 2, 3), unit normal (0, 0, 1) and step 5, the new origin
                        // is (1, 2, -2).
                        origin[1] = origin[1] - (localVector[1] * slice.getStep());
                        origin[2] = origin[2] - (localVector[2] * slice.getStep());
                        manager.positionSlice(origin);
                    }
                    manager.setDirty();
                }
                manager.redraw(true);
            };

            // Attached after all the button handlers. The controls start disabled, because nothing
            // is selected when the tab is first built.
            m_grid.SelectedItemsChanged += M_grid_SelectedItemsChanged;
            EnableControls(false);
        }

        private void M_grid_SelectedItemsChanged(object sender, EventArgs e)
        {
            // Every binding is removed before rebinding. Without this, the controls would keep
            // writing to the row that was previously first, as well as to the new one.
            lockCheckBox.Unbind();
            nativeCheckBox.Unbind();
            perspectiveCheckBox.Unbind();
            attachCheckBox.Unbind();
            highlightCheckBox.Unbind();
            clippingCheckBox.Unbind();
            stepStepper.Unbind();
            widthStepper.Unbind();
            // The list is cleared and refilled with every selected row.
            SliceItem.selectedItems.Clear();
            //This is a deliberate non-MVVM approach. Sure it works for one or multiple selection, but this isn't mega robust. Be careful.
            foreach (SliceItem item in m_grid.SelectedItems)
            {
                // Only the first selected row is bound. Its value shows in the controls, and edits
                // fan out via selectedItems to the later rows in the selection.
                if (SliceItem.selectedItems.Count() == 0)
                {
                    // The first selected row also becomes the manager's selected slice. The step
                    // and plane-alignment buttons act on that slice.
                    manager.setSelectedSlice(item.GetSlice());
                    // Two-way bindings show the first row's values in the controls. Editing a
                    // control runs that row's setter, and the setter copies the value to the other
                    // rows in selectedItems.
                    lockCheckBox.Bind(c => c.Checked, item, m => m.Lock, Eto.Forms.DualBindingMode.TwoWay);
                    nativeCheckBox.Bind(c => c.Checked, item, m => m.Native, Eto.Forms.DualBindingMode.TwoWay);
                    perspectiveCheckBox.Bind(c => c.Checked, item, m => m.Perspective, Eto.Forms.DualBindingMode.TwoWay);
                    attachCheckBox.Bind(c => c.Checked, item, m => m.Attach, Eto.Forms.DualBindingMode.TwoWay);
                    highlightCheckBox.Bind(c => c.Checked, item, m => m.Highlight, Eto.Forms.DualBindingMode.TwoWay);
                    clippingCheckBox.Bind(c => c.Checked, item, m => m.Clipping, Eto.Forms.DualBindingMode.TwoWay);
                    stepStepper.Bind(c => c.Value, item, m => m.Step, Eto.Forms.DualBindingMode.TwoWay);
                    widthStepper.Bind(c => c.Value, item, m => m.Width, Eto.Forms.DualBindingMode.TwoWay);
                    
                }
                SliceItem.selectedItems.Add(item);
            }
            // With nothing selected, the controls are disabled; the bindings were already removed
            // above.
            EnableControls(m_grid.SelectedItems.Count() > 0);

        }

        /// <summary>
        /// Runs on a thread-pool thread. The progress bar and message box are changed through
        /// Application.Instance.Invoke, because controls may be used only on the UI thread. The
        /// report itself is generated on the worker thread, between the two Invoke calls.
        /// </summary>
        void generateReport(object outputFile)
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                progressBar.Indeterminate = true;
            });
            
            manager.generateReport((string)outputFile);
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                progressBar.Indeterminate = false;
                Eto.Forms.MessageBox.Show(res_man.GetString("complete"));
            });
        }

        /// <summary>
        /// Enforces two rules with the given item as the reference. First, any other slice with the
        /// same View is disabled. Second, if the reference has Perspective set, perspective is
        /// cleared on every other enabled slice that has it. For example, with A and B on view
        /// "Top" and C on "Front", calling this with A disables B and leaves C alone.
        /// </summary>
        private static void CheckSliceConfigurations(SliceItem sliceItem)
        {
            int i = 0;
            // Ends any cell edit in progress before rows are reloaded underneath it.
            m_grid.CancelEdit();
            m_grid.CancelEdit();
            // i counts positions in m_slices, which match grid rows, so that only the rows that
            // changed are reloaded.
            foreach (SliceItem item in m_slices)
            {
                if (item != sliceItem)
                {
                    if (item.View.CompareTo(sliceItem.View) == 0)
                    {
                        // The Slice is changed directly instead of through item.Enabled. This
                        // avoids re-entering this method and copying the value to the selection.
                        // Since no PropertyChanged is raised this way, the row is reloaded by
                        // hand.
                        item.GetSlice().setEnabled(false);
                        m_grid.ReloadData(i);

                    }
                    // This check runs after the view check. A slice disabled just above no longer
                    // counts as enabled, so it keeps its perspective flag.
                    if (item.Enabled && item.Perspective && sliceItem.Perspective)
                    {
                        item.GetSlice().setApplyToPerspectiveView(false);
                        m_grid.ReloadData(i);
                    }
                }
                i++;
            }
            // One redraw after all the changes, rather than one for each changed slice.
            manager.redraw(true);
        }

        /// <summary>
        /// An item in the UI data grid view. This just represents a wrapper around
        /// the internal Slice API, and pieces back the data for the UI update.
        /// </summary>
        internal class SliceItem : INotifyPropertyChanged
        {
            /// <summary>
            /// CallerMemberName fills in the calling member's name. update always passes a name
            /// explicitly.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }

            #region INotifyPropertyChanged Members
            /// <summary>
            /// The grid cells and the bound setting controls listen to this to refresh when a value
            /// changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            #endregion

            #region Data Properties
            /// <summary>
            /// The wrapped slice. Other SliceItem instances can reach it as item.slice, because
            /// private members are visible within the same class.
            /// </summary>
            private Slice slice { get; set; }

            public SliceItem(Slice s)
            {
                slice = s;
            }

            /// <summary>
            /// Get the wrapped slice API object.
            /// </summary>
            /// <returns></returns>
            public Slice GetSlice()
            {
                return slice;
            }

            /// <summary>
            /// Get or set whether or not this slice is enabled. This gets and sets the value internally to the Slice API.
            /// </summary>
            public bool Enabled
            {
                get
                {
                    return slice.isEnabled();
                }
                // Edits from the grid cell or from the fan-out both land here. While several rows
                // are selected, ticking the box in any selected row sets every selected slice to
                // the same value. The view rule is then run with this item as the reference,
                // whether the value was set to true or false.
                set
                {
                    slice.setEnabled(value);
                    foreach(SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setEnabled(value);
                        }
                    }
                    SlicesETO.CheckSliceConfigurations(this);
                    update("Enabled");
                }
            }

            /// <summary>
            /// Get or set whether or not this slice is locked. This gets and sets the value internally to the Slice API.
            /// </summary>
            public bool Lock
            {
                get
                {
                    return slice.getLock();
                }
                // Copied to the other selected slices. Only this item raises PropertyChanged.
                set
                {
                    slice.setLock(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setLock(value);
                        }
                    }
                    update("Lock");
                }
            }

            /// <summary>
            /// Get or set the slice color. This is used to highlight geometry intersecting with the slice.
            /// </summary>
            public Eto.Drawing.Color Colour
            {
                get
                {
                    // Converted through a 32-bit ARGB value, because the Slice stores a
                    // System.Drawing.Color and the grid uses an Eto colour.
                    return Eto.Drawing.Color.FromArgb(slice.getColour().ToArgb());
                }
                set
                {
                    // Applies only to this slice, even when several rows are selected.
                    slice.setColour(System.Drawing.Color.FromArgb(value.ToArgb()));
                    update("Colour");
                }
            }

            /// <summary>
            /// Get or set the slice's name.
            /// </summary>
            public string Name
            {
                get
                {
                    return slice.getName();
                }
                // Only this slice is renamed; the name is not copied to the selection.
                set
                {
                    slice.setName(value);
                    update("Name");
                }
            }

            /// <summary>
            /// Get the slice view.
            /// </summary>
            public string View
            {
                get
                {
                    // Compared between rows in CheckSliceConfigurations to find slices that share
                    // a view.
                    return slice.getView();
                }
            }

            /// <summary>
            /// Get or set the slice width.
            /// </summary>
            public double Width
            {
                get
                {
                    return slice.getWidth();
                }
                // Copied to every other selected slice, like the stepper value it is bound to.
                set
                {
                    slice.setWidth(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setWidth(value);
                        }
                    }
                    update("Width");
                }
            }

            /// <summary>
            /// Get or set the step for nudging the slice.
            /// </summary>
            public double Step
            {
                get
                {
                    return slice.getStep();
                }
                // This is the distance the step buttons move the slice along its unit normal.
                set
                {
                    slice.setStep(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setStep(value);
                        }
                    }
                    update("Step");
                }
            }

            /// <summary>
            /// Get or set the option to use the slice when rendering in perspective view.
            /// Only one enabled slice can be rendered in perspective view.
            /// </summary>
            public bool Perspective
            {
                get
                {
                    return slice.getApplyToPerspectiveView();
                }
                // Only this slice changes. Only when it is switched on does
                // CheckSliceConfigurations clear perspective on the other enabled slices, so at
                // most one enabled slice keeps it.
                set
                {
                    slice.setApplyToPerspectiveView(value);
                    if(value == true)
                    {
                        SlicesETO.CheckSliceConfigurations(this);
                    }
                    update("Perspective");
                }
            }

            /// <summary>
            /// Get or set the option to attach the Slice plane in the local model space.
            /// </summary>
            public bool Attach
            {
                get
                {
                    return slice.getAttachConstructionPlane();
                }
                // Copied to every other selected slice.
                set
                {
                    slice.setAttachConstructionPlane(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setAttachConstructionPlane(value);
                        }
                    }
                    update("Attach");
                }
            }

            /// <summary>
            /// Get or set the option to use this slice as a clipping plane.
            /// </summary>
            public bool Clipping
            {
                get
                {
                    return slice.getApplyToClipping();
                }
                // Copied to every other selected slice.
                set
                {
                    slice.setApplyToClipping(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setApplyToClipping(value);
                        }
                    }
                    update("Clipping");
                }
            }

            /// <summary>
            /// Get or set the option to highlight geometry intersecting with the slice using the Slice color.
            /// </summary>
            public bool Highlight
            {
                get
                {
                    return slice.getColourPoints();
                }
                // Only this slice changes, even when several rows are selected.
                set
                {
                    slice.setColourPoints(value);
                    update("Highlight");
                }
            }

            /// <summary>
            /// Get or set the option to define the slice in the native modeling settings.
            /// </summary>
            public bool Native
            {
                get
                {
                    return slice.getNative();
                }
                // Copied to every other selected slice.
                set
                {
                    slice.setNative(value);
                    foreach (SliceItem item in selectedItems)
                    {
                        if (item != this)
                        {
                            item.slice.setNative(value);
                        }
                    }
                    update("Native");
                }
            }
            #endregion Data Properties

            /// <summary>
            /// Every setter ends here, so each edit causes one redraw and one dirty mark, however
            /// many slices the value was copied to.
            /// </summary>
            private void update(string property)
            {
                SlicesETO.manager.redraw(true);
                SlicesETO.manager.setDirty();
                OnPropertyChanged(property);
            }

            /// <summary>
            /// Shared by every SliceItem. This list holds the selected rows (see
            /// M_grid_SelectedItemsChanged); the setting controls are bound to the first. Setters
            /// iterate it to spread a value, and the copy is skipped for the item itself.
            /// </summary>
            public static List<SliceItem> selectedItems = new List<SliceItem>();
        }

        /// <summary>
        /// A grid cell that shows a colour picker for each row.
        /// </summary>
        internal class ColourPickerCell : Eto.Forms.CustomCell
        {
            protected override Eto.Forms.Control OnCreateCell(Eto.Forms.CellEventArgs args)
            {
                var control = new Eto.Forms.ColorPicker();
                // BindDataContext resolves against the cell's data context, which is that row's
                // SliceItem. Picking a colour therefore runs that row's Colour setter.
                control.BindDataContext(c => c.Value, Eto.Forms.Binding.Property<SliceItem, Eto.Drawing.Color>(m => m.Colour), Eto.Forms.DualBindingMode.TwoWay);
                return control;
            }
        }
    }
}
