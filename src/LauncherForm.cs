using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BombClash
{
    internal class LauncherForm : Form
    {
        // What the update work shows in each Phase, for Shot's sample window.
        static readonly string[] SampleStatus = { "", "Đang kiểm tra cập nhật", "Đang kiểm tra tệp game", "Đang tải game", "Đang cài đặt", "", "Không kết nối được máy chủ" };

        readonly Updater up = new Updater();
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly Label status = new Label(), info = new Label(), sizes = new Label(), notes = new Label();
        readonly ProgressBar bar = new ProgressBar { Maximum = 1000 };
        readonly Button button = new Button();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        // Shot's window shows sample values and does no update work.
        bool sample;

        public LauncherForm(string[] args)
        {
            Text = Paths.AppName;
            ClientSize = new Size(520, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            status.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            status.SetBounds(20, 20, 480, 24);
            info.SetBounds(20, 52, 480, 20);
            bar.SetBounds(20, 80, 480, 22);
            sizes.SetBounds(20, 108, 480, 20);
            notes.SetBounds(20, 136, 480, 100);
            button.SetBounds(380, 248, 120, 34);
            button.Click += delegate { if (up.Phase == Phase.Error) Start(); else Play(); };
            Controls.AddRange(new Control[] { status, info, bar, sizes, notes, button });
            // The update work runs on another thread; the window reads its state on a timer.
            timer.Tick += delegate { ShowState(); };
            ShowState();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (sample)
                return;
            timer.Start();
            Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            cts.Cancel();
            base.OnFormClosing(e);
        }

        void Start()
        {
            up.Status = Paths.Installed ? "Đang kiểm tra cập nhật" : "Đang cài đặt Bomb Clash";
            up.Phase = Phase.Checking;
            new Thread(Work) { IsBackground = true }.Start();
        }

        void Work()
        {
            try
            {
                // A copy started from elsewhere, such as a download, installs itself first.
                if (!Paths.RunningFromHome)
                    Setup.Install();
                Manifest m = up.FetchManifest(cts.Token);
                if (up.UpdateSelf(m, cts.Token))
                {
                    // The new copy gets the same home; it waits for this one to let go of the mutex.
                    Process.Start(Paths.Self, "--updated" + (Paths.Custom ? " --dir \"" + Paths.Home + "\"" : ""));
                    BeginInvoke((Action)Close);
                    return;
                }
                // A newer format loads with no files, and updating the game from it would remove
                // every installed file; only a newer launcher can read it.
                if (m.FileFormat > Manifest.Format)
                    throw new UserError("Launcher đã cũ, hãy tải lại Bomb Clash");
                up.UpdateGame(m, cts.Token);
                Setup.Register(m.Version, m.Files.Sum(f => f.Size));
            }
            catch (OperationCanceledException) { /* the window is closing */ }
            catch (UserError e) { Fail(e.Message); }
            catch (Exception e)
            {
                Log.Write("update: " + e);
                Fail("Đã xảy ra lỗi, hãy thử lại");
            }
        }

        void Fail(string msg)
        {
            up.Status = msg;
            up.Phase = Phase.Error;
        }

        void ShowState()
        {
            Phase p = up.Phase;
            bool busy = p == Phase.Hashing || p == Phase.Downloading || p == Phase.Installing;
            long done = Interlocked.Read(ref up.Done), total = up.Total;
            Manifest m = p == Phase.Ready ? up.Manifest : up.Pending;
            status.Text = up.Status;
            bar.Visible = sizes.Visible = busy;
            bar.Value = total > 0 ? (int)(Math.Min(done, total) * 1000 / total) : 0;
            sizes.Text = Util.Mb(done) + " / " + Util.Mb(total);
            if (p == Phase.Ready)
                info.Text = (!up.Updated ? "Phiên bản " : up.FirstInstall ? "Đã cài phiên bản " : "Đã cập nhật lên phiên bản ") + m.Version;
            else if (busy && m != null)
                info.Text = (up.FirstInstall ? "Đang cài phiên bản " : "Đang cập nhật lên phiên bản ") + m.Version +
                    (p == Phase.Downloading ? " - cần tải " + Util.Mb(up.DownloadSize) : "");
            else
                info.Text = "";
            notes.Text = p == Phase.Ready ? m.Notes : "";
            button.Text = p == Phase.Error ? "Thử lại" : "Chơi";
            button.Enabled = p == Phase.Ready || p == Phase.Error;
        }

        void Play()
        {
            Manifest m = up.Manifest;
            if (Updater.GameRunning(m))
            {
                MessageBox.Show("Bomb Clash đang chạy rồi.", Paths.AppName);
                return;
            }
            string blocked = Updater.BlockedFile(m);
            if (blocked != null)
            {
                // Checking the files again fetches the missing or damaged one anew.
                MessageBox.Show("Không đọc được tệp " + blocked + ", launcher sẽ kiểm tra lại các tệp game.", Paths.AppName);
                Start();
                return;
            }
            Setup.SeedWindow();
            string exe = Util.Under(Paths.Game, m.Exe);
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Paths.Game });
            Log.Write("play " + exe);
            Close();
        }

        /// <summary>Saves the window as laid out in the named Phase, with sample values and no
        /// network work, as a PNG.</summary>
        public static void Shot(string phase, string path)
        {
            using (LauncherForm f = new LauncherForm(new string[0]) { sample = true })
            {
                Phase p = (Phase)Enum.Parse(typeof(Phase), phase, true);
                f.up.Pending = f.up.Manifest = new Manifest { Version = "1.4.2", Notes = "- Bản đồ mới: Đảo Băng\n- Sửa lỗi mất kết nối giữa trận" };
                f.up.FirstInstall = true;
                f.up.Done = 48L << 20;
                f.up.Total = f.up.DownloadSize = 120L << 20;
                f.up.Status = SampleStatus[(int)p];
                f.up.Phase = p;
                f.ShowState();
                // Shown, so that the controls that this phase hides report it.
                f.ShowInTaskbar = false;
                f.Show();
                using (Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    f.DrawToBitmap(b, f.ClientRectangle);
                    // Under Mono the form draws only what it paints itself, so each child is drawn
                    // in its place too.
                    foreach (Control c in f.Controls)
                        if (c.Visible)
                            c.DrawToBitmap(b, c.Bounds);
                    b.Save(path, ImageFormat.Png);
                }
            }
        }
    }
}
