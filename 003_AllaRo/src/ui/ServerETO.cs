/*
 * Shows a modal dialog that lists files from an external listing call in a grid, and lets the user
 * pick several of them or type or paste a URL. The constructor picks the list-file path for the
 * platform, then calls SetupUI, then SetupListeners. SetupUI builds the layout, binds the grid to
 * brarelin_items and fills it through getBrarelinList. SetupListeners needs AbortButton and
 * DefaultButton to exist, and they are created only in SetupUI. The OK handler copies the selected
 * rows into brarelinResults and sets okPressed. After the dialog closes, the caller reads the
 * outcome through getSelectedBrarelinClouds.
 */
using Eto.Forms;
using Eto.Drawing;
using AllaRo;
using AllaRo.plugin;
using AllaRo.sdk;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Resources;

namespace AllaRo.ui
{
    public class ServerETO : Dialog
    {
        /// <summary>
        /// Built from the user profile folder with a forward slash, which Windows path APIs also
        /// accept.
        /// </summary>
        private readonly static String systemPath = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.UserProfile) + "/Arena4D";
        private readonly static String path = systemPath + "/rhinoServers.lst";
        /// <summary>
        /// Static, so when the constructor reassigns it on Unix or macOS, the new value holds for
        /// every later instance as well.
        /// </summary>
        private static String FILE_PATH = path;
        /// <summary>
        /// Indexed by the power of 1024 that bytesToSize computes, so index 0 is plain bytes and
        /// each step up is 1024 times larger.
        /// </summary>
        private readonly static String[] sizes = { "Bytes", "KB", "MB", "GB", "TB" };
        private PluginManagerInterface manager;
        private ResourceManager res_man;

 
        private TabControl tabControl = new TabControl();
        private TabPage brarelinPage = new TabPage();
        private GridView brarelin_grid;
        /// <summary>
        /// Holds the list handed back to the caller; it is rebuilt from the grid selection each
        /// time OK is pressed.
        /// </summary>
        List<BrarelinItem> brarelinResults = new List<BrarelinItem>();
        /// <summary>
        /// Stays false when the dialog is closed with the abort button, so
        /// getSelectedBrarelinClouds then adds no URL item.
        /// </summary>
        private bool okPressed = false;
        /// <summary>
        /// The grid's DataStore; getBrarelinList clears and refills this same instance, and the
        /// grid follows its change notifications.
        /// </summary>
        private ObservableCollection<BrarelinItem> brarelin_items = new ObservableCollection<BrarelinItem>();
        private TextBox brarelinURLBox = new TextBox();
        private Button pasteButton = MainETO.CreateButton();

        private Label brarelinLabel = new Label() { Text = "URL" };


        public ServerETO(PluginManagerInterface plugin)
        {
            // On Unix or MacOSX platform values, the path is rebuilt from the HOME variable under
            // Library/Application Support.
            if(Environment.OSVersion.Platform == PlatformID.Unix ||
                   Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                FILE_PATH = Environment.GetEnvironmentVariable("HOME") + "/Library/Application Support/Daltarel/rhinoServers.lst";
            }
            manager = plugin;
            SetupUI();
            SetupListeners();


        }
        /// <summary>
        /// Row model for the grid. Name, Date and Size are plain auto-properties whose setters
        /// raise no event, so a row shows the values it held when it was bound. The private update
        /// method raises PropertyChanged with the name "update" rather than a property name.
        /// </summary>
        public class BrarelinItem : INotifyPropertyChanged
        {
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string memberName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Name { get; set; }

            public DateTime Date { get; set; }

            public long Size { get; set; }

            void update()
            {
                OnPropertyChanged("update");
            }


        }
        /// <summary>
        /// Picks the largest power of 1024 that is not above the value and rounds the quotient. For
        /// 1536, Log(1536)/Log(1024) is about 1.06, so i is 1 and 1536/1024 is 1.5. Math.Round
        /// rounds halves to the even number, giving "2 KB". Zero returns early because Log(0) is
        /// negative infinity.
        /// </summary>
        private static string bytesToSize(long bytes)
        {
            if (bytes == 0)
                return "0 Bytes";
            int i = (int)Math.Floor(Math.Log(bytes) / Math.Log(1024));
            return Math.Round(bytes / Math.Pow(1024, i)) + " " + sizes[i];
        }


