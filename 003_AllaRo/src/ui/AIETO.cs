/*
 * Builds an AI tab page where the user picks time of day, season, weather, aspect ratio,
 * resolution and photo realism, or types a manual prompt, and then starts a job that is charged in
 * credits. The click handler checks the flag and the credit balance, then calls performAI.
 * performAI asks the plugin manager to grab the screen and, in that callback, runs
 * ProcessImageDataAI on a new thread. UI changes from that thread go through
 * Application.Instance.Invoke. The AIrunning flag is shared between the click handler and the
 * worker thread, and it allows only one job to be started at a time.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Text;
using AllaRo.plugin;

namespace AllaRo.ui
{
    public class AIETO : TabPage
    {

       
        private Label creditsLabel = new Label();
        private Label creditsValueLabel = new Label();
        private Label timeLabel = new Label();
        private ComboBox timeCombo = new ComboBox();
        private Label seasonLabel = new Label();
        private ComboBox seasonCombo = new ComboBox();
        private Label weatherLabel = new Label();
        private ComboBox weatherCombo = new ComboBox();
        private CheckBox advancedCheckBox = new CheckBox();
        private Label manualLabel = new Label();
        private TextArea promptText = new TextArea();
        private Label photoLabel = new Label();
        private CheckBox photoCheckBox = new CheckBox();
        private Label ratioLabel = new Label();
        private ComboBox ratioCombo = new ComboBox();
        private Label resolutionLabel = new Label();
        private ComboBox resolutionCombo = new ComboBox();
        private Button aiButton = MainETO.CreateButton();
        private ProgressBar progressBar = new ProgressBar();

        private PluginManagerInterface manager;

        private System.Resources.ResourceManager res_man;

        /// <summary>
        /// Set to true in performAI before the screen grab, and cleared on the worker thread only
        /// after the UI reset has run; the click handler refuses to start a new job while it is
        /// true.
        /// </summary>
        private bool AIrunning = false;

        /// <summary>
        /// SetupUI runs before SetupListeners, so the initial Checked and SelectedIndex values set
        /// in SetupUI do not fire the CheckedChanged handler.
        /// </summary>
        public AIETO(PluginManagerInterface plugin)
        {
            this.manager = plugin;
            SetupUI();
            RebuildIcons();
            SetupListeners();
        }

        /// <summary>
        /// Public so the button image can be regenerated later; the tab's own image is set only
        /// once, in SetupUI.
        /// </summary>
        public void RebuildIcons()
        {
            this.aiButton.Image = MainETO.SVGtoBitmap("ai.svg", -1, -1, -1);
        }

        private void SetupUI()
        {
            // Only the Generate tooltip is looked up here; every other caption is a literal
            // string.
            res_man = new System.Resources.ResourceManager("AllaRo.Properties.Language",
                this.GetType().Assembly);

            this.ToolTip = "AI";
            this.Image = MainETO.SVGtoBitmap("ai.svg", -1, -1, -1);

            // These strings become the selected values that the click handler passes on as season,
            // time and weather text, so changing them changes what ProcessImageDataAI receives.
            var timeCombo_datastore = new[] { "Dawn", "Day", "Dusk", "Night" };
            var seasonCombo_datastore = new[] { "Spring", "Summer", "Autumn", "Winter" };
            var weatherCombo_datastore = new[] { "Sunny", "Cloudy", "Raining", "Snowing" };
            var ratioCombo_datastore = new[] { "1:1", "4:3", "16:9", "3:4", "9:16" };
            var resolutionCombo_datastore = new[] { "1K", "2K", "4K" };

            this.timeCombo.DataStore = timeCombo_datastore;
            this.seasonCombo.DataStore = seasonCombo_datastore;
            this.weatherCombo.DataStore = weatherCombo_datastore;
            this.ratioCombo.DataStore = ratioCombo_datastore;
            this.resolutionCombo.DataStore = resolutionCombo_datastore;

            this.creditsLabel.Text = "Credits:";
            this.creditsValueLabel.Text = "0";

            this.timeLabel.Text = "Time:";
            this.seasonLabel.Text = "Season:";
            this.weatherLabel.Text = "Weather:";

            this.advancedCheckBox.Text = "Advanced";
            this.manualLabel.Text = "Manual Prompt";

            this.ratioLabel.Text = "Ratio:";

            this.resolutionLabel.Text = "Resolution:";

            this.photoLabel.Text = "Photo Realism:";
            this.photoCheckBox.Text = "Enabled";

            this.aiButton.ToolTip = res_man.GetString("Generate");
            this.aiButton.Size = new Size(MainETO.ICON_SIZE, MainETO.ICON_SIZE);
            this.aiButton.ImagePosition = ButtonImagePosition.Overlay;

            var layout = new DynamicLayout();
            layout.Spacing = new Size(5, 5);
            this.Content = layout;

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(this.creditsLabel, this.creditsValueLabel);
            layout.AddRow(this.timeLabel, this.timeCombo);
            layout.AddRow(this.seasonLabel, this.seasonCombo);
            layout.AddRow(this.weatherLabel, this.weatherCombo);
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(this.advancedCheckBox);
            layout.EndVertical();

            // The prompt area is the only block that scales in both directions, so it takes up any
            // spare space in the tab.
            layout.BeginVertical(xscale: true, yscale: true);
            layout.BeginScrollable();
            layout.Add(promptText);
            layout.EndScrollable();
            layout.EndVertical();

            layout.BeginVertical(new Padding(5), new Size(10, 10));
            layout.AddRow(photoLabel, photoCheckBox);
            layout.AddRow(ratioLabel, ratioCombo);
            layout.AddRow(resolutionLabel, resolutionCombo);
            layout.AddRow(new Label { Text = "Process:" }, aiButton);
            layout.EndVertical();

            layout.BeginVertical();
            layout.AddRow(progressBar);
            layout.EndVertical();

            this.photoCheckBox.Checked = true;

            this.advancedCheckBox.Checked = false;
            // Set by hand because the listener is not attached yet; this keeps the prompt disabled
            // to match the unchecked Advanced box.
            this.promptText.Enabled = false;


            // Defaults are Day, Summer, Sunny, 16:9 (index 2) and 2K (index 1).
            this.timeCombo.SelectedIndex = 1;
            this.seasonCombo.SelectedIndex = 1;
            this.weatherCombo.SelectedIndex = 0;
            this.ratioCombo.SelectedIndex = 2;
            this.resolutionCombo.SelectedIndex = 1;

            // The balance is read once here and refreshed only after each job finishes.
            this.creditsValueLabel.Text = sdk.XStreamEngine.getCredits().ToString();
        }

        public void LoadData()
        {

        }

        /// <summary>
        /// ratio and resolution are combo indices, not text; for example ratio 2 means "16:9" and
        /// resolution 2 means "4K".
        /// </summary>
        private void performAI(
           string seasonText, string timeText, string weatherText, int ratio, int resolution, string advancedText, bool photoRealistic)
        {
            AIrunning = true;
            manager.GrabScreen(() =>
            {
                new System.Threading.Thread(() =>
                {
                    // The worker thread must not touch controls directly, so it marshals this
                    // change to the UI thread.
                    Application.Instance.Invoke(() => { progressBar.Indeterminate = true; });

                    // A call that throws is reported as a failed job, and the progress bar and the
                    // flag below are still reset, so later clicks can start a new job.
                    try
                    {
                        manager.ProcessImageDataAI(seasonText, timeText, weatherText, ratio, resolution, advancedText, photoRealistic);
                    }
                    catch (System.Exception)
                    {
                        Application.Instance.Invoke(() => { MessageBox.Show("AI Error. Please try again.", MessageBoxType.Information); });
                    }
                    Application.Instance.Invoke(() =>
                    {
                        progressBar.Indeterminate = false;
                        this.creditsValueLabel.Text = sdk.XStreamEngine.getCredits().ToString();
                    }
                    );
                    // Cleared after the Invoke above, so the credits label has already been
                    // refreshed when a new click is accepted.
                    AIrunning = false;
                }).Start();
            });
        }

        private void SetupListeners()
        {
            this.aiButton.Click += (_, __) =>
            {
                if (!AIrunning)
                {
                    // The cost depends only on the resolution index: the default 2K (index 1)
                    // costs 1 credit, and 4K (index 2) costs 2.
                    int credits_Cost =(this.resolutionCombo.SelectedIndex == 2) ? 2 : 1; //0 = 1K, 1 = 2K, 2 = 4K
                    // The balance is queried from the engine at click time rather than read from
                    // the label, which may be stale.
                    if (sdk.XStreamEngine.getCredits() >= credits_Cost)
                    {
                        // The prompt is sent only when Advanced is checked; the disabled combos
                        // still pass their current selections.
                        string advancedText = "";
                        if (this.advancedCheckBox.Checked == true)
                        {
                            advancedText = this.promptText.Text;
                        }

                        // If nothing is selected, an empty string is sent instead of null.
                        string seasonText = this.seasonCombo.SelectedValue?.ToString() ?? "";
                        string timeText = this.timeCombo.SelectedValue?.ToString() ?? "";
                        string weatherText = this.weatherCombo.SelectedValue?.ToString() ?? "";
                        var resolution = this.resolutionCombo.SelectedIndex;
                        var ratio = this.ratioCombo.SelectedIndex;
                        // Checked is a nullable bool, and null counts as not photo realistic.
                        var photoRealistic = this.photoCheckBox.Checked ?? false;
                        performAI(seasonText, timeText, weatherText, ratio, resolution, advancedText, photoRealistic);
                    }
                    else
                    {
                        MessageBox.Show("Insufficient Credits.");
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("Please wait for previous job to finish.");
                    return;
                }
            };

            advancedCheckBox.CheckedChanged += (_, __) =>
            {
                // Advanced swaps the prompt in for the three scene combos; ratio, resolution and
                // photo realism stay editable either way.
                promptText.Enabled = advancedCheckBox.Checked ?? false;
                // With a null Checked value, both the prompt and the combos end up disabled.
                timeCombo.Enabled = advancedCheckBox.Checked == false;
                seasonCombo.Enabled = advancedCheckBox.Checked == false;
                weatherCombo.Enabled = advancedCheckBox.Checked == false;

            };
        }
    }
}
