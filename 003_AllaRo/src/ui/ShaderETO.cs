/*
 * Provides a tab page that edits the plugin manager's plane shader, and one view's enabled flag
 * for it. The constructor builds the controls and dropdown items, sets the icons, and copies the
 * shader's current values in through LoadData. SetupListeners runs last, so that initial copy
 * fires no handlers. After that, every handler writes one or more values into getPlaneShader(),
 * then calls forcePointsReload, redraw and setDirty in that order. The shader object itself is the
 * shared state: the controls only mirror it, and no handler re-reads the shader except the eye
 * button.
 */
using Eto.Drawing;
using Eto.Forms;
using AllaRo.plugin;
using System;
using System.Collections.Generic;
using System.Resources;

namespace AllaRo.ui
{
    public class ShaderETO : TabPage
    {
        /// <summary>
        /// Every read and write of shader state goes through this object; each access calls
        /// getPlaneShader() again rather than caching the result.
        /// </summary>
        private PluginManagerInterface manager = null;
        private ResourceManager res_man;

        /**
        * Row 1
        */
        private CheckBox enabledCheckBox = new CheckBox();
        /// <summary>
        /// Its handler passes true as the second argument of enablePlaneShader, where the checkbox
        /// handler passes false.
        /// </summary>
        private Button allWindowsButton = MainETO.CreateButton();

        /**
         * Row 2
         */
        private Label xyzLabel = new Label();
        private NumericStepper xStepper = new NumericStepper();
        private NumericStepper yStepper = new NumericStepper();
        private NumericStepper zStepper = new NumericStepper();
        private Button eyeButton = MainETO.CreateButton();

        /**
         * Row 3
         */
        private Label pointLabel = new Label();
        private NumericStepper pointXStepper = new NumericStepper();
        private NumericStepper pointYStepper = new NumericStepper();
        private NumericStepper pointZStepper = new NumericStepper();

        /**
         * Row 4
         */
        private Label rangeLabel = new Label();
        private NumericStepper rangeStepper = new NumericStepper();

        /**
         * Row 5
         */
        private Label offsetLabel = new Label();
        private NumericStepper offsetStepper = new NumericStepper();

        /**
         * Row 6
         */
        private Label repeatLabel = new Label();
        private DropDown repeatCombo = new DropDown();

        /**
         * Row 7
         */
        private Label coloursLabel = new Label();
        private DropDown coloursCombo = new DropDown();

        /**
         * Row 8
         */ 
        private ColorPicker rPicker = new ColorPicker();
        private ColorPicker gPicker = new ColorPicker();
        private ColorPicker bPicker = new ColorPicker();

        /**
         * Row 9
         */
        private Label blendLabel = new Label();
        private Slider blendSlider = new Slider();

        /// <summary>
        /// LoadData must come after SetupUI, because the dropdowns get their items there before
        /// LoadData sets SelectedIndex on them. It must also come before SetupListeners, or each
        /// value it sets would trigger a write-back, reload and redraw.
        /// </summary>
        public ShaderETO(PluginManagerInterface plugin) : base()
        {
            manager = plugin;
            SetupUI();
            RebuildIcons();
            LoadData();
            SetupListeners();
        }

        /// <summary>
        /// Public, so the tab image and both button images can be rebuilt later, for instance after
        /// a theme change.
        /// </summary>
        public void RebuildIcons()
        {
            Image = MainETO.SVGtoBitmap("toggle-right.svg", -1, - 1, -1);

            allWindowsButton.Image = MainETO.SVGtoBitmap("maximize.svg", -1, -1, -1);
            eyeButton.Image = MainETO.SVGtoBitmap("eye.svg", -1, -1, -1);
        }


