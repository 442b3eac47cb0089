/*
 * Updates an installed program by copying a remote FTP folder tree into the folder that holds this
 * executable. On load the form reads a Base64-encoded settings file for the FTP server,
 * credentials and a process name. When the button is clicked it kills processes with that name and
 * removes stale updater copies. It then lists the server root and downloads each entry, going into
 * subfolders recursively, while driving one progress bar per entry and one per file's bytes. Any
 * download error sets a shared failure flag, which decides between a retry message and exiting the
 * application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;


namespace Updater
{
    /// <summary>
    /// Windows Forms window that runs the whole update from a single button and reports progress
    /// through two progress bars and a label.
    /// </summary>
    public class TeachersUpdater : Form
    {
        private string tFTPPassword;
        /// <summary>
        /// Stays empty if the settings file cannot be read, so the button handler then rejects it
        /// as not starting with "ftp".
        /// </summary>
        private string tFTPServer = "";
        private string tFTPUsername;
        private string tSource;
        private ProgressBar progressBar2;
        private ProgressBar progressBar1;
        private Label label6;
        private Button button1;
        private Label label2;
        private TextBox txtDest;
        /// <summary>
        /// Process name read from the second line of the settings file; every running process with
        /// this name is killed before downloading.
        /// </summary>
        private string keyWordUpdater = "";
        private string tsource = "";
        private bool isFTPserver = true;
        /// <summary>
        /// Shared across all recursive Download calls: reset before the download loop, set by any
        /// failure, and read once every entry has been awaited.
        /// </summary>
        private bool downloadFailed = false;
        private IContainer components = null;

        public TeachersUpdater()
        {
            InitializeComponent();
        }

        // گرفتن لیست فایل ها در مسیرهای فولدر و زیر فولدرها
        public string[] GetFileList(string uri)
        {
            // Asks the FTP server for a bare name listing (ListDirectory) of the folder at uri and
            // returns one entry per line. Lines are joined with '\n', the trailing '\n' is
            // removed, and the text is split again, so an empty listing yields an empty array
            // rather than one empty string. On any exception the error is logged, open streams are
            // closed and null is returned.
            StringBuilder result = new StringBuilder();

            WebResponse response = null;
            StreamReader reader = null;
            try { 
                FtpWebRequest ftp = (FtpWebRequest)WebRequest.Create(new Uri(uri));
                ftp.UseBinary = true;
                ftp.Credentials = new NetworkCredential(tFTPUsername, tFTPPassword);
                ftp.Method = WebRequestMethods.Ftp.ListDirectory;
                ftp.Proxy = null;
                ftp.KeepAlive = false;
                ftp.UsePassive = true;
                response = ftp.GetResponse();                
                reader = new StreamReader(response.GetResponseStream());

                string line = reader.ReadLine();

                while (line != null)
                {
                    result.Append(line);
                    result.Append("\n");
                    line = reader.ReadLine();
                }
                reader.Close();
                response.Close();

                if (result.Length == 0)
                {
                    return new string[0];
                }
                result.Remove(result.ToString().LastIndexOf('\n'), 1);
                return result.ToString().Split('\n');
            }
            catch (Exception ex)
            {
                // The log file name is built from the day of the month and the hour, so entries
                // written in the same hour of a day share one file in the working directory.
                File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", " GetFileListEX: " + ex.Message + Environment.NewLine);
                if (reader != null)
                {
                    reader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
                return null;
            }
        }

        // تابع تغییر مقدار کنترل های فرم با متد قبلی
        private void SetControlPropertyValue(Control oControl, string propName, object propValue)
        {
            // Download calls this from a Task.Run worker, so the call is re-sent through Invoke to
            // the control's UI thread before any property is set.
            if (oControl.InvokeRequired)
            {
                SetControlValueCallback setTextCallback = new SetControlValueCallback(SetControlPropertyValue);
                oControl.Invoke(setTextCallback, new object[] { oControl, propName, propValue });
            }
            else
            {
                Type t = oControl.GetType();
                PropertyInfo[] props = t.GetProperties();
                foreach (PropertyInfo p in props)
                {
                    // Names are compared in upper case, so "value" and "Value" both find the
                    // ProgressBar.Value property.
                    if (p.Name.ToUpper() == propName.ToUpper())
                    {
                        p.SetValue(oControl, propValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when path resolves inside folder. The trailing separator is normalised
        /// to exactly one, so folder "C:\app" does not match "C:\app2\x.dll". A path such as
        /// "C:\app\..\x.dll" resolves to "C:\x.dll" and is rejected.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        // متد دانلود فایل ها در مسیرها و زیر مسیرها
        private async Task Download(string uri, string dest, string file, ProgressBar prgsbar)
        {
            // Downloads one remote entry, uri + file, to dest + file; dest must already end in a
            // separator. A name containing '.' is treated as a file and any other name as a
            // folder, which is listed and downloaded recursively into dest + file + "\". Errors
            // are logged and set downloadFailed instead of being thrown, so one bad file does not
            // stop the caller's loop.
            FtpWebResponse response = null;
            try
            {
                // Rejects names such as "..\x" from the server listing that would resolve outside
                // the destination folder.
                if (!IsInsideFolder(dest, dest + file))
                {
                    File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "InvalidPath: " + uri + file + Environment.NewLine);
                    return;
                }

                if (file.Contains('.'))
                {
                    Uri uriTest = new Uri(uri + file);
                    if (uriTest.Scheme == Uri.UriSchemeFtp)
                    {
                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(uri + file));
                        request.Credentials = new NetworkCredential(tFTPUsername, tFTPPassword);
                        request.KeepAlive = false;
                        request.Method = WebRequestMethods.Ftp.DownloadFile;
                        request.UseBinary = true;
                        request.Proxy = null;
                        request.UsePassive = true;

                        // A second request to the same file asks only for its size, which sets the
                        // progress bar range before the data stream is read.
                        FtpWebRequest requestsiz = (FtpWebRequest)WebRequest.Create(new Uri(uri + file));
                        requestsiz.Credentials = new NetworkCredential(tFTPUsername, tFTPPassword);
                        requestsiz.KeepAlive = false;
                        requestsiz.Method = WebRequestMethods.Ftp.GetFileSize;
                        requestsiz.UseBinary = true;
                        requestsiz.Proxy = null;
                        requestsiz.UsePassive = false;

                        response = (FtpWebResponse)request.GetResponse();
                        FtpWebResponse responseSize = (FtpWebResponse)requestsiz.GetResponse();

                        Stream responseStream = response.GetResponseStream();

                        // The blocking stream copy runs on a worker thread so the form stays
                        // responsive; both responses are closed inside this task.
                        await Task.Run(() =>
                        {
                            try
                            {
                                try
                                {
                                    if (!Directory.Exists(dest))
                                    {
                                        Directory.CreateDirectory(dest);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "dlf: " + uri + file + " -- " + ex.Message + Environment.NewLine);
                                }

                                FileStream outputStream = null;
                                try
                                {
                                    outputStream = new FileStream(dest + file, FileMode.Create);
                                    int bufferSize = 2048;
                                    var buffer = new byte[bufferSize];
                                    int read = responseStream.Read(buffer, 0, bufferSize);

                                    // Each progress step stands for 1348 bytes. A 13480-byte file
                                    // gives Maximum 13480 / 1348 + 1 = 11, the bar is raised by
                                    // one per read and capped at Maximum, and it is filled
                                    // completely once the copy ends.
                                    int bytesPerStep = bufferSize - 700;

                                    SetControlPropertyValue(prgsbar, "Minimum", 0);
                                    SetControlPropertyValue(prgsbar, "Maximum", (int)(responseSize.ContentLength / bytesPerStep + 1));
                                    SetControlPropertyValue(prgsbar, "value", 0);
                                    while (read > 0)
                                    {
                                        outputStream.Write(buffer, 0, read);

                                        read = responseStream.Read(buffer, 0, bufferSize);
                                        SetControlPropertyValue(prgsbar, "value", Math.Min(prgsbar.Value + 1, prgsbar.Maximum)); //شمارش افزایشی مقدار پیشرفت دانلود
                                    }

                                    SetControlPropertyValue(prgsbar, "value", (int)(responseSize.ContentLength / bytesPerStep + 1));
                                    outputStream.Close();
                                }
                                catch (Exception ex)
                                {
                                    File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "DlFilesEX: " + ex.Message + Environment.NewLine);
                                    downloadFailed = true;
                                    if (outputStream != null)
                                    {
                                        outputStream.Close();
                                    }
                                }
                                responseSize.Close();
                                response.Close();
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "LastEx: " + ex.Message + Environment.NewLine);
                                downloadFailed = true;
                            }
                        });
                    }
                }
                else
                {
                    // A name without a dot is taken as a subfolder; its listing is downloaded one
                    // entry at a time into the matching local subfolder.
                    string[] list = GetFileList(uri + file + "/");
                    foreach (string f in list)
                    {
                        label6.Text = file + "/" + f;
                        await Download(uri + file + "/", dest + file + "\\", f, prgsbar);
                    }
                }
            }
            catch (WebException wex)
            {
                File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "wEx: " + wex.Message + Environment.NewLine);
                downloadFailed = true;
                if (response != null)
                {
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText("UpdaterLog_" + DateTime.Now.Day.ToString() + (DateTime.Now.Hour).ToString() + ".txt", "LastEx: " + ex.Message + Environment.NewLine);
                downloadFailed = true;
            }
        }

        // حذف نسخه های قدیمی فایل های بروزرسان
        private void delupds()
        {
            // Deletes TUpdater*.exe and TUpdater*.exe.config files in the install folder, keeping
            // plain TUpdater and the copy that is running now. If the running module is
            // "TUpdater2.exe", the name before the first dot is "TUpdater2", so TUpdater2.exe and
            // TUpdater.exe are kept and TUpdater3.exe is deleted. Failed deletions are ignored.
            string destDirectory = txtDest.Text;

            string txtupdater = System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName.Split('.')[0];
            string updaterfilename = "TUpdater";
            DirectoryInfo directory = new DirectoryInfo(destDirectory);

            FileInfo[] files = directory.GetFiles(updaterfilename + "*.exe");
            FileInfo[] configFiles = directory.GetFiles(updaterfilename + "*.exe.config");

            foreach (FileInfo fi in files)
            {
                string path = fi.FullName;
                if (path.EndsWith(updaterfilename + ".exe") || path.EndsWith(txtupdater + ".exe"))
                {
                    //ignore
                }
                else
                    try
                    {
                        File.Delete(path);
                    }
                    catch { }
            }

            foreach (FileInfo fi in configFiles)
            {
                string path = fi.FullName;
                if (path.EndsWith(updaterfilename + ".exe.config") || path.EndsWith(txtupdater + ".exe.config"))
                {
                    //ignore
                }
                else
                    try
                    {
                        File.Delete(path);
                    }
                    catch { }
            }
        }

        // متد رویداد کلیک بر روی دکمه عملیات بروزرسانی
        private async void button1_Click(object sender, EventArgs e)
        {
            // Validates the install folder, stops the configured process, clears old updater
            // copies and downloads every root entry in order, awaiting each before the next.
            // progressBar1 counts root entries and progressBar2 shows the current file's bytes.
            // The form exits only when the shared failure flag is still false after the loop.
            string txtsource = txtDest.Text;
            string txtftpsource = "";
            // Download joins this prefix directly with file names, so the trailing separator is
            // required.
            string txtdestination = txtDest.Text + "\\";

            if (!Directory.Exists(txtsource))
            {
                MessageBox.Show("مسیر نصب برنامه نادرست می باشد");
                return;
            }

            // ------------ بستن پروسه آپدیت قبل آغاز عملیات -----------------
            try
            {
                // Kills running instances of the updated program so their files can be
                // overwritten.
                System.Diagnostics.Process[] list = System.Diagnostics.Process.GetProcessesByName(keyWordUpdater);
                foreach (System.Diagnostics.Process p in list)
                {
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            if (isFTPserver)
            {
                delupds();
                txtftpsource = tFTPServer;
                // Cleared before the loop so a failure from an earlier click does not block a
                // later successful run.
                downloadFailed = false;
                if (tFTPServer.StartsWith("ftp"))
                {
                    try
                    {
                        string[] fileList = GetFileList(txtftpsource);
                        progressBar1.Maximum = fileList.Length;
                        progressBar1.Value = 0;
                        foreach (string file in fileList)
                        {
                            progressBar1.Value++;
                            label6.Text = file;

                            await Download(txtftpsource, txtdestination, file, progressBar2);
                        }
                    }

                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("فرمت آدرس FTP صحیح نمی باشد", "", MessageBoxButtons.OK, MessageBoxIcon.Error,
            MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                    return;
                }

                // Reached after every entry has been tried; any failed file, at any depth, means
                // the application is not exited.
                if (downloadFailed)
                {
                    MessageBox.Show(" بروز رسانی برخی از فایل ها انجام نشد. لطفاً دوباره تلاش نمایید ");
                    return;
                }

                MessageBox.Show(" عملیات بروز رسانی با موفقیت انجام گردید. لطفاٌ نرم افزار را مجدد اجرا نمایید ");
                Application.Exit();
            }
        }

        // گرفتن خصوصیات آدرس ها و پسورد ها و کاربر ها از فایلها
        private bool GetEncryptedPath()
        {
            bool r = false;
            try
            {
                char[] characters = File.ReadAllText("Tupdateinfo.urz").ToCharArray();

                Base64Decoder b64dec = new Base64Decoder(characters);
                StringBuilder sb = new StringBuilder();
                byte[] decodechar = b64dec.GetDecoded();
                sb.Append(Encoding.UTF8.GetChars(decodechar));
                String allLines = sb.ToString();


                string[] stringSeparators = new string[] { Environment.NewLine };
                string[] lines = allLines.Split(stringSeparators, StringSplitOptions.None);

                keyWordUpdater = lines[1];
                isFTPserver = true;
                try
                {
                    // Index 5 is read first, so a file with too few lines throws before any of
                    // these four fields is assigned; keyWordUpdater may still have been set.
                    tFTPPassword = lines[5];
                    tFTPServer = lines[3];
                    tFTPUsername = lines[4];
                    tSource = lines[0];
                    r = true;
                }
                catch { }
            }
            catch { }
            return r;
        }

        // متد مقدار دهی به فرم بروزرسانی در آغاز آن
        private void TeachersUpdater_Load(object sender, EventArgs e)
        {
            // The executable's own folder replaces the designer's text and becomes both the
            // install check and the download target. A failed settings read only shows a message
            // and leaves the button active with an empty server address.
            txtDest.Text = Path.GetDirectoryName(Application.ExecutablePath);
            if (!GetEncryptedPath())
            {
                MessageBox.Show("ارتباط با سرور بروزرسانی برقرار نمی باشد");
            }
        }

        /// <summary>
        /// Disposes the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the form's controls and attaches the Click and Load handlers; the text
        /// box's initial Text is always replaced in the Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar2 = new ProgressBar();
            this.progressBar1 = new ProgressBar();
            this.label6 = new Label();
            this.button1 = new Button();
            this.label2 = new Label();
            this.txtDest = new TextBox();
            this.SuspendLayout();
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new Point(99, 177);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new Size(727, 23);
            this.progressBar2.TabIndex = 12;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(99, 148);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(727, 23);
            this.progressBar1.TabIndex = 11;
            // 
            // label6
            // 
            this.label6.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(178)));
            this.label6.ForeColor = Color.Green;
            this.label6.Location = new Point(229, 115);
            this.label6.Name = "label6";
            this.label6.RightToLeft = RightToLeft.No;
            this.label6.Size = new Size(408, 30);
            this.label6.TabIndex = 10;
            // 
            // button1
            // 
            this.button1.BackColor = SystemColors.InactiveCaption;
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.Font = new Font("Tahoma", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(178)));
            this.button1.Location = new Point(232, 51);
            this.button1.Name = "button1";
            this.button1.Size = new Size(473, 43);
            this.button1.TabIndex = 9;
            this.button1.Text = "اجرای عملیات بروز رسانی";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(649, 114);
            this.label2.Name = "label2";
            this.label2.Size = new Size(167, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "مسیر نرم افزار بر روی این سیستم";
            // 
            // txtDest
            // 
            this.txtDest.Location = new Point(99, 114);
            this.txtDest.Name = "txtDest";
            this.txtDest.RightToLeft = RightToLeft.No;
            this.txtDest.Size = new Size(538, 21);
            this.txtDest.TabIndex = 13;
            this.txtDest.Text = "E:\\Projects\\ObvebexReportstxf\\ObvebexReports\\bin\\2";
            // 
            // TeachersUpdater
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(925, 261);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtDest);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.button1);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "TeachersUpdater";
            this.ShowIcon = false;
            this.Text = "بروز رسانی نرم افزار روژا نسخه مدرس";
            this.Load += new EventHandler(this.TeachersUpdater_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Lets SetControlPropertyValue pass itself to Control.Invoke when it is called off the UI
        /// thread.
        /// </summary>
        private delegate void SetControlValueCallback(Control oControl, string propName, object propValue);
    }
}
