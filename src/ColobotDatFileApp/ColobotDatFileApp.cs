/*
 * A Windows Forms tool that lists, extracts and stores the records of an enciphered DAT archive
 * through CipherStream. Main first shows a notice and opens the window only if the user clicks OK.
 * The constructor then fills the file and folder boxes from a registry install path. Peek reads
 * the record table on the UI thread and prints it. Extract and Store pass both paths to a
 * background DatWorker, whose progress, status and completion events are sent back to the UI
 * thread. The radio buttons pick the cipher by setting a static field, and mWorker holds the
 * running job from Start until WorkDone.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DrasaVel;
using DrasaVel.ColobotTools.IO;
using DrasaVel.FormValidation;
using Microsoft.Win32;

namespace ColobotDatFilePackerUnpackerApp
{
	/// <summary>
	/// Main window. The job buttons stay disabled from the start of a job until WorkDone, so only
	/// one worker runs at a time.
	/// </summary>
	public class ColobotDatFileApp : System.Windows.Forms.Form
	{
        private Microsoft.Win32.RegistryKey mRegistry;
        private readonly string mColobotInstallPath;

        /// <summary>
        /// The current background job, or null when idle. Extract or Store sets it,
        /// mWorker_WorkDone clears it, and the closing handler and Abort read it.
        /// </summary>
        private DatWorker mWorker = null;

        #region Form Controls
        private System.Windows.Forms.Panel mPanel_Container;
        private System.Windows.Forms.Panel mPanel_Top;
        private System.Windows.Forms.TextBox mText;
        private System.Windows.Forms.TextBox mDatFile;
        private System.Windows.Forms.Button mChooseDatFile;
        private System.Windows.Forms.OpenFileDialog mOpenFileDialog;
        private System.Windows.Forms.Button mPeek;
        private System.Windows.Forms.Label mDatFileLabel;
        private System.Windows.Forms.Label mDatFolderLabel;
        private System.Windows.Forms.FolderBrowserDialog mFolderBrowserDialog;
        private System.Windows.Forms.TextBox mDatFolder;
        private System.Windows.Forms.Button mBrowseDatFolder;
        private System.Windows.Forms.Panel mPanel_Bottom;
        private System.Windows.Forms.Button mStore;
        private System.Windows.Forms.Button mExtract;
        private System.Windows.Forms.Panel mPanel_Fill;
        private System.Windows.Forms.ProgressBar mProgressBar;
        private System.Windows.Forms.StatusBar mStatusBar;
        private System.Windows.Forms.Button mAbort;
        private System.Windows.Forms.RadioButton mColobot;
        private System.Windows.Forms.RadioButton mCeebot;
        private System.Windows.Forms.RadioButton mColobotDemo;
        private System.Windows.Forms.RadioButton mColobot13russian;
        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.Container components = null;

		public ColobotDatFileApp()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            //Figure out the installation folder of Colobot
            this.mRegistry = Registry.LocalMachine;
            // OpenSubKey returns null when the key is missing, and the test below uses that to
            // pick a fallback folder.
            this.mRegistry = this.mRegistry.OpenSubKey(@"SOFTWARE\Epsitec\Colobot\Setup");

            if (this.mRegistry != null)
            {
                // The default argument is returned when the key exists but has no InstallDir
                // value, so the path is not null here.
                this.mColobotInstallPath = this.mRegistry.GetValue("InstallDir", @"C:\").ToString();
            }
            else
            {
                this.mColobotInstallPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            // These defaults are only suggestions. Every operation reads the box text at the
            // moment its button is clicked.
            this.mDatFile.Text = this.mColobotInstallPath + @"\colobot1.dat";
            this.mDatFolder.Text = this.mColobotInstallPath + @"\colobot1_dat";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region InitializeComponent
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ColobotDatFileApp));
            this.mPanel_Container = new System.Windows.Forms.Panel();
            this.mPanel_Fill = new System.Windows.Forms.Panel();
            this.mText = new System.Windows.Forms.TextBox();
            this.mPanel_Bottom = new System.Windows.Forms.Panel();
            this.mProgressBar = new System.Windows.Forms.ProgressBar();
            this.mPanel_Top = new System.Windows.Forms.Panel();
            this.mColobot13russian = new System.Windows.Forms.RadioButton();
            this.mColobotDemo = new System.Windows.Forms.RadioButton();
            this.mCeebot = new System.Windows.Forms.RadioButton();
            this.mColobot = new System.Windows.Forms.RadioButton();
            this.mAbort = new System.Windows.Forms.Button();
            this.mStore = new System.Windows.Forms.Button();
            this.mExtract = new System.Windows.Forms.Button();
            this.mDatFolderLabel = new System.Windows.Forms.Label();
            this.mBrowseDatFolder = new System.Windows.Forms.Button();
            this.mDatFolder = new System.Windows.Forms.TextBox();
            this.mDatFileLabel = new System.Windows.Forms.Label();
            this.mChooseDatFile = new System.Windows.Forms.Button();
            this.mDatFile = new System.Windows.Forms.TextBox();
            this.mPeek = new System.Windows.Forms.Button();
            this.mOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.mStatusBar = new System.Windows.Forms.StatusBar();
            this.mPanel_Container.SuspendLayout();
            this.mPanel_Fill.SuspendLayout();
            this.mPanel_Bottom.SuspendLayout();
            this.mPanel_Top.SuspendLayout();
            this.SuspendLayout();
            // 
            // mPanel_Container
            // 
            this.mPanel_Container.Controls.Add(this.mPanel_Fill);
            this.mPanel_Container.Controls.Add(this.mPanel_Bottom);
            this.mPanel_Container.Controls.Add(this.mPanel_Top);
            this.mPanel_Container.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mPanel_Container.DockPadding.Bottom = 20;
            this.mPanel_Container.Location = new System.Drawing.Point(0, 0);
            this.mPanel_Container.Name = "mPanel_Container";
            this.mPanel_Container.Size = new System.Drawing.Size(656, 413);
            this.mPanel_Container.TabIndex = 0;
            // 
            // mPanel_Fill
            // 
            this.mPanel_Fill.Controls.Add(this.mText);
            this.mPanel_Fill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mPanel_Fill.Location = new System.Drawing.Point(0, 104);
            this.mPanel_Fill.Name = "mPanel_Fill";
            this.mPanel_Fill.Size = new System.Drawing.Size(656, 273);
            this.mPanel_Fill.TabIndex = 2;
            // 
            // mText
            // 
            this.mText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.mText.Location = new System.Drawing.Point(0, 0);
            this.mText.Multiline = true;
            this.mText.Name = "mText";
            this.mText.ReadOnly = true;
            this.mText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.mText.Size = new System.Drawing.Size(656, 273);
            this.mText.TabIndex = 0;
            this.mText.Text = "";
            this.mText.WordWrap = false;
            // 
            // mPanel_Bottom
            // 
            this.mPanel_Bottom.Controls.Add(this.mProgressBar);
            this.mPanel_Bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.mPanel_Bottom.Location = new System.Drawing.Point(0, 377);
            this.mPanel_Bottom.Name = "mPanel_Bottom";
            this.mPanel_Bottom.Size = new System.Drawing.Size(656, 16);
            this.mPanel_Bottom.TabIndex = 1;
            // 
            // mProgressBar
            // 
            this.mProgressBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.mProgressBar.Location = new System.Drawing.Point(0, 8);
            this.mProgressBar.Name = "mProgressBar";
            this.mProgressBar.Size = new System.Drawing.Size(656, 8);
            this.mProgressBar.TabIndex = 0;
            // 
            // mPanel_Top
            // 
            this.mPanel_Top.Controls.Add(this.mColobot13russian);
            this.mPanel_Top.Controls.Add(this.mColobotDemo);
            this.mPanel_Top.Controls.Add(this.mCeebot);
            this.mPanel_Top.Controls.Add(this.mColobot);
            this.mPanel_Top.Controls.Add(this.mAbort);
            this.mPanel_Top.Controls.Add(this.mStore);
            this.mPanel_Top.Controls.Add(this.mExtract);
            this.mPanel_Top.Controls.Add(this.mDatFolderLabel);
            this.mPanel_Top.Controls.Add(this.mBrowseDatFolder);
            this.mPanel_Top.Controls.Add(this.mDatFolder);
            this.mPanel_Top.Controls.Add(this.mDatFileLabel);
            this.mPanel_Top.Controls.Add(this.mChooseDatFile);
            this.mPanel_Top.Controls.Add(this.mDatFile);
            this.mPanel_Top.Controls.Add(this.mPeek);
            this.mPanel_Top.Dock = System.Windows.Forms.DockStyle.Top;
            this.mPanel_Top.Location = new System.Drawing.Point(0, 0);
            this.mPanel_Top.Name = "mPanel_Top";
            this.mPanel_Top.Size = new System.Drawing.Size(656, 104);
            this.mPanel_Top.TabIndex = 0;
            // 
            // mColobot13russian
            // 
            this.mColobot13russian.Location = new System.Drawing.Point(144, 56);
            this.mColobot13russian.Name = "mColobot13russian";
            this.mColobot13russian.Size = new System.Drawing.Size(152, 16);
            this.mColobot13russian.TabIndex = 13;
            this.mColobot13russian.Text = "Colobot 1.3 Russian retail";
            this.mColobot13russian.CheckedChanged += new System.EventHandler(this.mColobot13russian_CheckedChanged);
            // 
            // mColobotDemo
            // 
            this.mColobotDemo.Location = new System.Drawing.Point(16, 72);
            this.mColobotDemo.Name = "mColobotDemo";
            this.mColobotDemo.Size = new System.Drawing.Size(112, 16);
            this.mColobotDemo.TabIndex = 12;
            this.mColobotDemo.Text = "Colobot 1.8 demo";
            this.mColobotDemo.CheckedChanged += new System.EventHandler(this.mColobotDemo_CheckedChanged);
            // 
            // mCeebot
            // 
            this.mCeebot.Location = new System.Drawing.Point(16, 88);
            this.mCeebot.Name = "mCeebot";
            this.mCeebot.Size = new System.Drawing.Size(72, 16);
            this.mCeebot.TabIndex = 11;
            this.mCeebot.Text = "Ceebot-A";
            this.mCeebot.CheckedChanged += new System.EventHandler(this.mCeebot_CheckedChanged);
            // 
            // mColobot
            // 
            this.mColobot.Checked = true;
            this.mColobot.Location = new System.Drawing.Point(16, 56);
            this.mColobot.Name = "mColobot";
            this.mColobot.Size = new System.Drawing.Size(128, 16);
            this.mColobot.TabIndex = 10;
            this.mColobot.Text = "Colobot 1.8e retail";
            this.mColobot.CheckedChanged += new System.EventHandler(this.mColobot_CheckedChanged);
            // 
            // mAbort
            // 
            this.mAbort.Enabled = false;
            this.mAbort.Location = new System.Drawing.Point(352, 80);
            this.mAbort.Name = "mAbort";
            this.mAbort.Size = new System.Drawing.Size(80, 20);
            this.mAbort.TabIndex = 9;
            this.mAbort.Text = "Abort";
            this.mAbort.Click += new System.EventHandler(this.mAbort_Click);
            // 
            // mStore
            // 
            this.mStore.Location = new System.Drawing.Point(440, 80);
            this.mStore.Name = "mStore";
            this.mStore.Size = new System.Drawing.Size(208, 20);
            this.mStore.TabIndex = 8;
            this.mStore.Text = "Store (DAT File <- DAT Folder)";
            this.mStore.Click += new System.EventHandler(this.mStore_Click);
            // 
            // mExtract
            // 
            this.mExtract.Location = new System.Drawing.Point(440, 56);
            this.mExtract.Name = "mExtract";
            this.mExtract.Size = new System.Drawing.Size(208, 20);
            this.mExtract.TabIndex = 7;
            this.mExtract.Text = "Extract (DAT File -> DAT Folder)";
            this.mExtract.Click += new System.EventHandler(this.mExtract_Click);
            // 
            // mDatFolderLabel
            // 
            this.mDatFolderLabel.Location = new System.Drawing.Point(8, 32);
            this.mDatFolderLabel.Name = "mDatFolderLabel";
            this.mDatFolderLabel.Size = new System.Drawing.Size(80, 20);
            this.mDatFolderLabel.TabIndex = 6;
            this.mDatFolderLabel.Text = "DAT Folder:";
            this.mDatFolderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // mBrowseDatFolder
            // 
            this.mBrowseDatFolder.Location = new System.Drawing.Point(616, 32);
            this.mBrowseDatFolder.Name = "mBrowseDatFolder";
            this.mBrowseDatFolder.Size = new System.Drawing.Size(32, 20);
            this.mBrowseDatFolder.TabIndex = 5;
            this.mBrowseDatFolder.Text = "...";
            this.mBrowseDatFolder.Click += new System.EventHandler(this.mBrowseDatFolder_Click);
            // 
            // mDatFolder
            // 
            this.mDatFolder.Location = new System.Drawing.Point(96, 32);
            this.mDatFolder.Name = "mDatFolder";
            this.mDatFolder.Size = new System.Drawing.Size(512, 20);
            this.mDatFolder.TabIndex = 4;
            this.mDatFolder.Text = "";
            this.mDatFolder.Validating += new System.ComponentModel.CancelEventHandler(this.FileAndFolder_Validating);
            // 
            // mDatFileLabel
            // 
            this.mDatFileLabel.Location = new System.Drawing.Point(8, 8);
            this.mDatFileLabel.Name = "mDatFileLabel";
            this.mDatFileLabel.Size = new System.Drawing.Size(80, 20);
            this.mDatFileLabel.TabIndex = 3;
            this.mDatFileLabel.Text = "DAT File:";
            this.mDatFileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // mChooseDatFile
            // 
            this.mChooseDatFile.Location = new System.Drawing.Point(616, 8);
            this.mChooseDatFile.Name = "mChooseDatFile";
            this.mChooseDatFile.Size = new System.Drawing.Size(32, 20);
            this.mChooseDatFile.TabIndex = 2;
            this.mChooseDatFile.Text = "...";
            this.mChooseDatFile.Click += new System.EventHandler(this.mChooseDatFile_Click);
            // 
            // mDatFile
            // 
            this.mDatFile.Location = new System.Drawing.Point(96, 8);
            this.mDatFile.Name = "mDatFile";
            this.mDatFile.Size = new System.Drawing.Size(512, 20);
            this.mDatFile.TabIndex = 1;
            this.mDatFile.Text = "";
            this.mDatFile.Validating += new System.ComponentModel.CancelEventHandler(this.FileAndFolder_Validating);
            // 
            // mPeek
            // 
            this.mPeek.Location = new System.Drawing.Point(352, 56);
            this.mPeek.Name = "mPeek";
            this.mPeek.Size = new System.Drawing.Size(80, 20);
            this.mPeek.TabIndex = 0;
            this.mPeek.Text = "Peek";
            this.mPeek.Click += new System.EventHandler(this.mPeek_Click);
            // 
            // mOpenFileDialog
            // 
            this.mOpenFileDialog.DefaultExt = "dat";
            this.mOpenFileDialog.Filter = "DAT Files|*.dat";
            // 
            // mStatusBar
            // 
            this.mStatusBar.Location = new System.Drawing.Point(0, 393);
            this.mStatusBar.Name = "mStatusBar";
            this.mStatusBar.Size = new System.Drawing.Size(656, 20);
            this.mStatusBar.TabIndex = 1;
            // 
            // ColobotDatFileApp
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(656, 413);
            this.Controls.Add(this.mStatusBar);
            this.Controls.Add(this.mPanel_Container);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(664, 224);
            this.Name = "ColobotDatFileApp";
            this.Text = "Colobot/Ceebot DAT File Extractor :: Version 1.3.0.55 :: 2007-Spet-26";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ColobotDatFileApp_Closing);
            this.mPanel_Container.ResumeLayout(false);
            this.mPanel_Fill.ResumeLayout(false);
            this.mPanel_Bottom.ResumeLayout(false);
            this.mPanel_Top.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        #region Main
        /// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
            DialogResult choice =  MessageBox.Show(
                "This program was created solely to enhance Colobot and is to be used for no other purpose." + Environment.NewLine +
                "Remember that all content of the DAT files are Copyrighted by Epsitec and should be treated as such.",
                "Please Read",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            // Cancel, or closing the notice, gives a result other than OK, and the program then
            // exits without creating the window.
            if (DialogResult.OK == choice)
            {
                Application.Run(new ColobotDatFileApp());
            }
		}
        #endregion

        #region Button Events
        private void mChooseDatFile_Click(object sender, System.EventArgs e)
        {
            // Seeds the dialog with the current box text so it opens at that file.
            this.mOpenFileDialog.FileName = this.mDatFile.Text;
            this.mOpenFileDialog.ShowDialog( this );
            // FileName is read back whatever the dialog result is. On Cancel it still holds the
            // seeded text, so the box keeps its value.
            this.mDatFile.Text = this.mOpenFileDialog.FileName;
        }

        private void mPeek_Click(object sender, System.EventArgs e)
        {
            // Opening goes through CipherStream, so the bytes read below are deciphered with
            // whichever cipher the radio buttons last selected.
            CipherStream lDatStream =
                new CipherStream(this.mDatFile.Text, FileMode.Open);

            BinaryReader lDatReader = new BinaryReader(lDatStream);

            // The table starts with a 32-bit record count, read in BinaryReader's little-endian
            // order.
            Int32 lNbFiles = lDatReader.ReadInt32( );
            byte[] lFilenameBuffer;

            StringBuilder lRetVal = new StringBuilder( );
            lRetVal.AppendFormat("{0,-16}|{1,-9}|{2,-9}" + Environment.NewLine,
                "RecordKey", "Offset", "Size");

            for (int i = 0; i < lNbFiles; i++)
            {
                // Each table entry is 24 bytes: a 16-byte zero-padded name, then two Int32 values
                // shown as offset and size.
                lFilenameBuffer = lDatReader.ReadBytes( 16 );
                // Arguments are evaluated left to right, so the offset is read before the size. X8
                // prints eight hex digits, so 4096 shows as 00001000h.
                lRetVal.AppendFormat("{0,-16} {1:X8}h {2:X8}h" + Environment.NewLine,
                    this.ReadSZ( lFilenameBuffer ), lDatReader.ReadInt32( ),
                    lDatReader.ReadInt32( ));
            }

            // Only the table is read, never the record data, and the whole listing is shown at
            // once.
            this.mText.Text = lRetVal.ToString( );

            lDatReader.Close( );
        }
        private string ReadSZ(Byte[] aBuffer)
        {
            StringBuilder lRetVal = new StringBuilder();
            // Stops at the first zero byte, so the bytes 'A','B',0,'C' give "AB", and a buffer
            // with no zero gives all 16 bytes. Each byte maps straight to one char.
            for (int i = 0; i < aBuffer.Length && aBuffer[i] > 0; i++)
            {
                lRetVal.Append((char)aBuffer[i]);
            }

            return lRetVal.ToString();
        }

        /// <summary>
        /// Formats bytes as a hex dump with 16 per row: an eight-digit hex offset, the bytes in
        /// hex, then their text with bytes outside 32..126 shown as dots.
        /// </summary>
        private string ByteToString(Byte[] aBuffer)
        {
            // If no data, return "NO DATA"
            if (aBuffer == null || aBuffer.Length == 0)
            {
                return "NO DATA";
            }

            // Prepare the string buffers
            StringBuilder lRetVal = new StringBuilder(80 * (aBuffer.Length / 16 + 2));
            StringBuilder lHexLine = new StringBuilder(3 * 16);
            StringBuilder lStringLine = new StringBuilder(16 + 1);
            // With lOffset at 0 the first row starts at byte 0, and the leading padding below adds
            // nothing.
            Int32 lOffset = 0;          // How many bytes to move to the side
            Int32 lRelOffset = 0;       // Relative Offset in terms of 16 bytes

            // Move over
            lHexLine.Append(' ', 3 * lOffset);
            lStringLine.Append(' ', lOffset);

            for (int i = 0; i < aBuffer.Length; i++)
            {
                // A row is written out when the next byte would begin a new group of 16. The i > 0
                // test stops an empty row from being written before the first byte.
                if ((i + lOffset) % 16 == 0 && i > 0)
                {
                    lRetVal.AppendFormat("{0:X8}h : {1}: {2}" + Environment.NewLine,
                        lRelOffset, lHexLine.ToString(), lStringLine.ToString());
                    lRelOffset = i + 1;
                    lHexLine.Length = 0;
                    lStringLine.Length = 0;
                }

                lHexLine.AppendFormat("{0:X2} ", aBuffer[i]);
                lStringLine.Append((aBuffer[i] < 32 || aBuffer[i] > 126) ? '.' : (char)aBuffer[i]);
            }

            if (lStringLine.Length > 0)
            {
                // Pads the short last row so its text column lines up. With 20 bytes the last row
                // holds 4, and 3 * (16 - 4) = 36 spaces fill the missing hex cells.
                lHexLine.Append(' ', 3 * (16 - lStringLine.Length));
                lRetVal.AppendFormat("{0:X8}h : {1}: {2}" + Environment.NewLine,
                    lRelOffset, lHexLine.ToString(), lStringLine.ToString());
            }

            return lRetVal.ToString();
        }
        #endregion

        #region Validation
        private void FileAndFolder_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Both path boxes share this handler. Any check, and any cancel of the focus change,
            // is left to TextBoxes.ValidateFile.
            TextBoxes.ValidateFile(sender, e);
        }
        #endregion

        #region Browse data folder
        private void mBrowseDatFolder_Click(object sender, System.EventArgs e)
        {
            // Starts the browser at the current folder text. If the user cancels, that same path
            // is copied back unchanged.
            this.mFolderBrowserDialog.SelectedPath = this.mDatFolder.Text;
            this.mFolderBrowserDialog.ShowDialog();
            this.mDatFolder.Text = this.mFolderBrowserDialog.SelectedPath;
        }
        #endregion

        #region OnClosing
        private void ColobotDatFileApp_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Acts only while a worker is running; otherwise the window closes normally.
            if (this.mWorker != null && this.mWorker.IsRunning)
            {
                if (DialogResult.OK == MessageBox.Show(this,
                    "The worker is still running. Closing now may result in data loss.",
                    "Still Working",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning))
                {
                    if (this.mWorker != null)
                    {
                        // Asks the worker to stop, then waits up to one second for its thread. If
                        // the thread has not ended by then, closing is cancelled and the window
                        // stays open.
                        this.mWorker.Abort();
                        if (!this.mWorker.Thread.Join(1000))
                        {
                            MessageBox.Show(this,
                               "Could not stop the worker thread!",
                               "Still Working",
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Warning);
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                else
                {
                    // Choosing Cancel in the warning keeps the window open and the worker running.
                    e.Cancel = true;
                }

            }
        }
        #endregion

        #region Buttons
        private void mExtract_Click(object sender, EventArgs e)
        {
            // The buttons are switched first so Peek, Extract and Store cannot start a second job
            // while this one runs.
            this.SetButtonsForProcessingState();
            this.mText.Text = "";

            // The paths are taken as the boxes read now; later edits do not reach the running job.
            this.mWorker = new ExtractionWorker(this.mDatFile.Text, this.mDatFolder.Text);
            // Handlers are attached before Start so the form receives every event from the first
            // one.
            this.mWorker.ProgressMilestone += new DatWorker.WorkerEventHandler(this.mWorker_ProgressMilestone);
            this.mWorker.StatusChange += new DatWorker.WorkerEventHandler(this.mWorker_StatusChange);
            this.mWorker.WorkDone += new DatWorker.WorkerEventHandler(this.mWorker_WorkDone);
            this.mWorker.Start();
        }

        private void mWorker_ProgressMilestone(DatWorker aDatWorker, object aPayload)
        {
            if (this.InvokeRequired)
            {
                // Worker events arrive on another thread. BeginInvoke queues the same call on the
                // UI thread without blocking the worker, and the return keeps the control access
                // off the wrong thread.
                this.BeginInvoke(new DatWorker.WorkerEventHandler(this.mWorker_ProgressMilestone), aDatWorker, aPayload);
                return;
            }
            // The payload must be an int inside the progress bar's range, which is left at its
            // default 0..100; a value outside it makes the setter throw.
            this.mProgressBar.Value = (int)aPayload;
        }

        private void mWorker_StatusChange(DatWorker aDatWorker, object aPayload)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new DatWorker.WorkerEventHandler(this.mWorker_StatusChange), aDatWorker, aPayload);
                return;
            }
            this.mStatusBar.Text = (string)aPayload;
            // Status text goes to the status bar and is also appended as a log line to the text
            // box, which was cleared when the job started.
            this.mText.Text += ((string)aPayload) + Environment.NewLine;
        }

        private void mWorker_WorkDone(DatWorker aDatWorker, object aPayload)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new DatWorker.WorkerEventHandler(this.mWorker_WorkDone), aDatWorker, aPayload);
                return;
            }
            // Disposing and clearing mWorker here marks the form idle, which the closing handler
            // and the next job rely on.
            this.mWorker.Dispose();
            this.mWorker = null;
            this.SetButtonsForNonProcessingState();
        }

        private void SetButtonsForProcessingState()
        { 
            this.mAbort.Enabled = true;
            this.mPeek.Enabled = false;
            this.mExtract.Enabled = false;
            this.mStore.Enabled = false;
        }

        private void SetButtonsForNonProcessingState()
        { 
            this.mAbort.Enabled = false;
            this.mPeek.Enabled = true;
            this.mExtract.Enabled = true;
            this.mStore.Enabled = true;
        }

        private void mAbort_Click(object sender, EventArgs e)
        {
            // Only Abort is disabled here. The other buttons come back when WorkDone arrives.
            this.mWorker.Abort();
            this.mAbort.Enabled = false;
        }

        private void mStore_Click(object sender, EventArgs e)
        {
            this.SetButtonsForProcessingState();
            this.mText.Text = "";

            // Same wiring as Extract, but StoreWorker takes the folder's contents into the DAT
            // file.
            this.mWorker = new StoreWorker(this.mDatFile.Text, this.mDatFolder.Text);
            this.mWorker.ProgressMilestone += new DatWorker.WorkerEventHandler(this.mWorker_ProgressMilestone);
            this.mWorker.StatusChange += new DatWorker.WorkerEventHandler(this.mWorker_StatusChange);
            this.mWorker.WorkDone += new DatWorker.WorkerEventHandler(this.mWorker_WorkDone);
            this.mWorker.Start();
        }


        /// <summary>
        /// Radio buttons in one panel uncheck each other, so both the old and the new button raise
        /// CheckedChanged. The Checked test lets only the newly checked one assign the cipher.
        /// </summary>
        private void mColobot_CheckedChanged(object sender, EventArgs e)
        {
            if (this.mColobot.Checked)
            {
                // mCipher is a static field, so the choice is shared by all CipherStream users
                // rather than kept per window.
                CipherStream.mCipher = CipherStream.mColobotCipher;
            }
        }
        private void mCeebot_CheckedChanged(object sender, EventArgs e)
        {
            if (this.mCeebot.Checked)
            {
                CipherStream.mCipher = CipherStream.mCeebotCipher;
            }
        }

        private void mColobotDemo_CheckedChanged(object sender, EventArgs e)
        {
            if (this.mColobotDemo.Checked)
            {
                CipherStream.mCipher = CipherStream.mColobotDemoCipher;
            }
        }

        private void mColobot13russian_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.mColobot13russian.Checked)
            {
                CipherStream.mCipher = CipherStream.mColobot13RussianCipher;
            }
        }
        #endregion
	}
}