        private void SetupUI()
        {
            // Created before any GetString call below; the grid header and the title both depend
            // on it.
            res_man = new ResourceManager("AllaRo.Properties.Language", GetType().Assembly);

             
            Title = res_man.GetString("network");
            Icon = new Icon(1, MainETO.SVGtoBitmap("cloud.svg", 0, 0, 0));
            brarelinPage.Text = "Brarelin";
            AbortButton = MainETO.CreateButton();
            AbortButton.Image = MainETO.SVGtoBitmap("x-circle.svg", 1, 0, 0);
            DefaultButton = MainETO.CreateButton();
            DefaultButton.Image = MainETO.SVGtoBitmap("check-circle.svg", 0,0.75f,0);
            tabControl.Pages.Add(brarelinPage);




            // Layout
            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(5)
            };
            Content = layout;

            layout.BeginVertical();
            // The tab control is the only page holder; the Brarelin tab is its single page.
            layout.AddRow(tabControl);
            layout.EndVertical(); ;

            brarelinLabel.Height = MainETO.ICON_SIZE;
            brarelinURLBox.Height = MainETO.ICON_SIZE;
            pasteButton.Height = MainETO.ICON_SIZE;
            pasteButton.Width = MainETO.ICON_SIZE;

            DefaultButton.Height = MainETO.ICON_SIZE;
            DefaultButton.Width = MainETO.ICON_SIZE;
            AbortButton.Height = MainETO.ICON_SIZE;
            AbortButton.Width = MainETO.ICON_SIZE;
            StackLayout ok_cancel_row = new StackLayout();
            ok_cancel_row.Orientation = Orientation.Horizontal;
            ok_cancel_row.VerticalContentAlignment = VerticalAlignment.Center;
            ok_cancel_row.Spacing = 2;
            
            ok_cancel_row.Items.Add(new StackLayoutItem(DefaultButton, false));
            ok_cancel_row.Items.Add(new StackLayoutItem(AbortButton, false));

            

            // Centers the OK and abort buttons in a row under the tabs.
            layout.BeginCentered(padding: 5, spacing: new Size(5, 5));   
            layout.AddRow(ok_cancel_row);
            layout.EndCentered();
            layout.AddRow();

            // Multiple selection lets the OK handler gather several files at once. The grid reads
            // brarelin_items live, so clearing and refilling that collection updates the rows.
            brarelin_grid = new GridView()
            {
                
                AllowDrop = false,
                AllowMultipleSelection = true,
                DataStore = brarelin_items,
                ShowHeader = true,
                Height = 348
            };

