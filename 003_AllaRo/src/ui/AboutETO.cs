/*
 * Builds an "About" tab page with Eto.Forms that shows a logo, fixed captions, the plugin version,
 * license state, a network-license checkbox and a help button. The constructor stores the plugin
 * manager and the new-version flag first, then lays out the controls, sets the tab icon and
 * attaches event handlers. Toggling the checkbox runs LicenseChecker calls and passes the result
 * to MainETO, while setValidLicense is called from outside to update the license text and checkbox
 * state.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using AllaRo.license;
using AllaRo.plugin;

namespace AllaRo.ui
{
    public class AboutETO : TabPage
    {
        private PluginManagerInterface manager;

        private ResourceManager res_man;

        private bool newVersion;

        private ImageView imageView = new ImageView();

        private Label label1 = new Label
        {
            Text = "XSTREAM.CAD"
        };

        private Label label2 = new Label
        {
            Text = "Copyright  (C) Daltarel Ltd"
        };

        private Label label3 = new Label
        {
            Text = "All rights reserved"
        };

        private Label newVersionLabel = new Label
        {
            Text = "New Version Available"
        };

        private Label webLabel = new Label
        {
            Text = "Web : "
        };

        private Label emailLabel = new Label
        {
            Text = "Email : "
        };

        private Label webLabel2 = new Label
        {
            Text = "www.product.example",
        };

        private Label emailLabel2 = new Label
        {
            Text = "support@product.example"
        };

        private Label versionLabel = new Label
        {
            Text = "Version : ",
        };

        private Label versionLabel2 = new Label
        {
            Text = ""
        };

        private Label licenseLabel = new Label
        {
            Text = "License : "
        };

        private Label licenseLabel2 = new Label
        {
            Text = "",
        };

        private CheckBox networkCheckBox = new CheckBox
        {
            Text = "Check Network"
        };

        private Button helpButton = new Button
        {
            Text = "Help",
            Style = "daltarel-button"
        };

        /// <summary>
        /// Both fields must be assigned before SetupUI runs, because it reads newVersion for the
        /// label's visibility and manager for the version text.
        /// </summary>
        public AboutETO(PluginManagerInterface plugin, bool version)
        {
            manager = plugin;
            newVersion = version;

            SetupUI();
            RebuildIcons();
            SetupListeners();
        }

        public void RebuildIcons()
        {
            // Sets the tab's own icon, passing the three float values unchanged to
            // MainETO.SVGtoBitmap.
            Image = MainETO.SVGtoBitmap("help-circle.svg", 1.0f, 0.6f, 0f);
        }

        private void SetupUI()
        {
            // Localized strings come from the Language resource embedded in this assembly, and
            // setValidLicense reuses this manager later.
            res_man = new ResourceManager("AllaRo.Properties.Language", GetType().Assembly);

            ToolTip = res_man.GetString("about");
            helpButton.Text = res_man.GetString("help");

            // The logo is read from an embedded resource and scaled to 153 by 48 pixels.
            imageView.Image = (Bitmap.FromResource("AllaRo.Resources.Rhino 2.png")).WithSize(153, 48);

            newVersionLabel.Visible = newVersion;

            // One bold font, built from label1's family and size, is shared by every caption
            // label.
            var styleFont = new Font(label1.Font.FamilyName, label1.Font.Size, FontStyle.Bold);
            webLabel.Font = styleFont;
            emailLabel.Font = styleFont;
            versionLabel.Font = styleFont;
            licenseLabel.Font = styleFont;
            newVersionLabel.Font = styleFont;

            // This is set before SetupListeners attaches CheckedChanged, so the initial value does
            // not start a license check.
            networkCheckBox.Checked = true;

            helpButton.BackgroundColor = (new Color(0f, 0.7f, 0f, 1f));
            helpButton.TextColor = new Color(1f, 1f, 1f, 1f);

            // Each BeginVertical/EndVertical pair adds a separate section with 5 px padding and 10
            // px spacing, and the empty AddRow calls act as blank spacer rows.
            DynamicLayout layout = new DynamicLayout();
            layout.Spacing = new Size(5, 5);
            layout.Padding = 5;

            Content = layout;

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(imageView);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow();
            layout.AddRow(label1);
            layout.AddRow(label2);
            layout.AddRow(label3);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow();
            layout.AddRow(webLabel, webLabel2);
            layout.AddRow(emailLabel, emailLabel2);
            layout.AddRow(versionLabel, versionLabel2);
            layout.AddRow(licenseLabel, licenseLabel2);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow();
            layout.AddRow(newVersionLabel);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow();
            // The label holding four spaces only adds a horizontal gap between the checkbox and
            // the button.
            layout.AddRow(networkCheckBox, new Label() { Text = "    " }, helpButton);
            layout.AddRow();
            layout.EndVertical();

            versionLabel2.Text = manager.getVersion();
        }

        private void SetupListeners()
        {
            networkCheckBox.CheckedChanged += (object sender, EventArgs e) =>
            {
                // Checked is a nullable bool, so an indeterminate state counts as unchecked and
                // takes the branch that returns licenses.
                if (networkCheckBox.Checked.GetValueOrDefault())
                {
                    // Rechecks the license, then passes the resulting level on to the main UI.
                    LicenseChecker.checkLicense(false);
                    MainETO.setLicense(LicenseChecker.getLicenseLevel());
                }
                else
                {
                    // Unchecking gives the network licenses back and marks the main UI as
                    // unlicensed.
                    LicenseChecker.returnNetworkLicenses();
                    MainETO.setLicense(false);
                }
            };

            helpButton.Click += (object sender, EventArgs e) =>
            {
                ProcessStartInfo info = new ProcessStartInfo("hh.exe");

                // The help file is looked up next to the plugin assembly, for example
                // C:\plugins\AllaRo.dll is cut at its last backslash to C:\plugins, giving
                // "C:\plugins/help.chm".
                string helpHtmlPath = Assembly.GetExecutingAssembly().Location;
                helpHtmlPath = helpHtmlPath.Substring(0, helpHtmlPath.LastIndexOf("\\"));
                // The quotes keep a path that contains spaces as a single argument to hh.exe.
                info.Arguments = "\"" + helpHtmlPath + "/help.chm\"";

                Process.Start(info);
            };
        }

        public void setValidLicense(bool validLicense)
        {
            // The text starts as the valid message and is replaced only when the license is
            // invalid, and without a valid license the network checkbox is disabled.
            licenseLabel2.Text = res_man.GetString("valid_license");

            networkCheckBox.Enabled = validLicense;

            if (!validLicense)
            {
                licenseLabel2.Text = res_man.GetString("no_license");
            }
        }
    }
}