        /// <summary>
        /// If called after the listeners are attached, each assignment raises its control's change
        /// event. Every such handler then writes the value back into the shader and triggers a
        /// reload and redraw.
        /// </summary>
        public void LoadData()
        {
          
            xStepper.Value = manager.getPlaneShader().Direction[0];
            yStepper.Value = manager.getPlaneShader().Direction[1];
            zStepper.Value = manager.getPlaneShader().Direction[2];

            pointXStepper.Value = manager.getPlaneShader().Center[0];
            pointYStepper.Value = manager.getPlaneShader().Center[1];
            pointZStepper.Value = manager.getPlaneShader().Center[2];

            rangeStepper.Value = manager.getPlaneShader().Distance;

            offsetStepper.Value = manager.getPlaneShader().Offset;

            // Repeat is used directly as an index into the three-entry list built in SetupUI: 0
            // clamp, 1 stop, 2 repeat.
            repeatCombo.SelectedIndex = manager.getPlaneShader().Repeat;

            // Hue indexes the two-entry list: 0 custom, 1 RGB hue.
            coloursCombo.SelectedIndex = manager.getPlaneShader().Hue;

            // The slider holds integers, so any fractional part of Blend is dropped here.
            blendSlider.Value = (int)manager.getPlaneShader().Blend;

            // Colours cross between System.Drawing and Eto.Drawing through their 32-bit ARGB
            // value, which keeps alpha as well.
            rPicker.Value = Color.FromArgb(manager.getPlaneShader().Color_1.ToArgb());
            gPicker.Value = Color.FromArgb(manager.getPlaneShader().Color_2.ToArgb());
            bPicker.Value = Color.FromArgb(manager.getPlaneShader().Color_3.ToArgb());

            
            // The enabled state is read for the current view only, so the checkbox reflects just
            // that view.
            enabledCheckBox.Checked = manager.getPlaneShader().isEnabled(manager.getCurrentViewID());

        }


        void SetupUI()
        {
            res_man = new ResourceManager("AllaRo.Properties.Language", GetType().Assembly);


            ToolTip = res_man.GetString("shader");

            allWindowsButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE); ;
            eyeButton.Size = new Eto.Drawing.Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            allWindowsButton.ToolTip = res_man.GetString("apply_all_views");
            eyeButton.ToolTip = res_man.GetString("align_to_view");

           

            /**
             * Row 1
             */
            enabledCheckBox.Text = res_man.GetString("enabled");

            /**
             * Row 2
             */
            xyzLabel.Text = res_man.GetString("xyz");

            /**
            * Row 3
            */
            pointLabel.Text = res_man.GetString("point");

            /**
            * Row 4
            */
            rangeLabel.Text = res_man.GetString("range");

            /**
             * Row 5
             */
            offsetLabel.Text = res_man.GetString("offset");

            /**
             * Row 6
             */
            repeatLabel.Text = res_man.GetString("repeat");

            /**
             * Row 7
             */
            coloursLabel.Text = res_man.GetString("colours");

            /**
             * Row 8
             */
            blendLabel.Text = res_man.GetString("blend");
            // Starts at 50 on a 0 to 100 scale; LoadData then replaces this with the shader's
            // Blend value.
            blendSlider.Value = 50;
            blendSlider.MinValue = 0;
            blendSlider.MaxValue = 100;
            blendSlider.TickFrequency = 10;

            // Ten decimal places let the steppers show coordinates at the precision the shader
            // holds; the eye button rounds direction to three.
            xStepper.MaximumDecimalPlaces = 10;
            pointXStepper.MaximumDecimalPlaces = 10;

            yStepper.MaximumDecimalPlaces = 10;
            pointYStepper.MaximumDecimalPlaces = 10;

 
            zStepper.MaximumDecimalPlaces = 10;
            pointZStepper.MaximumDecimalPlaces = 10;
            rangeStepper.MaximumDecimalPlaces = 10;
            offsetStepper.MaximumDecimalPlaces = 10;

            // Item order must match the shader's Repeat numbering, since the selected index is
            // stored as is.
            List<string> items = new List<string>();
            items.Add(res_man.GetString("clamp"));
            items.Add(res_man.GetString("stop"));
            items.Add(res_man.GetString("repeat"));
            repeatCombo.DataStore = items;


            // Same rule for Hue: the index of the selected entry becomes the stored value.
            List<string> items2 = new List<string>();
            items2.Add(res_man.GetString("custom"));
            items2.Add(res_man.GetString("rgb_hue"));
            coloursCombo.DataStore = items2;

            // Layout
            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(5)
            };

