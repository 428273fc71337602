/*
 * Modal login dialog. The constructor resolves a per-platform credentials path, builds the UI
 * (which preloads any saved credentials), starts a 5-second timer and then blocks in ShowModal.
 * Each timer tick calls XStreamEngine.getBrarelinStorage and, while autoLogin and runTimer are
 * still true, starts a login on the UI thread; a key press in either box or a known failure code
 * clears autoLogin. loginBrarelin saves or deletes the credentials file, copies the box texts into
 * static fields and runs loginProcess on a new thread, which calls the engine and reports back
 * through Application.Instance.Invoke. The static success flag outlives the dialog and is read
 * through LoggedIn.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Timers;
using AllaRo.plugin;
using AllaRo.sdk;

namespace AllaRo.ui
{
    class BrarelinETO : Dialog
    {
        /// <summary>
        /// Static paths filled in by SetupHomeFolder and shared by every instance; they must be set
        /// before loadLoginDetails or saveLoginDetails run.
        /// </summary>
        static string PASSWORD_FILE_LOCATION;
        static string PASSWORD_DIRECTORY;

        private readonly ImageView imageView = new ImageView();
        private readonly Label userLabel = new Label();
        private readonly Label passwordLabel = new Label();
        private readonly TextBox userBox = new TextBox();
        private readonly PasswordBox passwordBox = new PasswordBox();
        private readonly CheckBox saveCheck = new CheckBox();
        private readonly ProgressBar loginProgress = new ProgressBar();

        /// <summary>
        /// Copied from the boxes before the login thread starts, so loginProcess reads these fields
        /// instead of the controls.
        /// </summary>
        static private string user = "";
        static private string password = "";

        /// <summary>
        /// Static, so once a login succeeds it stays true: later loginBrarelin calls return without
        /// doing anything and LoggedIn keeps returning true. runTimer is set to false on closing
        /// and is not set back to true anywhere in this class.
        /// </summary>
        static bool success = false;
        static bool runTimer = true;
        bool autoLogin = true;
        System.Timers.Timer aTimer;

        /// <summary>
        /// The order matters: the home folder must be set before SetupUI, because SetupUI ends by
        /// loading the saved details from that path. The timer starts before ShowModal, which
        /// blocks until the dialog closes.
        /// </summary>
        public BrarelinETO()
        {
            Title = "XSTREAM3D Login";
            Topmost = true;
            ClientSize = new Size(300, 200);
            this.Resizable = false;
            Closing += BrarelinETO_Closing;

            //setup home folder for password save
            SetupHomeFolder();

            SetupUI();

            SetupTimer();

            this.ShowModal();
        }

        /// <summary>
        /// Stops and disposes the timer; clearing runTimer also stops a tick that is already
        /// running from starting a login.
        /// </summary>
        private void BrarelinETO_Closing(object sender, CancelEventArgs e)
        {
            runTimer = false;
            aTimer.Stop();
            aTimer.Dispose();
        }

        /// <summary>
        /// Windows uses a fixed ProgramData folder; Unix and macOS use HOME plus
        /// Library/Application Support. For example, with HOME=/Users/a the file ends up at
        /// /Users/a/Library/Application Support/Daltarel/daltarel.vpd.
        /// </summary>
        private void SetupHomeFolder()
        {
            PASSWORD_DIRECTORY = "C:/ProgramData/Daltarel/";

            if (Environment.OSVersion.Platform == PlatformID.Unix ||
                    Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                PASSWORD_DIRECTORY = Environment.GetEnvironmentVariable("HOME") + "/Library/Application Support/Daltarel/";
            }

            PASSWORD_FILE_LOCATION = PASSWORD_DIRECTORY + "daltarel.vpd";
        }

        private void SetupUI()
        {
            ResourceManager res_man = new ResourceManager("AllaRo.Properties.Language", this.GetType().Assembly);
            var mainLayout = new DynamicLayout()
            {
                Spacing = new Size(5, 5),
                Padding = new Eto.Drawing.Padding(5)
            };
            Content = mainLayout;

            // In legacy colour mode the dialog background is set to opaque white.
            if (MainETO.getColourMode() == MainETO.LEGACY)
            {
                BackgroundColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }

            imageView.Image = Bitmap.FromResource("AllaRo.Resources.Rhino 2.png").WithSize(128, 40);

            userLabel.Text = res_man.GetString("username");
            passwordLabel.Text = res_man.GetString("password");

            // Both boxes share one handler, and it is hooked to KeyDown despite its name.
            userBox.KeyDown += UserBox_KeyUp;
            passwordBox.KeyDown += UserBox_KeyUp;

            // The positive button named close is the login button; clicking it runs the same path
            // as Enter and the timer.
            Button close = MainETO.CreateButton();
            close.Image = (Bitmap)MainETO.SVGtoBitmap("log-in.svg", 0, 0, 0);
            close.ToolTip = res_man.GetString("login");
            close.Click += delegate (object b, EventArgs c)
            {
                loginBrarelin();
            };
            close.Width = 26;
            PositiveButtons.Add(close);

            saveCheck.Text = res_man.GetString("save_details");
            saveCheck.Checked = true;

            //logo layout
            mainLayout.BeginVertical(new Eto.Drawing.Padding(2), new Size(5, 5));
            mainLayout.Add(imageView);
            mainLayout.EndVertical();

            //Login Layout
            mainLayout.BeginVertical(new Eto.Drawing.Padding(2), new Size(5, 5));
            mainLayout.AddRow(userLabel, userBox);
            mainLayout.AddRow(passwordLabel, passwordBox);
            mainLayout.AddRow(new Label(), saveCheck);
            mainLayout.EndVertical();

            mainLayout.BeginVertical();
            mainLayout.Add(loginProgress);
            mainLayout.EndVertical();

            mainLayout.AddSpace();

            // Centres the dialog in the screen's working area. For example, in a 1920x1080 area
            // with a 300x200 client, left = 960 - 150 = 810 and top = 540 - 100 = 440.
            var contentWidth = base.ClientSize.Width;
            var contentHeight = base.ClientSize.Height;
            var screenWidth = base.Screen.WorkingArea.Width;
            var screenHeight = base.Screen.WorkingArea.Height;
            int left = (int)((screenWidth / 2f) - (contentWidth / 2));
            int top = (int)((screenHeight / 2f) - (contentHeight / 2));
            Location = new Point(left, top);

            // Runs after the boxes exist, so any saved credentials fill them before the first
            // timer tick can submit them.
            loadLoginDetails();
        }

        /// <summary>
        /// Any key press turns off auto-login, so the timer will not submit half-typed details;
        /// Enter submits at once.
        /// </summary>
        private void UserBox_KeyUp(object sender, KeyEventArgs e)
        {
            autoLogin = false;
            if (e.Key == Keys.Enter)
            {
                loginBrarelin();
            }
        }

        private void SetupTimer()
        {
            aTimer = new System.Timers.Timer(5000);
            aTimer.Elapsed += LoginTimer_Elapsed;
            aTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread. The storage call happens on every tick, and the login is
        /// marshalled to the UI thread because loginBrarelin reads and changes controls.
        /// </summary>
        private void LoginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            XStreamEngine.getBrarelinStorage();

            if (autoLogin && runTimer)
            {
                Application.Instance.Invoke(loginBrarelin);
            }
        }

        /// <summary>
        /// XORs every byte in place with the key. Doing it twice with the same key gives back the
        /// original bytes, so this one method serves both save and load.
        /// </summary>
        private void encodeDecode(byte[] bytes, byte key)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ key);
            }
        }

        /// <summary>
        /// File layout: an Int32 length and then the user-name bytes, followed by an Int32 length
        /// and the password bytes, both UTF-8 and XORed with key 233. Any exception is written to
        /// the console and the boxes are left as they were.
        /// </summary>
        private void loadLoginDetails()
        {
            if (File.Exists(PASSWORD_FILE_LOCATION))
            {
                try
                {
                    using FileStream pwdFile = File.Open(PASSWORD_FILE_LOCATION, FileMode.Open);
                    using BinaryReader reader = new BinaryReader(pwdFile);
                    int size = reader.ReadInt32();
                    byte[] buffer = reader.ReadBytes(size);
                    size = reader.ReadInt32();
                    byte[] buffer2 = reader.ReadBytes(size);
                    encodeDecode(buffer, 233);
                    encodeDecode(buffer2, 233);
                    userBox.Text = Encoding.UTF8.GetString(buffer);
                    passwordBox.Text = Encoding.UTF8.GetString(buffer2);
                    reader.Close();
                    pwdFile.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// When the box is checked the file is written; when it is unchecked any existing file is
        /// deleted. OpenOrCreate does not truncate the file, so a shorter write can leave old
        /// trailing bytes, which the length-prefixed reader ignores.
        /// </summary>
        private void saveLoginDetails()
        {
            if (saveCheck.Checked.GetValueOrDefault())
            {
                try
                {
                    Directory.CreateDirectory(PASSWORD_DIRECTORY);
                    using FileStream pwdFile = File.Open(PASSWORD_FILE_LOCATION, FileMode.OpenOrCreate);
                    using BinaryWriter writer = new BinaryWriter(pwdFile);
                    byte[] buffer = Encoding.UTF8.GetBytes(userBox.Text);
                    encodeDecode(buffer, 233);
                    byte[] buffer2 = Encoding.UTF8.GetBytes(passwordBox.Text);
                    encodeDecode(buffer2, 233);
                    writer.Write(buffer.Length);
                    writer.Write(buffer, 0, buffer.Length);
                    writer.Write(buffer2.Length);
                    writer.Write(buffer2, 0, buffer2.Length);
                    writer.Flush();
                    writer.Close();
                    pwdFile.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            else if (File.Exists(PASSWORD_FILE_LOCATION))
            {
                File.Delete(PASSWORD_FILE_LOCATION);
            }
        }

        /// <summary>
        /// Details are saved before the attempt, so they are stored even if the login then fails.
        /// The progress bar is set to indeterminate until loginProcess finishes.
        /// </summary>
        private void loginBrarelin()
        {
            if (success == false)
            {
                saveLoginDetails();

                user = userBox.Text;
                password = passwordBox.Text;

                Application.Instance.Invoke(delegate
                    {
                        loginProgress.Indeterminate = true;
                    }
                );

                Thread loginThread = new Thread(loginProcess);
                loginThread.Start();
            }
        }

        private void loginProcess()
        {
            // The flag is reset at the start of each attempt, so LoggedIn reports false while a
            // login is running.
            success = false;
            string message = "";

            // The engine gets the software-type code plus 2; with the default code 0 it receives
            // 2.
            int result = XStreamEngine.loginBrarelin(SDKUtils.StringToBytes(user), SDKUtils.StringToBytes(password), DaltarelConstants.getSoftwareType() + 2);
            // Codes -1 to 3 are handled. Any other code leaves message empty and autoLogin
            // unchanged, so an empty message box is shown and the timer tries again.
            switch (result)
            {
                case -1:
                    message = "Login Failed\n\nCheck network connection";
                    autoLogin = false;
                    break;
                case 0:
                {
                    success = true;
                    break;
                }
                case 1:
                    message = "Login Failed\n\nCheck username/password";
                    autoLogin = false;
                    break;
                case 2:
                    message = "Login Failed\n\nCheck account not in use on other device";
                    autoLogin = false;
                    break;
                case 3:
                    message = "Login Failed\n\nRoaming Cookie expired";
                    autoLogin = false;
                    break;
            }

            // Results go back to the UI thread: on success the dialog closes, which also stops the
            // timer through Closing; otherwise the failure message is shown.
            Application.Instance.Invoke(delegate
                {
                    loginProgress.Indeterminate = false;

                    if (success)
                    {
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show(message, "Daltarel Login");
                    }
                }
            );
        }

        /// <summary>
        /// Reads the static flag, so callers can check the result after the modal dialog has
        /// returned.
        /// </summary>
        public static bool LoggedIn()
        {
            return success;
        }
    }
}
