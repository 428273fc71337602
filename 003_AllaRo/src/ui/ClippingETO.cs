/*
 * Builds a tab page that lists the plugin manager's clips and clip groups in two editable grids,
 * with buttons below them that act on the current point selection through XStreamEngine. ClipItem
 * and ClipGroupItem wrap the domain objects as grid rows: getters read from the wrapped object,
 * and setters write to it and then raise PropertyChanged. The constructor's call order matters:
 * SetupUI creates the resource manager, grids and layout that the other steps use, and LoadData
 * then fills the bound collections from the manager. The copy and export actions run on
 * thread-pool threads and send progress-bar and message-box work back to the UI thread with
 * Application.Instance.Invoke.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using AllaRo.api;
using AllaRo.plugin;
using AllaRo.sdk;

namespace AllaRo.ui
{
    /// <summary>
    /// The grids and the manager's lists are kept in step by hand: each add or remove handler
    /// changes both m_clips or m_clip_groups and the manager.
    /// </summary>
    public class ClippingETO : TabPage
    {
        /// <summary>
        /// Grid row adapter for a Clip. Every getter reads the Clip afresh, so a reloaded row shows
        /// whatever the Clip holds at that moment.
        /// </summary>
        internal class ClipItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the caller's name only when no argument is passed; update
            /// always passes an explicit property name.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }
            /// <summary>
            /// Assigned only in the constructor, and only when a non-null Clip is given.
            /// </summary>
            private Clip clip { get; set; }

            /// <summary>
            /// One-shot flag for ClipTimer, so the row is reloaded once even though the timer keeps
            /// ticking until it is stopped.
            /// </summary>
            bool nameSet = false;

            /// <summary>
            /// Bound to the editable name column. An edit is written into the Clip, and "Name" is
            /// raised so the cell refreshes.
            /// </summary>
            public string Name
            {
                get { return clip.getName(); }
                set { clip.setName(value); update("Name"); }
            }

            public bool IsNameSet 
            { 
                get { return nameSet; }
                set { nameSet = value; }
            }

            /// <summary>
            /// Read-only and never announced through PropertyChanged, so the grid picks up a later
            /// value only when ClipTimer reloads the row.
            /// </summary>
            public string View
            {
                get { return clip.getView(); }
            }

            /// <summary>
            /// Bound to a CheckBoxCell through a bool? binding; the binding lambda lifts this plain
            /// bool into bool?.
            /// </summary>
            public bool Select
            {
                get { return clip.getSelect(); }
                set { clip.setSelect(value); update("Select"); }
            }

            /// <summary>
            /// Same pattern as Select: the value is written into the Clip, and "Invert" is raised
            /// for the checkbox cell.
            /// </summary>
            public bool Invert
            {
                get { return clip.getInvert(); }
                set { clip.setInvert(value); update("Invert"); }
            }

            /// <summary>
            /// Returns the wrapped instance itself. Handlers use it to hand clips back to the
            /// manager for processing, removal or grouping.
            /// </summary>
            public Clip GetClipObject()
            {
                return clip;
            }

            public ClipItem(Clip pcObject)
            {
                if (pcObject != null)
                {
                    clip = pcObject;
                }
            }

            /// <summary>
            /// Single path for change notification, used by every setter after it writes through to
            /// the Clip.
            /// </summary>
            void update(string property)
            {
                OnPropertyChanged(property);
            }

            /// <summary>
            /// Static, so one list is shared by every ClipItem; LoadData empties it on each reload.
            /// </summary>
            public static List<ClipItem> selectedItems = new List<ClipItem>();
        }
        /// <summary>
        /// Group row adapter with the same write-through pattern as ClipItem, exposing only the
        /// group's name to the grid.
        /// </summary>
        internal class ClipGroupItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }
            private ClipGroup clipgroup { get; set; }

            public string Name
            {
                get { return clipgroup.getName(); }
                set { clipgroup.setName(value); update("Name"); }
            }

            public ClipGroup GetClipGroupObject()
            {
                return clipgroup;
            }

            /// <summary>
            /// Keeps the group only when the argument is non-null.
            /// </summary>
            public ClipGroupItem(ClipGroup pcObject)
            {
                if (pcObject != null)
                {
                    clipgroup = pcObject;
                }
            }

            void update(string property)
            {
                OnPropertyChanged(property);
            }

            /// <summary>
            /// Static and shared like ClipItem.selectedItems; LoadData also clears it.
            /// </summary>
            public static List<ClipGroupItem> selectedItems = new List<ClipGroupItem>();
        }

        /// <summary>
        /// Every clip, group, export and point-cloud operation in this page goes through this
        /// manager.
        /// </summary>
        private PluginManagerInterface manager;
        /// <summary>
        /// Created in SetupUI before any GetString call; the listeners use it later for the
        /// "complete" message.
        /// </summary>
        private ResourceManager res_man;

        /// <summary>
        /// All buttons are created by field initialisers, before the constructor body runs. SetupUI
        /// sets their sizes and tooltips, and RebuildIcons sets their images.
        /// </summary>
        private Button addClipButton = MainETO.CreateButton();
        private Button unselectButton = MainETO.CreateButton();
        /// <summary>
        /// Its Checked state is passed as the third argument to manager.addClip by both add
        /// handlers.
        /// </summary>
        private ToggleButton invertSelectionButton = MainETO.CreateToggleButton();
        private Button removeClipButton = MainETO.CreateButton();
        private Button processClipButton = MainETO.CreateButton();
        private Button removeClipGroupButton = MainETO.CreateButton();
        private Button processClipGroupButton = MainETO.CreateButton();
        private Button createClipGroupButton = MainETO.CreateButton();
        private Button selectAllButton = MainETO.CreateButton();
        private Button clearButton = MainETO.CreateButton();
        private Button toggleButton = MainETO.CreateButton();
        /// <summary>
        /// Toggle whose Checked state is copied into hideButtonState on every click.
        /// </summary>
        private ToggleButton hideButton = MainETO.CreateToggleButton();
        private Button deleteButton = MainETO.CreateButton();
        private Button copyButton = MainETO.CreateButton();
        private Button createPlaneButton = MainETO.CreateButton();
        private Button generateButton = MainETO.CreateButton();
        /// <summary>
        /// Exposed through GetHideButtonState and changed only by the hide button's click handler.
        /// </summary>
        bool hideButtonState = false;
        GridView m_grid_clips;
        GridView m_grid_groups;
        /// <summary>
        /// DataStore of m_grid_clips. Add appends, so a new clip's row index is Count - 1, which
        /// the add handlers select.
        /// </summary>
        ObservableCollection<ClipItem> m_clips = new ObservableCollection<ClipItem>();
        ObservableCollection<ClipGroupItem> m_clip_groups = new ObservableCollection<ClipGroupItem>();
        /// <summary>
        /// Holds "Rhino" at index 0 and "File" at index 1; the generate handler reads SelectedIndex
        /// to decide whether to ask for a file.
        /// </summary>
        DropDown cloudTypeCombo = new DropDown();
        ProgressBar progressBar = new ProgressBar();
        /// <summary>
        /// Filtered to .vpc. The copy handler uses it, and the chosen path goes to
        /// manager.copyPoints and then manager.loadPointCloud.
        /// </summary>
        SaveFileDialog copyFileDialog = new SaveFileDialog();
        /// <summary>
        /// Offers e57, las, pts and rcs extensions; the chosen path is passed to
        /// manager.exportPointCloud.
        /// </summary>
        SaveFileDialog exportFileDialog = new SaveFileDialog();

        /// <summary>
        /// Order matters: SetupUI must run first because it creates res_man, the grids and the
        /// layout that the other steps rely on. LoadData runs last, so the grids are already bound
        /// to the collections it fills.
        /// </summary>
        public ClippingETO(PluginManagerInterface plugin)
        {
            this.manager = plugin;
            SetupUI();
            RebuildIcons();
            SetupUIVisibility();
            SetupListeners();
            LoadData();
        }

        /// <summary>
        /// Only assigns Image properties, so calling it again swaps every icon without touching
        /// layout, sizes or listeners.
        /// </summary>
        public void RebuildIcons()
        {
            // Tab
            Image = MainETO.SVGtoBitmap("scissors.svg");

            addClipButton.Image = MainETO.SVGtoBitmap("plus-circle.svg", 0, 0.75F, 0);
            unselectButton.Image = MainETO.SVGtoBitmap("x-circle.svg", 1, 0.6F, 0);
            invertSelectionButton.Image = MainETO.SVGtoBitmap("toggle-right.svg");
            removeClipButton.Image = MainETO.SVGtoBitmap("minus-circle.svg", 1, 0, 0);
            processClipButton.Image = MainETO.SVGtoBitmap("check-circle.svg", 1, 0.6F, 0);
            removeClipGroupButton.Image = MainETO.SVGtoBitmap("minus-circle.svg", 1, 0, 0);
            processClipGroupButton.Image = MainETO.SVGtoBitmap("check-circle.svg", 1, 0.6F, 0);
            createClipGroupButton.Image = MainETO.SVGtoBitmap("package.svg");
            selectAllButton.Image = MainETO.SVGtoBitmap("square.svg");
            clearButton.Image = MainETO.SVGtoBitmap("x.svg");
            toggleButton.Image = MainETO.SVGtoBitmap("toggle-right.svg");
            hideButton.Image = MainETO.SVGtoBitmap("eye-off.svg");
            deleteButton.Image = MainETO.SVGtoBitmap("trash-2.svg");
            copyButton.Image = MainETO.SVGtoBitmap("copy.svg");
            createPlaneButton.Image = MainETO.SVGtoBitmap("download.svg");
            generateButton.Image = MainETO.SVGtoBitmap("cloud.svg");
        }

        /// <summary>
        /// Clears both collections before rebuilding them, so a repeated call does not duplicate
        /// rows. The rows follow the order of the manager's lists, and every wrapper is a new
        /// instance.
        /// </summary>
        public void LoadData()
        {
            m_clips.Clear();
            m_clip_groups.Clear();

            foreach (Clip clip in manager.getClips())
            {
                ClipItem pci = new ClipItem(clip);
                m_clips.Add(pci);
            }

            foreach (ClipGroup cg in manager.getClipGroups())
            {
                ClipGroupItem pci = new ClipGroupItem(cg);
                m_clip_groups.Add(pci);
            }

            // Empties the static selection lists so they hold no wrappers from before the reload.
            ClipItem.selectedItems.Clear();
            ClipGroupItem.selectedItems.Clear();
        }

        void SetupUI()
        {
            // The base name selects the Language resources embedded in this assembly; tooltips,
            // headers and messages come from it by key.
            res_man = new ResourceManager("AllaRo.Properties.Language", this.GetType().Assembly);

            // The dialog's filter list limits the copy target to the .vpc extension.
            copyFileDialog.Filters.Add(new FileFilter("VPC File", ".vpc"));
            exportFileDialog.Filters.Add(new FileFilter("Point Cloud File", ".e57", ".las", ".pts", ".rcs"));

            ToolTip = res_man.GetString("clipping");
            addClipButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            unselectButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            invertSelectionButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            removeClipButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            processClipButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            removeClipGroupButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            processClipGroupButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            createClipGroupButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            selectAllButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            clearButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            toggleButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            hideButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            deleteButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            copyButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            createPlaneButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            generateButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);

            addClipButton.ToolTip = res_man.GetString("select");
            unselectButton.ToolTip = res_man.GetString("unselect");
            invertSelectionButton.ToolTip = res_man.GetString("invert_selection");
            removeClipButton.ToolTip = res_man.GetString("remove");
            processClipButton.ToolTip = res_man.GetString("apply");
            removeClipGroupButton.ToolTip = res_man.GetString("remove");
            processClipGroupButton.ToolTip = res_man.GetString("apply");
            createClipGroupButton.ToolTip = res_man.GetString("merge_clips");
            selectAllButton.ToolTip = res_man.GetString("select_all");
            clearButton.ToolTip = res_man.GetString("clear_selection");
            toggleButton.ToolTip = res_man.GetString("invert_selection");
            hideButton.ToolTip = res_man.GetString("hide_selection");
            deleteButton.ToolTip = res_man.GetString("delete");
            copyButton.ToolTip = res_man.GetString("copy");
            createPlaneButton.ToolTip = res_man.GetString("planePoints");
            generateButton.ToolTip = res_man.GetString("generate_cloud");

            // Cloud Type Combo
            cloudTypeCombo.Items.Add("Rhino");
            cloudTypeCombo.Items.Add("File");
            // Rhino is the default. Under the Rhino host, the generate button therefore skips the
            // file dialog until "File" is chosen.
            cloudTypeCombo.SelectedIndex = 0;

            // Multi-select is allowed, and AllowEmptySelection is false here but left unset on the
            // groups grid.
            this.m_grid_clips = new GridView
            {
                AllowDrop = false,
                AllowMultipleSelection = true,
                DataStore = this.m_clips,
                ShowHeader = true,
                AllowEmptySelection = false,
            };

            // Fixed height of 200 for the groups grid, while it still sits in a scaling section of
            // the layout.
            this.m_grid_groups = new GridView
            {
                AllowDrop = false,
                AllowMultipleSelection = true,
                DataStore = this.m_clip_groups,
                ShowHeader = true,
                Height = 200
            };

            // clipping groups columns
            m_grid_groups.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("name"),
                Resizable = true,
                Sortable = false,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<ClipGroupItem, string>(c => c.Name)
                }
            });

            // clipping list columns
            m_grid_clips.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("name"),
                Resizable = true,
                Sortable = false,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<ClipItem, string>(c => c.Name)
                }
            });
            // Not editable, because View has no setter; it shows the clip's view string once
            // ClipTimer reloads the row.
            m_grid_clips.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = false,
                HeaderText = res_man.GetString("view"),
                Resizable = true,
                Sortable = false,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<ClipItem, string>(c => c.View)
                }
            });
            // Editable checkbox; a toggle goes through ClipItem.Select into Clip.setSelect.
            m_grid_clips.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("select"),
                Resizable = true,
                Sortable = false,
                DataCell = new CheckBoxCell()
                {
                    Binding = Binding.Property<ClipItem, bool?>(c => c.Select)
                }
            });
            // Editable checkbox; a toggle goes through ClipItem.Invert into Clip.setInvert.
            m_grid_clips.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("invert"),
                Resizable = true,
                Sortable = false,
                DataCell = new CheckBoxCell()
                {
                    Binding = Binding.Property<ClipItem, bool?>(c => c.Invert)
                }
            });

            // Rows from top to bottom: clip buttons, clip grid, group buttons, group grid,
            // point-selection buttons, progress bar.
            var layout = new DynamicLayout
            {

                Spacing = new Size(5, 5),
                Padding = new Padding(5)
            };

            Content = layout;

            layout.BeginVertical();
            // The empty Label marked to expand takes the spare width, pushing processClipButton to
            // the right edge.
            layout.AddRow(
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 2,
                    Items = { new StackLayoutItem(addClipButton), new StackLayoutItem(unselectButton), new StackLayoutItem(invertSelectionButton), new StackLayoutItem(removeClipButton), new StackLayoutItem(new Label(), true), new StackLayoutItem(processClipButton) }
                }
            );
            // Button rows sit in non-scaling sections, so their height stays fixed.
            layout.EndVertical();
            // xscale and yscale let this section absorb extra space, so the clip grid grows with
            // the tab.
            layout.BeginVertical(xscale: true, yscale: true);
            layout.BeginScrollable(BorderType.Bezel);
            layout.AddRow(m_grid_clips);
            layout.EndScrollable();
            layout.EndVertical();
            layout.BeginVertical();
            // Two expanding empty labels split the spare width, which places createClipGroupButton
            // between the remove and apply buttons.
            layout.AddRow(
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 2,
                    Items = { new StackLayoutItem(removeClipGroupButton), new StackLayoutItem(new Label(), true), new StackLayoutItem(createClipGroupButton), new StackLayoutItem(new Label(), true), new StackLayoutItem(processClipGroupButton) }
                }
            );
            layout.EndVertical();
            // Scaling section for the groups grid, wrapped in a bezelled scrollable like the clip
            // grid.
            layout.BeginVertical(xscale: true, yscale: true);
            layout.BeginScrollable(BorderType.Bezel);
            layout.AddRow(m_grid_groups);
            layout.EndScrollable();
            layout.EndVertical();
            layout.BeginVertical();
            // One expanding label pushes cloudTypeCombo and generateButton to the right; the
            // selection and edit buttons stay on the left.
            layout.AddRow(
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 2,
                    Items = { new StackLayoutItem(selectAllButton), new StackLayoutItem(clearButton), new StackLayoutItem(toggleButton), new StackLayoutItem(hideButton), new StackLayoutItem(deleteButton), new StackLayoutItem(copyButton), new StackLayoutItem(createPlaneButton), new StackLayoutItem(new Label(), true), new StackLayoutItem(cloudTypeCombo), new StackLayoutItem(generateButton) }
                }
            );
            layout.EndVertical();
            layout.BeginVertical();
            // Its Indeterminate flag is switched on and off by generateNew and generateCopy
            // through the UI thread.
            layout.AddRow(progressBar);
            layout.EndVertical();
        }

        /// <summary>
        /// Returns the last Checked value recorded by the hide button handler; it stays false until
        /// that button is first clicked.
        /// </summary>
        public bool GetHideButtonState()
        {
            return hideButtonState;
        }

        /// <summary>
        /// Hides controls per host. Revit loses the plane and cloud-type controls, and SolidWorks
        /// loses the cloud-type, delete and generate controls. A hidden combo keeps index 0.
        /// </summary>
        void SetupUIVisibility()
        {
            if (DaltarelConstants.getSoftwareType() == DaltarelConstants.REVIT)
            {
                createPlaneButton.Visible = false;
                cloudTypeCombo.Visible = false;
            }

            if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS)
            {
                cloudTypeCombo.Visible = false;
                deleteButton.Visible = false;
                generateButton.Visible = false;
            }
        }

        // Timer that reloads the clip's row once its view name is available
        private void ClipTimer(ClipItem clip, int row)
        {
            // 100 ms interval. With the counter limit of 100 below, polling stops after about 100
            // ticks, roughly ten seconds, if the view never arrives.
            System.Timers.Timer timer = new System.Timers.Timer(100);
            int counter = 0;
            timer.Elapsed += (object sender, ElapsedEventArgs e) =>
            {
                // Acts on the first tick where the flag is unset and the Clip's view string is
                // non-empty; setting the flag stops any repeat on later ticks.
                if (!clip.IsNameSet && clip.GetClipObject().getView().Length > 0)
                {
                    clip.IsNameSet = true;
                    // Elapsed runs on a thread-pool thread, so the grid reload has to be
                    // marshalled to the UI thread. The row is looked up again there, since rows
                    // may have been removed before the view name arrived.
                    Application.Instance.Invoke(() => { row = m_clips.IndexOf(clip); if (row >= 0) { m_grid_clips.ReloadData(row); } });
                    timer.Stop();
                    timer.Dispose();
                }

                // Counts every tick, including the one that found the view.
                counter++;

                if (counter >= 100)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            };
            // AutoReset keeps Elapsed firing until a Stop. The timer is held only by the closure,
            // and setting Enabled starts it.
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        void SetupListeners()
        {
            this.addClipButton.Click += (sender, e) =>
            {
                // The two add handlers differ only in the second argument, true here and false in
                // the unselect handler. A null result adds no row.
                Clip newClip = manager.addClip(false, true, this.invertSelectionButton.Checked);
                if (newClip != null)
                {
                    ClipItem pci = new ClipItem(newClip);
                    m_clips.Add(pci);
                    // The manager is marked dirty only after the row has been added for a non-null
                    // clip.
                    manager.setDirty();

                    // Clears any previous selection so that only the appended row is selected. Its
                    // index is Count - 1 because Add appends.
                    m_grid_clips.UnselectAll();
                    m_grid_clips.SelectRow(m_clips.Count - 1);

                    // Starts polling for the clip's view name so the View cell can be filled in
                    // once the name is available.
                    ClipTimer(pci, m_clips.Count - 1);
                }
            };

            this.unselectButton.Click += (sender, e) =>
            {
                // Same flow as the add handler, but it passes false as the second argument to
                // addClip.
                Clip newClip = manager.addClip(false, false, this.invertSelectionButton.Checked);
                if (newClip != null)
                {
                    ClipItem pci = new ClipItem(newClip);
                    m_clips.Add(pci);
                    manager.setDirty();

                    m_grid_clips.UnselectAll();
                    m_grid_clips.SelectRow(m_clips.Count - 1);

                    ClipTimer(pci, m_clips.Count - 1);
                }
            };

            this.processClipButton.Click += (sender, e) =>
            {
                // Gathers the wrapped clips of every selected row and sends them to the manager in
                // one processClips call.
                List<Clip> clips = new List<Clip>();
                foreach (ClipItem ci in this.m_grid_clips.SelectedItems)
                {
                    clips.Add(ci.GetClipObject());
                }
                manager.processClips(clips);
            };

            this.removeClipButton.Click += (sender, e) =>
            {
                if (this.m_grid_clips.SelectedItems.Count() > 0)
                {
                    // Asks for confirmation only when at least one row is selected. Any answer
                    // other than Yes leaves everything unchanged.
                    if (MessageBox.Show(this.removeClipButton, "Are you sure?", "Remove Selected Item(s)", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                    {
                        // The selection is copied first, because removing rows from m_clips while
                        // enumerating SelectedItems would change the sequence being enumerated.
                        List<ClipItem> clipsToRemove = new List<ClipItem>();

                        foreach (ClipItem ci in this.m_grid_clips.SelectedItems)
                        {
                            clipsToRemove.Add(ci);
                        }

                        foreach (ClipItem ci in clipsToRemove)
                        {
                            // Each clip leaves the grid collection first and is then removed from
                            // the manager, one clip at a time.
                            this.m_clips.Remove(ci);
                            manager.removeClip(ci.GetClipObject());
                        }
                    }
                }
            };

            this.removeClipGroupButton.Click += (sender, e) =>
            {
                if (this.m_grid_groups.SelectedItems.Count() > 0)
                {
                    if (MessageBox.Show(this.removeClipButton, "Are you sure?", "Remove Selected Item(s)", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                    {
                        // Snapshot of the selected groups, taken for the same reason as in the
                        // clip removal handler.
                        List<ClipGroupItem> cgToRemove = new List<ClipGroupItem>();

                        foreach (ClipGroupItem ci in this.m_grid_groups.SelectedItems)
                        {
                            cgToRemove.Add(ci);
                        }

                        foreach (ClipGroupItem ci in cgToRemove)
                        {
                            this.m_clip_groups.Remove(ci);
                            manager.removeClipGroup(ci.GetClipGroupObject());
                        }
                    }
                }
            };

            this.processClipGroupButton.Click += (sender, e) =>
            {
                // Makes one processClips call per selected group, each with that group's own clip
                // list.
                foreach (ClipGroupItem cgi in this.m_grid_groups.SelectedItems)
                {
                    manager.processClips(cgi.GetClipGroupObject().getClips());
                }
            };

            this.createClipGroupButton.Click += (sender, e) =>
            {
                if (this.m_grid_clips.SelectedItems.Count() > 0)
                {
                    // Runs only when clips are selected. The manager creates the group, and the
                    // selected clips are appended to the list that getClips returns.
                    ClipGroup cg = manager.addClipGroup();

                    foreach (ClipItem ci in this.m_grid_clips.SelectedItems)
                    {
                        cg.getClips().Add(ci.GetClipObject());
                    }

                    // The new group row is appended and then selected, using the same Count - 1
                    // pattern as the clip add handlers.
                    this.m_clip_groups.Add(new ClipGroupItem(cg));

                    this.m_grid_groups.UnselectAll();
                    this.m_grid_groups.SelectRow(this.m_clip_groups.Count - 1);
                }
            };

            this.selectAllButton.Click += (sender, e) =>
            {
                // Each point-selection handler follows the same order: change the selection in
                // XStreamEngine, force a points reload, then redraw. Select-all also activates the
                // clipping slice first.
                this.manager.activateSliceForClipping();
                XStreamEngine.selectAllPoints();
                this.manager.forcePointsReload();
                this.manager.redraw(true);
            };

            this.clearButton.Click += (sender, e) =>
            {
                XStreamEngine.clearSelectedPoints();
                this.manager.forcePointsReload();
                this.manager.redraw(true);
            };

            this.toggleButton.Click += (sender, e) =>
            {
                XStreamEngine.invertSelectedPoints();
                this.manager.forcePointsReload();
                this.manager.redraw(true);
            };

            this.hideButton.Click += (sender, e) =>
            {
                // The state is recorded first, then applied to every loaded point cloud by ID, so
                // all clouds share one hide setting.
                this.hideButtonState = this.hideButton.Checked;
                foreach (PointCloudObject pco in this.manager.getPointCloudsObjects())
                {
                    XStreamEngine.setHideSelectedPoints(pco.getID(), this.hideButton.Checked);
                }

                this.manager.forcePointsReload();
                this.manager.redraw(true);
            };

            this.deleteButton.Click += (sender, e) =>
            {
                // Deleting calls only redraw, with no forcePointsReload as the other selection
                // handlers have.
                XStreamEngine.deleteSelectedPoints();
                this.manager.redraw(true);
            };

            this.createPlaneButton.Click += (sender, e) =>
            {
                // Runs synchronously on the UI thread. The completion message is modal, and the
                // manager is marked dirty after it is closed.
                manager.planeThroughPoints();

                MessageBox.Show(res_man.GetString("complete"), MessageBoxType.Information);

                manager.setDirty();
            };

            this.copyButton.Click += (sender, e) =>
            {
                // Does nothing unless points are selected. Cancelling the dialog returns before
                // any work is queued.
                if (XStreamEngine.getSelectedPointsCount() > 0)
                {
                    string fileName = null;
                    if(this.copyFileDialog.ShowDialog(this.copyButton) == DialogResult.Ok)
                    {
                        fileName = this.copyFileDialog.FileName;
                    }
                    else
                    {
                        return;
                    }
                    // The path is handed over as the state object, so generateCopy receives it
                    // typed as object and casts it back.
                    ThreadPool.QueueUserWorkItem(generateCopy, fileName);
                }
            };

            this.generateButton.Click += (sender, e) =>
            {
                if (XStreamEngine.getSelectedPointsCount() > 0)
                {
                    string fileName = null;
                    // Example: under Rhino with "Rhino" selected, fileName stays null and
                    // exportPointCloud gets null. Under any other host, or with "File" selected, a
                    // path is required.
                    if (DaltarelConstants.getSoftwareType() != DaltarelConstants.RHINO || this.cloudTypeCombo.SelectedIndex != 0)
                    {
                        if (this.exportFileDialog.ShowDialog(this.copyButton) == DialogResult.Ok)
                        {
                            fileName = this.exportFileDialog.FileName;
                        }
                        else
                        {
                            return;
                        }
                    }
                    // Queued on the thread pool, so the export runs off the UI thread.
                    ThreadPool.QueueUserWorkItem(generateNew, fileName);
                }
            };
        }

        /// <summary>
        /// Runs on a thread-pool thread. The synchronous Invoke calls around the export ensure the
        /// bar is indeterminate before the work starts and is reset before the message appears.
        /// </summary>
        void generateNew(object fileName)
        {
            Application.Instance.Invoke(() => {
                progressBar.Indeterminate = true;
            });

            // The export and the redraw both run on this worker thread, not the UI thread.
            manager.exportPointCloud((string)fileName);
            manager.redraw(true);

            Application.Instance.Invoke(() => {
                progressBar.Indeterminate = false;
                MessageBox.Show(res_man.GetString("complete"), MessageBoxType.Information);
            });
        }

        /// <summary>
        /// Worker-thread routine: it writes the selected points to the chosen file, loads that file
        /// back as a new point cloud, and then signals completion on the UI thread.
        /// </summary>
        void generateCopy(object fileName)
        {
            Application.Instance.Invoke(() => {
                progressBar.Indeterminate = true;
            });

            this.manager.copyPoints((string)fileName);
            // Loads the file just written, so the copied points appear as a new point cloud
            // object.
            PointCloudObject newPco = this.manager.loadPointCloud((string)fileName);

            Application.Instance.Invoke(() => {
                progressBar.Indeterminate = false;
                MessageBox.Show(res_man.GetString("complete"), MessageBoxType.Information);
            });

            // The completion message appears whatever the outcome, but the UI is refreshed only
            // when loadPointCloud returned an object.
            if (newPco != null)
            {
                MainETO.refreshUI();
            }
        }
    }
}
