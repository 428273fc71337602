/*
 * Options panel with a lighting dropdown, rendering and snap checkboxes and copy and paste
 * buttons, each forwarding its change straight to the plugin manager. The constructor builds the
 * layout and default states, loads the icons, and then attaches the listeners. The rendering
 * handler also marks the document dirty and the lighting handler redraws.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using System.Resources;
using AllaRo.plugin;

namespace AllaRo.ui
{
    public class OptionsETO : Panel
    {
        private PluginManagerInterface manager;

        private ResourceManager res_man; 

        /// <summary>
        /// Field initializers run before the constructor body, so MainETO.Init must already have
        /// set the colour mode for the legacy white background to apply.
        /// </summary>
        private Button copyButton = MainETO.CreateButton();
        private Button pasteButton = MainETO.CreateButton();

        private Label lightingLabel = new Label();
        private DropDown lightingCombo = new DropDown();

        private CheckBox renderingCheckBox = new CheckBox();
        private CheckBox snapCheckBox = new CheckBox();

        public OptionsETO(PluginManagerInterface plugin)
        {
            manager = plugin;

            SetupUI();
            RebuildIcons();
            SetupListeners();
        }

        /// <summary>
        /// Icons are tinted from MainETO's colour mode at call time, so calling this again after a
        /// mode change refreshes them.
        /// </summary>
        public void RebuildIcons()
        {
            copyButton.Image = MainETO.SVGtoBitmap("copy.svg");
            pasteButton.Image = MainETO.SVGtoBitmap("clipboard.svg");
 
        }

        private void SetupUI() {
            
            // Every label and tooltip is looked up by key in the AllaRo.Properties.Language
            // resources, which follow the current UI culture.
            res_man = new ResourceManager("AllaRo.Properties.Language", this.GetType().Assembly);
            // Tooltips
            ToolTip = res_man.GetString("options");

            // Order matters: the selected index goes unchanged to setLightingMode, so off is 0, on
            // is 1 and intensity is 2.
            var lightingCollection = new string[3] { res_man.GetString("off"), res_man.GetString("on"), res_man.GetString("intensity") };
            lightingCombo.DataStore = lightingCollection;

            // Checkbox text
            renderingCheckBox.Text = res_man.GetString("enabled");
            snapCheckBox.Text = res_man.GetString("enabled");

            renderingCheckBox.Text = res_man.GetString("rendering");
            lightingLabel.Text = res_man.GetString("lighting");
            snapCheckBox.Text = res_man.GetString("snap");
            // Tooltips
            copyButton.ToolTip = res_man.GetString("copy");
            pasteButton.ToolTip = res_man.GetString("paste");

            // Small buttons
            copyButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            pasteButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);

            var outerLayout = new DynamicLayout();
            outerLayout.Spacing = new Size(5, 5);

            Content = outerLayout;
            outerLayout.BeginVertical(new Padding(5, 5, 5, 5), new Size(10, 10)); 

            outerLayout.AddRow(lightingLabel, lightingCombo);
            outerLayout.AddRow(renderingCheckBox);
            outerLayout.AddRow(snapCheckBox);

            outerLayout.EndVertical();

            outerLayout.BeginVertical(new Padding(5, 5, 5, 5), new Size(10, 10));

            var stackLayout = new StackLayout();
            stackLayout.Orientation = Orientation.Horizontal;
            stackLayout.VerticalContentAlignment = VerticalAlignment.Top;
            stackLayout.Spacing = 2;
            // The empty label expands to fill the row, pushing the copy and paste buttons to the
            // right edge.
            stackLayout.Items.Add(new StackLayoutItem(new Label(), true));
            stackLayout.Items.Add(new StackLayoutItem(copyButton, false));
            stackLayout.Items.Add(new StackLayoutItem(pasteButton, false));

            outerLayout.AddRow(stackLayout);

            outerLayout.EndVertical();

            // Setting checkbox and combo as default states
            renderingCheckBox.Checked = true;
            // These defaults are set before SetupListeners runs, so they send no manager calls
            // during construction.
            lightingCombo.SelectedIndex = 0;


            // Setting the snap checkbox to only be visisble in Rhino
            snapCheckBox.Visible = (DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO);
        
        }

        public void LoadData()
        {
        }

        private void SetupListeners() {
            copyButton.Click += (object s, EventArgs e) =>
            {
                manager.copySettings();
            };
            pasteButton.Click += (object s, EventArgs e) =>
            {
                manager.pasteSettings();
            };
            renderingCheckBox.CheckedChanged += (object s, EventArgs e) =>
            {
                // Checked is nullable; GetValueOrDefault treats an unset state as false, hiding
                // the point clouds.
                manager.setPointCloudsVisible(renderingCheckBox.Checked.GetValueOrDefault());
                manager.setDirty();
            };
            snapCheckBox.CheckedChanged += (object s, EventArgs e) =>
            {
                manager.setSnap(snapCheckBox.Checked.GetValueOrDefault());
            };
            lightingCombo.SelectedIndexChanged += (object s, EventArgs e) =>
            {
                // SelectedIndex is -1 when nothing is selected, and that value reaches
                // setLightingMode as it is.
                manager.setLightingMode(lightingCombo.SelectedIndex);
                manager.redraw(true);
            };
        }
    }
}