            Content = layout;

            /**
             * Row 1
             */
            layout.BeginVertical(new Padding(5), new Size(10, 10));
            StackLayout layout01 = new StackLayout();
            layout01.Orientation = Orientation.Horizontal;
            layout01.VerticalContentAlignment = VerticalAlignment.Center;
            layout01.Spacing = 2;
            
            layout01.Items.Add(new StackLayoutItem(enabledCheckBox, false));
            // The expanding empty label pushes the all-views button to the right edge.
            layout01.Items.Add(new StackLayoutItem(new Label(), true));
            layout01.Items.Add(new StackLayoutItem(allWindowsButton, false));
            layout.AddRow(layout01);
            layout.EndVertical();


            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(xyzLabel, 
                xStepper, yStepper, zStepper, eyeButton, new Label());
            // The trailing label has the icon height, so this row lines up with the row above that
            // holds the eye button.
            layout.AddRow(pointLabel, 
                pointXStepper, pointYStepper, pointZStepper, new Label() { Height = MainETO.ICON_SIZE });
            layout.EndVertical();


            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(rangeLabel, rangeStepper);
            layout.AddRow(offsetLabel, offsetStepper);
            layout.AddRow(repeatLabel, repeatCombo);
            layout.AddRow(coloursLabel, coloursCombo);
            layout.AddRow(blendLabel, blendSlider);
            layout.EndVertical();


            layout.BeginVertical(new Padding(5), new Size(10, 10));
            StackLayout layout08 = new StackLayout();
            layout08.Orientation = Orientation.Horizontal;
            layout08.VerticalContentAlignment = VerticalAlignment.Center;
            layout08.Spacing = 2;
            // Expanding empty labels on both sides centre the three colour pickers.
            layout08.Items.Add(new StackLayoutItem(new Label(), true));
            layout08.Items.Add(new StackLayoutItem(rPicker, false));
            layout08.Items.Add(new StackLayoutItem(gPicker, false));
            layout08.Items.Add(new StackLayoutItem(bPicker, false));
            layout08.Items.Add(new StackLayoutItem(new Label(), true));
            layout.AddRow(layout08);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow();
            layout.EndVertical();