            brarelin_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BrarelinItem, String>(c => c.Name) },
                AutoSize = true,
                Editable=false,
                HeaderText = res_man.GetString("name"),
                Resizable = true,
                Sortable = true
            });

            brarelin_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BrarelinItem, DateTime>(c => c.Date).Convert(c => c.ToString()) },
                AutoSize = true,
                Editable = false,
                HeaderText = "Date",
                Resizable = true,
                Sortable = true
            });

            brarelin_grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<BrarelinItem, long>(c => c.Size).Convert(c => bytesToSize(c)) },
                AutoSize = true,
                Editable = false,
                HeaderText = "Size",
                Resizable = true,
                Sortable = true
            });

            brarelinURLBox.Width = 300;

            pasteButton.Image = MainETO.SVGtoBitmap("clipboard.svg", 1,0.6f,0);

            DynamicLayout brarelin_page_layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(5, 5) };
            brarelin_page_layout.Padding = new Padding(5);




            brarelin_page_layout.BeginVertical();
            // The grid is wrapped in a scrollable region so a long listing does not stretch the
            // page.
            brarelin_page_layout.BeginScrollable();

            brarelin_page_layout.AddRow(brarelin_grid);
            brarelin_page_layout.EndScrollable();
            brarelin_page_layout.EndVertical();

            StackLayout url_box_row = new StackLayout();
            url_box_row.Orientation = Orientation.Horizontal;
            url_box_row.VerticalContentAlignment = VerticalAlignment.Center;
            url_box_row.Spacing = 2;

            url_box_row.Items.Add(new StackLayoutItem(brarelinLabel, false));
            url_box_row.Items.Add(new StackLayoutItem(brarelinURLBox, false));
            url_box_row.Items.Add(new StackLayoutItem(pasteButton, false));
            brarelin_page_layout.BeginCentered();
            brarelin_page_layout.AddRow(url_box_row);
            brarelin_page_layout.EndCentered();




            brarelinPage.Content = brarelin_page_layout;


            tabControl.Height = 450;


            // In legacy colour mode the dialog background is forced to opaque white.
            if (MainETO.getColourMode() == MainETO.LEGACY)
            {
                BackgroundColor = new Color(1, 1, 1, 1);
            }
            // The listing is fetched last, after the grid is bound to brarelin_items, so added
            // items show at once.
            getBrarelinList();


        }

        /// <summary>
        /// Call after the dialog closes. If it closed with OK, a non-empty URL box adds one item
        /// named by the URL text, next to any grid selection. Each call appends that item again,
        /// so calling twice gives a duplicate.
        /// </summary>
        public List<BrarelinItem> getSelectedBrarelinClouds()
        {
            if(okPressed && brarelinURLBox.Text.Length>0)
            {
                var item = new BrarelinItem();
                item.Name = brarelinURLBox.Text;
                brarelinResults.Add(item);

            }
            return brarelinResults;
        }
        void SetupListeners()
        {
             

            //Close when abort button is pressed
            AbortButton.Click += (b, c) =>
            {
                 
                
                this.Close();
            };

            //Close when default button is pressed
            DefaultButton.Click += (b, c) =>
            {
                
                // Clearing first keeps rows from an earlier OK press out of the results.
                brarelinResults.Clear();
                foreach (BrarelinItem brarelin_row in brarelin_grid.SelectedItems)
                {
                    brarelinResults.Add(brarelin_row);
                }
                // Set before Close so the flag is already true when the caller queries the results
                // after the dialog returns.
                okPressed = true;
                this.Close();
            };

            pasteButton.Click += (b, c) =>
            {
                // When the clipboard holds no text, the URL box is left unchanged.
                if (Clipboard.Instance.ContainsText)
                {
                    brarelinURLBox.Text = Clipboard.Instance.Text;
                }
            };
            


        }
        /// <summary>
        /// Matches case-insensitively on three suffixes; for example "scan.VPCX" lowercases to
        /// "scan.vpcx" and returns true, while "scan.vpc.bak" returns false.
        /// </summary>
        private static bool isVPC(String fileName)
        {
            return fileName.ToLower().EndsWith(".vpc") || fileName.ToLower().EndsWith(".vpcx") || fileName.ToLower().EndsWith(".vpcr");
        }
        private void getBrarelinList()
        {
          

            brarelin_items.Clear();
            // The listing arrives as one comma-separated string of name, date and size triples.
            String result = SDKUtils.GetStringFromPtr(XStreamEngine.listBrarelinFiles());
            String[] results = result.Split(new char[] { ',' });
            // Integer division drops a trailing partial triple: 7 fields yield 2 rows. An empty
            // string splits into one empty field, so no rows are added.
            for (int i = 0; i < results.Length / 3; i++)
            {
                if (isVPC(results[i * 3]))
                {
                    BrarelinItem item = new BrarelinItem()
                    {
                        Name = results[i * 3],
                        Size = Int64.Parse(results[(i * 3) + 2]),
                        Date = DateTime.Parse(results[(i * 3) + 1])
                    };
                    brarelin_items.Add(item);
                }
            }
        }
    }
}
