/*
 * Appends the Unicode text on the clipboard to a notes file the user picks, reading the clipboard
 * through Coredll calls wrapped by the Clipboard class. frmMain stores its settings as marker
 * files beside the executable. QuickMode.txt holds the notes path on its first line, and the mere
 * existence of a file named RefinePDF turns on newline stripping. When QuickMode.txt exists, the
 * constructor appends at once and ends the process with no user interaction. Otherwise a
 * file must first be chosen with New or Open before Save or Quick Mode can be used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Clipboard_Saver
{
	/// <summary>
	/// Each operation here opens and closes the clipboard itself, passes no owner window, and
	/// handles only the Unicode text format.
	/// </summary>
	public class Clipboard
	{
		[DllImport("Coredll.dll")]
		static extern bool OpenClipboard(IntPtr hWndNewOwner);
		[DllImport("Coredll.dll")]
		static extern bool CloseClipboard();
		[DllImport("Coredll.dll")]
		static extern bool EmptyClipboard();
		[DllImport("Coredll.dll")]
		static extern bool IsClipboardFormatAvailable(uint uFormat);
		[DllImport("Coredll.dll")]
		static extern IntPtr GetClipboardData(uint uFormat);
		[DllImport("Coredll.dll")]
		static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
		[DllImport("Coredll.dll")]
		static extern IntPtr LocalAlloc(int uFlags, int uBytes);
		[DllImport("Coredll.dll")]
		static extern void MessageBeep(int Flags);

		/// <summary>
		/// Standard clipboard format identifier for null-terminated UTF-16 text, the only format
		/// read or written here.
		/// </summary>
		private const uint CF_UNICODETEXT = 13;

		/// <summary>
		/// Holds the last block given to SetClipboardData; GetData declares its own local of the
		/// same name and never touches this field.
		/// </summary>
		static IntPtr hMem = IntPtr.Zero;

		public static bool IsDataAvailable {
			get {
				return (IsClipboardFormatAvailable(CF_UNICODETEXT));
			}
		}

		/// <summary>
		/// The buffer size is Length plus one characters at two bytes each, so "abc" takes 8 bytes,
		/// leaving room for the terminator written by CopyToPointer. Returns false if the clipboard
		/// cannot be opened or the allocation returns zero.
		/// </summary>
		public static bool SetData(string strText) {
			if(!OpenClipboard(IntPtr.Zero))	return(false);
			hMem = LocalAlloc(0x0000, (strText.Length + 1) * 2);
			if(hMem.ToInt32() == 0)	{ CloseClipboard(); return(false); }
			CopyToPointer(hMem, strText);
			// EmptyClipboard has to run while the clipboard is open and before SetClipboardData,
			// which then takes the block as the new contents.
			EmptyClipboard();
			SetClipboardData(CF_UNICODETEXT, hMem);
			CloseClipboard();
			return(true);
		}

		/// <summary>
		/// Returns null when no Unicode text is offered, the clipboard cannot be opened, or the
		/// data handle is zero. The text is copied into a managed string before CloseClipboard,
		/// because the handle is owned by the clipboard.
		/// </summary>
		public static string GetData() {
			if(!IsDataAvailable)	return(null);
			if(!OpenClipboard(IntPtr.Zero))	return(null);
			IntPtr hMem = GetClipboardData(CF_UNICODETEXT);
			if(hMem.ToInt32() == 0)	{ CloseClipboard(); return(null); }
			string strText = ConvertToString(hMem);
			CloseClipboard();
			return(strText);
		}

		/// <summary>
		/// Copies src one character at a time and then writes a null, so dest must hold at least
		/// Length plus one characters.
		/// </summary>
		unsafe static void CopyToPointer(IntPtr dest, string src) { 
			// Fill the global with our data.
			int i = 0;
			char* ptrText = (char*) dest.ToPointer();
			for( ; i < src.Length; ++i)
				ptrText[i] = src[i];
			ptrText[i] = '\0';
		}

		/// <summary>
		/// Reads UTF-16 characters up to the first null, so any text after an embedded null is
		/// dropped.
		/// </summary>
		unsafe static string ConvertToString(IntPtr src) { 
			int i = 0;
			char* ptrText = (char*) src.ToPointer();
			System.Text.StringBuilder str = new System.Text.StringBuilder();
			for( ; ptrText[i] != '\0'; ++i)
				str.Append(ptrText[i]);
			return(str.ToString());
		}

        /// <summary>
        /// Plays a sound after each successful append, which is the only feedback the user gets in
        /// quick mode.
        /// </summary>
        public static void Beep() {

            MessageBeep(0x20);            
        }
	}


	public class frmMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.SaveFileDialog sfdNotes;
		private System.Windows.Forms.TextBox txtFileName;
		private System.Windows.Forms.Button btnNew;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Button btnOpen;
		private System.Windows.Forms.OpenFileDialog ofdNotes;
		private System.Windows.Forms.CheckBox chkQuick;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnAbout;
		private System.Windows.Forms.Button btnWhatIsQuickMode;
		private System.Windows.Forms.CheckBox chkPDF;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnWhatIsRefinePDF;
		private System.Windows.Forms.MainMenu mainMenu1;

		public frmMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            
            this.MinimizeBox = false;

			// The check runs in the constructor, so the append happens, and the process ends, before
			// Main passes the form to Application.Run.
			if(isQuickMode())	{
				// retrive filename
				saveNotes( getQuickFileName() );
                Environment.Exit(0);
            }
		
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.btnNew = new System.Windows.Forms.Button();
			this.sfdNotes = new System.Windows.Forms.SaveFileDialog();
			this.txtFileName = new System.Windows.Forms.TextBox();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnOpen = new System.Windows.Forms.Button();
			this.ofdNotes = new System.Windows.Forms.OpenFileDialog();
			this.chkQuick = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btnAbout = new System.Windows.Forms.Button();
			this.btnWhatIsQuickMode = new System.Windows.Forms.Button();
			this.chkPDF = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnWhatIsRefinePDF = new System.Windows.Forms.Button();
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.menuItem1.Text = "";
			this.btnNew.Location = new System.Drawing.Point(8, 32);
			this.btnNew.Text = "New...";
			this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
			this.sfdNotes.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
			this.txtFileName.Location = new System.Drawing.Point(8, 8);
			this.txtFileName.ReadOnly = true;
			this.txtFileName.Size = new System.Drawing.Size(224, 20);
			this.txtFileName.Text = "";
			this.btnSave.Enabled = false;
			this.btnSave.Location = new System.Drawing.Point(160, 32);
			this.btnSave.Text = "Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			this.btnOpen.Location = new System.Drawing.Point(84, 32);
			this.btnOpen.Text = "Open...";
			this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
			this.ofdNotes.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
			this.chkQuick.Location = new System.Drawing.Point(8, 56);
			this.chkQuick.Size = new System.Drawing.Size(216, 20);
			this.chkQuick.Text = "Use Quick Mode";
			this.chkQuick.CheckStateChanged += new System.EventHandler(this.chkQuick_CheckStateChanged);
			this.label1.Location = new System.Drawing.Point(8, 80);
			this.label1.Size = new System.Drawing.Size(176, 20);
			this.label1.Text = "==> What is Quick Mode?";
			this.label3.Location = new System.Drawing.Point(8, 128);
			this.label3.Size = new System.Drawing.Size(224, 56);
			this.label3.Text = "To show this interface again, delete the file QuickMode.txt which is located the same folder of the application file. i.e., \"Clipboard Saver.exe\"";
			this.label4.ForeColor = System.Drawing.Color.Red;
			this.label4.Location = new System.Drawing.Point(8, 104);
			this.label4.Size = new System.Drawing.Size(224, 20);
			this.label4.Text = "==> How Can I exit Quick Mode? ";
			this.btnAbout.Location = new System.Drawing.Point(8, 240);
			this.btnAbout.Text = "About...";
			this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
			this.btnWhatIsQuickMode.Location = new System.Drawing.Point(160, 80);
			this.btnWhatIsQuickMode.Size = new System.Drawing.Size(16, 20);
			this.btnWhatIsQuickMode.Text = "?";
			this.btnWhatIsQuickMode.Click += new System.EventHandler(this.btnWhatIsQuickMode_Click);
			this.chkPDF.Location = new System.Drawing.Point(8, 188);
			this.chkPDF.Size = new System.Drawing.Size(204, 20);
			this.chkPDF.Text = "Refine for Adobe Reader (PDF)";
			this.chkPDF.CheckStateChanged += new System.EventHandler(this.chkPDF_CheckStateChanged);
			this.label2.Location = new System.Drawing.Point(128, 240);
			this.label2.Text = "v.04.12.2401";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.btnWhatIsRefinePDF.Location = new System.Drawing.Point(208, 188);
			this.btnWhatIsRefinePDF.Size = new System.Drawing.Size(16, 20);
			this.btnWhatIsRefinePDF.Text = "?";
			this.btnWhatIsRefinePDF.Click += new System.EventHandler(this.btnWhatIsRefinePDF_Click);
			this.Controls.Add(this.btnWhatIsRefinePDF);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.chkPDF);
			this.Controls.Add(this.btnWhatIsQuickMode);
			this.Controls.Add(this.btnAbout);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.chkQuick);
			this.Controls.Add(this.btnOpen);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.txtFileName);
			this.Controls.Add(this.btnNew);
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Menu = this.mainMenu1;
			this.Text = "Clipboard Saver";
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new frmMain());
		}

		private void btnNew_Click(object sender, System.EventArgs e)
		{
			// File.CreateText truncates a file that already exists, so choosing an existing file
			// through New empties it. Save becomes usable only once a path is set.
			if( sfdNotes.ShowDialog() == DialogResult.OK ) {
				txtFileName.Text = sfdNotes.FileName;
				StreamWriter sr = File.CreateText(txtFileName.Text);
				sr.Close();
				btnSave.Enabled = true;
			}			
		}

		private void btnOpen_Click(object sender, System.EventArgs e)
		{
			// Unlike New, Open keeps the file's contents, and every later save appends after them.
			if( ofdNotes.ShowDialog() == DialogResult.OK ) {
				txtFileName.Text = ofdNotes.FileName;
				btnSave.Enabled = true;
			}			
		}

		private void btnSave_Click(object sender, System.EventArgs e)
		{
			saveNotes( txtFileName.Text );

			MessageBox.Show("saved.");
		}

		/// <summary>
		/// File.AppendText creates the file if it is absent, so the file exists afterwards even
		/// when the clipboard holds nothing. The RefinePDF marker is checked again on every call,
		/// so a change takes effect on the next save.
		/// </summary>
		private void saveNotes(string fileName) {
			StreamWriter sr = File.AppendText(fileName);
			try {
				if( Clipboard.IsDataAvailable ) {
					string text = Clipboard.GetData();
					// An empty clipboard string, or none when the clipboard cannot be read, writes nothing
					// and plays no sound.
					if( text != null && !text.Equals(string.Empty) ) {
                        if( isRefinePDF() ) 
                            text = refineForAdobeReader(text);
						sr.WriteLine(text);
                        Clipboard.Beep();
				
                    }
				}
			} finally {
				sr.Close();
			}
		}

		private void chkQuick_CheckStateChanged(object sender, System.EventArgs e)
		{
			// Quick Mode needs a notes path to record, so the box is unchecked again when none is
			// set; that change raises this handler once more and takes the else branch.
			if( chkQuick.Checked && txtFileName.Text.Equals(string.Empty) ) {
				MessageBox.Show("You must open or new a file before enabling the Quick Mode.");
				chkQuick.Checked = false;
				return;
			}

			if( chkQuick.Checked ) {
				MessageBox.Show("IMPORTANT NOTES\nTo show this interface again, delete the file QuickMode.txt which is located the same folder of the application file. i.e., \"Clipboard Saver.exe\"");	
				setQuickMode(true);
				MessageBox.Show("Quick Mode is enabled.");
			}	else {
				setQuickMode(false);
			}
		}

		private void setQuickMode(bool enableQuickMode)	{
			// The application folder is the executing assembly's own folder with a trailing
			// separator, and the other marker-file methods repeat the same derivation.
			string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			// obtain the quick mode filename
			string quickModeFileName = appPath + "QuickMode.txt";
		
			if( enableQuickMode ) {
				// create quickmode file holding the notes filename
				StreamWriter sr = File.CreateText(quickModeFileName);
				// Only this first line is read back by getQuickFileName, so it must be the
				// complete notes path.
				sr.WriteLine( txtFileName.Text );
				sr.Close();
			} else {
				// delete quickmode file
				if( isQuickMode() )	File.Delete(quickModeFileName);
			}
		} //setQuickMode()


		/// <summary>
		/// Quick mode has no stored flag of its own; it is on exactly when this file exists.
		/// </summary>
		private bool isQuickMode() {
			string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			// obtain the quick mode filename
			string quickModeFileName = appPath + "QuickMode.txt";

			return File.Exists(quickModeFileName);
		}

		/// <summary>
		/// Returns null when quick mode is off, and otherwise returns the first line written by
		/// setQuickMode.
		/// </summary>
		private string getQuickFileName() {
            if( !isQuickMode() ) 
                return null;
            
            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			// obtain the quick mode filename
			string quickModeFileName = appPath + "QuickMode.txt";

            StreamReader sr = File.OpenText(quickModeFileName);
            string result = sr.ReadLine();
            sr.Close();
			
			return result;
		}

		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("Clipboard Saver\n\nGood for reading ebooks. When you copy something to clipboard, save it with this program will become less hassel. \n\nAuthor: Alex Sample\nEmail : alex.sample@mail.example\nPlease feel free to drop me a line if you have any concern or bug(s) to report. Thanks. ");
		}

		private void btnWhatIsQuickMode_Click(object sender, System.EventArgs e)
		{
			string help_doc = "When it's enabled, the User Interface won't show up. And all the contents in the clipboard will be automatically saved to the file specified. ";
			MessageBox.Show(help_doc);
		
		}

        /// <summary>
        /// Removes every "\n" and appends a single one, so "one\ntwo" becomes "onetwo\n". Any "\r"
        /// characters are kept, and the WriteLine in saveNotes then adds its own line terminator
        /// after the trailing "\n".
        /// </summary>
        private string refineForAdobeReader(string input) {
            string result = input.Replace("\n", string.Empty); 
            result += "\n";
            return result;            
        }

        private void chkPDF_CheckStateChanged(object sender, System.EventArgs e)
        {
            // The checkbox state is written to disk as soon as it changes, rather than being held
            // in memory.
            if( chkPDF.Checked ) setRefinePDF(true);
            else setRefinePDF(false);
        }
        
        
       		/// <summary>
       		/// The marker file is created empty, since only its existence is checked; it stays in
       		/// place across runs until the box is cleared.
       		/// </summary>
       		private void setRefinePDF(bool enabled)	{
			string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			// obtain the refine PDF filename
			string refine_filename = appPath + "RefinePDF";
		
			if( enabled ) {
				// create empty refine PDF file
				StreamWriter sr = File.CreateText(refine_filename);
				sr.Close();
			} else {
				// delete refine PDF file
				if( File.Exists(refine_filename) ) File.Delete(refine_filename);
			}
		} //setRefinePDF()


		private bool isRefinePDF() {
			string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

			// obtain the refine PDF filename
			string refine_filename = appPath + "RefinePDF";

			return File.Exists(refine_filename);
		}	
		
	
        

        private void btnWhatIsRefinePDF_Click(object sender, System.EventArgs e)
        {
            string help_doc = "Adobe Reader tries to tag the PDF files, so the plain text in clipboard uses '\\n' as the line end. By enabling this refinement, tags will be removed. ";
			MessageBox.Show(help_doc);
        }

	}
}
