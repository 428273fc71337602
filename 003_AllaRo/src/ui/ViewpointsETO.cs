/*
 * Tab page that lists the plugin manager's viewpoints in a one-column editable grid. The
 * constructor runs SetupUI, which builds the grid bound to m_viewpoints, then RebuildIcons, then
 * SetupListeners, then LoadData, which fills the collection. Each row wraps a Viewpoint, so
 * renaming a row writes straight to that object. The add and remove buttons call the manager and
 * keep the collection in step with it, and the apply button passes the selected viewpoint to
 * processViewpoint.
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
using System.Text;
using AllaRo.api;
using AllaRo.plugin;
namespace AllaRo.ui
{
    public class ViewpointsETO : TabPage
    {
        PluginManagerInterface manager;
        ResourceManager res_man;
        /// <summary>
        /// The buttons are created when the fields are initialised, so SetupUI and RebuildIcons can
        /// configure them before the listeners are attached.
        /// </summary>
        private Button addButton = MainETO.CreateButton();
        private Button removeButton = MainETO.CreateButton();
        private Button processButton = MainETO.CreateButton();
        private GridView m_grid;
        /// <summary>
        /// This collection is the grid's DataStore; adding or removing items here updates the
        /// grid's rows.
        /// </summary>
        private ObservableCollection<ViewPointItem> m_viewpoints = new ObservableCollection<ViewPointItem>();
        public ViewpointsETO(PluginManagerInterface plugin)
        {
            this.manager = plugin;
            SetupUI();
            RebuildIcons();
            SetupListeners();
            LoadData();
        }

        /// <summary>
        /// Public so the tab icon and button images can be built again from their SVGs after
        /// construction.
        /// </summary>
        public void RebuildIcons()
        {
            this.Image = (Bitmap)MainETO.SVGtoBitmap("eye.svg", -1, -1, -1);
            this.addButton.Image = (Bitmap)MainETO.SVGtoBitmap("plus-circle.svg", 0, 0.75f, 0);
            this.removeButton.Image = (Bitmap)MainETO.SVGtoBitmap("minus-circle.svg", 1, 0, 0);
            this.processButton.Image = (Bitmap)MainETO.SVGtoBitmap("check-circle.svg", 1.0f, 0.6f, 0);
        }

        /// <summary>
        /// Rebuilds the rows from the manager's current list, replacing any existing rows, and
        /// empties the shared static selectedItems list.
        /// </summary>
        public void LoadData()
        {
            m_viewpoints.Clear();
            //get list of viewports
            foreach (Viewpoint viewPoint in this.manager.getViewpoints())
            {
                ViewPointItem viewItem = new ViewPointItem(viewPoint);
                m_viewpoints.Add(viewItem);
            }
            ViewPointItem.selectedItems.Clear();
        }

        private void SetupUI()
        {
            res_man = new ResourceManager("AllaRo.Properties.Language", this.GetType().Assembly);

            this.ToolTip = res_man.GetString("viewpoints");

            addButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            removeButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            processButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            addButton.ToolTip = res_man.GetString("add");
            removeButton.ToolTip = res_man.GetString("remove");
            processButton.ToolTip = res_man.GetString("apply");
            processButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            // Multiple selection is off, so SelectedItems holds at most one row when the remove
            // handler runs.
            m_grid = new GridView
            {
                AllowDrop = false,
                AllowMultipleSelection = false,
                DataStore = m_viewpoints,
                ShowHeader = true,
                Height = 200
            };
            // The name cell can be edited, and edits pass through ViewPointItem.Name into the
            // wrapped Viewpoint.
            m_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<ViewPointItem, string>(c => c.Name) },
                AutoSize = true,
                Editable = true,
                HeaderText = res_man.GetString("name"),
                Resizable = true,
                Sortable = false
            });

            this.Content = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Eto.Drawing.Padding(5) };
            var mainLayout = (DynamicLayout)this.Content;

            //Build Options bar
            mainLayout.BeginVertical();
            var buttonLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };

            buttonLayout.Items.Add(new StackLayoutItem(addButton));
            buttonLayout.Items.Add(new StackLayoutItem(removeButton));
            // An expanding empty label pushes the apply button to the far right of the bar.
            buttonLayout.Items.Add(new StackLayoutItem(new Label(), true));
            buttonLayout.Items.Add(new StackLayoutItem(processButton));
            mainLayout.AddRow(buttonLayout);
            mainLayout.EndVertical();

            //Build viewpoint grid
            mainLayout.BeginVertical();
            mainLayout.BeginScrollable();
            mainLayout.AddRow(m_grid);
            mainLayout.EndScrollable();
            mainLayout.EndVertical();
        }
        private void SetupListeners()
        {
            // Nothing happens if the manager returns null. Otherwise the new row is appended, the
            // manager is marked dirty and the new row is selected; with 3 rows already present,
            // index 3 is selected.
            addButton.Click += delegate (object b, EventArgs c)
            {
                Viewpoint viewpoint = manager.addViewpoint();
                if (viewpoint != null)
                {
                    ViewPointItem vpi = new ViewPointItem(viewpoint);
                    this.m_viewpoints.Add(vpi);
                    manager.setDirty();
                    m_grid.UnselectAll();
                    m_grid.SelectRow(m_viewpoints.Count-1);
                }
            };
            // SelectedItem is null when no row is selected, and then nothing is processed.
            processButton.Click += delegate (object b, EventArgs c)
            {
                var tmp = (ViewPointItem)this.m_grid.SelectedItem;
                if (tmp != null)
                {
                    manager.processViewpoint(tmp.GetViewPointObject());
                }
            };
            // The selection is copied into a list first, because removing rows from the collection
            // changes the grid's selection during the loop. Each item is then removed from the
            // grid and from the manager.
            removeButton.Click += delegate (object b, EventArgs c)
            {
                if (this.m_grid.SelectedItems.Count() > 0 &&
                    MessageBox.Show(removeButton, "Are you sure?", "Remove Selected Item(s)", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
                {
                    var objects = new List<ViewPointItem>();
                    foreach (ViewPointItem viewPointItem in m_grid.SelectedItems)
                    {
                        objects.Add(viewPointItem);
                    }

                    foreach (var pcItem in objects)
                    {
                        m_viewpoints.Remove(pcItem);
                        this.manager.removeViewpoint(pcItem.GetViewPointObject());
                    }
                }
            };
        }
        /// <summary>
        /// Row wrapper that exposes a Viewpoint's name to the grid binding and raises
        /// PropertyChanged when it changes.
        /// </summary>
        internal class ViewPointItem : INotifyPropertyChanged
        {
            private void OnPropertyChanged([CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Stays null if the constructor is given null.
            /// </summary>
            Viewpoint VPI { get; set; }

            /// <summary>
            /// The setter writes to the wrapped Viewpoint first and then raises PropertyChanged for
            /// "Name".
            /// </summary>
            public string Name { get => VPI.Name; set { VPI.Name = value; update("Name"); } }

            public Viewpoint GetViewPointObject()
            {
                return VPI;
            }

            /// <summary>
            /// A static list shared by every row; LoadData empties it.
            /// </summary>
            public static List<ViewPointItem> selectedItems = new List<ViewPointItem>();
            public ViewPointItem(Viewpoint pcObject)
            {
                if (pcObject != null)
                {
                    VPI = pcObject;
                }

            }

            /// <summary>
            /// Forwards the property name to OnPropertyChanged.
            /// </summary>
            private void update(string property)
            {
                this.OnPropertyChanged(property);
            }
        }
    }
}