            // The all-views button is hidden unless the software type equals
            // DaltarelConstants.RHINO.
            if (!(DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO))
            {
                allWindowsButton.Visible = false;
            }
        }

        void SetupListeners()
        {
            enabledCheckBox.CheckedChanged += (b, c) =>
            {
                // Lighting mode 2 is the "Intensity" mode named in the message, and only checking
                // the box is refused. Unchecking here fires this handler again; that nested run
                // takes the else branch and disables the shader for the view.
                if(manager.getLightingMode() == 2 && enabledCheckBox.Checked == true)
                {
                    enabledCheckBox.Checked = false;
                    MessageBox.Show(
                        "Not compatible with \"Intensity\" lighting mode.",
                        "Warning",
                        MessageBoxType.Information
                        );

                } else
                {
                    // The second argument false limits the change to the current view, unlike the
                    // all-views button.
                    manager.enablePlaneShader(enabledCheckBox.Checked == true, false);
                    manager.forcePointsReload();
                    manager.redraw(false);
                }
                // Runs on both branches, so the refused case also marks the document dirty.
                manager.setDirty();
            };
            allWindowsButton.Click += (b, c) =>
            {
                // Uses the checkbox's current state and applies it with the second argument true;
                // it redraws with true, unlike the checkbox's redraw(false).
                manager.enablePlaneShader(enabledCheckBox.Checked == true, true);
                manager.forcePointsReload();
                manager.redraw(true);
                manager.setDirty();
            };

            eyeButton.Click += (b, c) =>
            {
                // configurePlaneShader may change the direction, which is why the three steppers
                // are reloaded from the shader afterwards.
                manager.configurePlaneShader();

                // Rounding to three places turns, say, 0.70710678 into 0.707. Setting each stepper
                // fires UpdatePlaneShader, which writes the rounded value back into Direction and
                // reloads once per axis.
                xStepper.Value = Math.Round(manager.getPlaneShader().Direction[0], 3);
                yStepper.Value = Math.Round(manager.getPlaneShader().Direction[1], 3);
                zStepper.Value = Math.Round(manager.getPlaneShader().Direction[2], 3);
            }; 

            repeatCombo.SelectedIndexChanged += (b, c) =>
            {
                // Stores the raw dropdown index; its meaning depends on the item order set in
                // SetupUI.
                manager.getPlaneShader().Repeat = repeatCombo.SelectedIndex;
                manager.forcePointsReload();
                manager.redraw(true);
                manager.setDirty();
            };

            coloursCombo.SelectedIndexChanged += (b, c) =>
            {
                manager.getPlaneShader().Hue = coloursCombo.SelectedIndex;
                manager.forcePointsReload();
                manager.redraw(true);
                manager.setDirty();
            };

            blendSlider.ValueChanged += (b, c) =>
            {
                // Blend receives the slider's integer value, in the 0 to 100 range set in SetupUI.
                manager.getPlaneShader().Blend = blendSlider.Value;
                manager.forcePointsReload();
                manager.redraw(true);
                manager.setDirty();
            };

            // The three pickers share one handler, which rewrites all three colours whatever the
            // sender.
            rPicker.ValueChanged += ColourPicker_ValueChanged;
            gPicker.ValueChanged += ColourPicker_ValueChanged;
            bPicker.ValueChanged += ColourPicker_ValueChanged;

            xStepper.ValueChanged += UpdatePlaneShader;
            yStepper.ValueChanged += UpdatePlaneShader;
            zStepper.ValueChanged += UpdatePlaneShader;
            offsetStepper.ValueChanged += UpdatePlaneShader;
            rangeStepper.ValueChanged += UpdatePlaneShader;
            pointXStepper.ValueChanged += UpdatePlaneShader;
            pointYStepper.ValueChanged += UpdatePlaneShader;
            pointZStepper.ValueChanged += UpdatePlaneShader;
        }

        /// <summary>
        /// Copies every picker, not only the one that changed, so the three shader colours always
        /// match the controls after any change.
        /// </summary>
        void ColourPicker_ValueChanged(object sender, EventArgs e)
        {

            manager.getPlaneShader().Color_1 = System.Drawing.Color.FromArgb(rPicker.Value.ToArgb());
            manager.getPlaneShader().Color_2 = System.Drawing.Color.FromArgb(gPicker.Value.ToArgb());
            manager.getPlaneShader().Color_3 = System.Drawing.Color.FromArgb(bPicker.Value.ToArgb());

            manager.forcePointsReload();
            manager.redraw(true);
            manager.setDirty();


        }




        /// <summary>
        /// Works out which field to update by comparing the sender against each stepper by
        /// reference. The checks are independent, so exactly one of them matches a given stepper. A
        /// sender that matches none still triggers the reload, redraw and dirty mark.
        /// </summary>
        void UpdatePlaneShader(object sender, EventArgs e)
        {
            if (sender == xStepper)
            {
                // Direction is written element by element, so the other two components keep their
                // current values.
                manager.getPlaneShader().Direction[0] = xStepper.Value;
            } 
            if (sender == yStepper)
            {
                manager.getPlaneShader().Direction[1] = yStepper.Value;
            } 
            if (sender == zStepper)
            {
                manager.getPlaneShader().Direction[2] = zStepper.Value;
            }

            if(sender == pointXStepper)
            {
            
                manager.getPlaneShader().Center[0] = pointXStepper.Value;
            }

            if (sender == pointYStepper)
            {
            
                manager.getPlaneShader().Center[1] = pointYStepper.Value;
            }

            if (sender == pointZStepper)
            {
            
                manager.getPlaneShader().Center[2] = pointZStepper.Value;
            }

            if (sender == rangeStepper)
            {
            
                manager.getPlaneShader().Distance = rangeStepper.Value;
            }

            if (sender == offsetStepper)
            {
            
               manager.getPlaneShader().Offset = offsetStepper.Value;
            }


            // Reload comes before redraw so the redraw shows points shaded with the new settings.
            manager.forcePointsReload();
            manager.redraw(true);
            manager.setDirty();

        }
    }
}
