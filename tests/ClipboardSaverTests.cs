/*
 * Drives the main form and the clipboard on a live display, one fresh frmMain per test. The
 * clipboard lives in a temporary file named by an environment variable, so tests fill it with
 * SetData, empty it by deleting that file, and block it by holding a lock on the ".lock" file
 * beside it. Quick Mode and Refine PDF state lives in files beside the program's assembly, and the
 * tests assert on those files directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Clipboard_Saver.Tests
{
	/// <summary>
	/// What the program does, through frmMain and Clipboard as the program joins them. Needs a
	/// display (xvfb-run). Each test gets a shown frmMain, its own clipboard file and notes file;
	/// private members are reached by reflection, and modal dialogs are answered by Answer. Check
	/// boxes are set through CheckState, as a click does: under Mono, setting Checked raises no
	/// CheckStateChanged.
	/// </summary>
	public class ClipboardSaverTests : IDisposable
	{
		static readonly string appDir = Path.GetDirectoryName(typeof(frmMain).Assembly.Location);
		/// <summary>
		/// These files sit beside the assembly and are shared by every test, so each one is deleted
		/// before the form is built and again in Dispose.
		/// </summary>
		static readonly string quickFile = Path.Combine(appDir, "QuickMode.txt");
		static readonly string refineFile = Path.Combine(appDir, "RefinePDF");
		/// <summary>
		/// GetTempFileName creates both files empty; notes is kept, and clip is deleted before the
		/// form starts.
		/// </summary>
		readonly string notes = Path.GetTempFileName();
		readonly string clip = Path.GetTempFileName();
		readonly frmMain form;

		public ClipboardSaverTests() {
			// Set before any clipboard call, so reads and writes go to this test's own file;
			// deleting clip here makes the clipboard start with no data.
			Environment.SetEnvironmentVariable("COREDLL_CLIPBOARD", clip);
			// Removing the mode files before construction makes the form start with Quick Mode and
			// Refine PDF both off.
			foreach( string f in new[] { clip, quickFile, refineFile } )	File.Delete(f);
			form = new frmMain();
			form.Show();
		}

		public void Dispose() {
			form.Dispose();
			// The ".lock" file is included because the flock run in the save test can leave it
			// behind.
			foreach( string f in new[] { notes, clip, clip + ".lock", quickFile, refineFile } )	File.Delete(f);
		}

		T Get<T>(string field) {
			// GetField returns null for a misspelt name, so a wrong field name fails here with a
			// NullReferenceException rather than a clear message.
			return (T)typeof(frmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		void SaveNotes(string fileName) {
			// Invokes the save path directly, skipping the "saved." message box that clicking
			// btnSave shows.
			typeof(frmMain).GetMethod("saveNotes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { fileName });
		}

		/// <summary>
		/// Runs act and answers each modal dialog it opens with the first of buttons that it shows
		/// (closes it when none); returns the dialogs' messages (Mono's MessageBox keeps them in
		/// msgbox_text), or titles for file dialogs.
		/// </summary>
		static List<string> Answer(Action act, params string[] buttons) {
			List<string> said = new List<string>();
			List<Form> answered = new List<Form>();
			// A Windows Forms timer only ticks while a message loop runs, here the loop of the
			// modal dialog that act opens; if act opens no dialog, the list comes back empty.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				// The list is copied first because closing a form while walking OpenForms would
				// change the collection.
				foreach( Form f in new ArrayList(Application.OpenForms) ) {
					// Skips the main form, which is not modal, and dialogs already handled but not
					// yet closed.
					if( !f.Modal || answered.Contains(f) )	continue;
					answered.Add(f);
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					said.Add(text == null ? f.Text : (string)text.GetValue(f));
					Button answer = null;
					// The match follows the dialog's control order, not the order of buttons.
					// Passing both "Save" and "OK" lets one call get through a file dialog and the
					// message that follows it.
					foreach( Control c in f.Controls )
						if( answer == null && c is Button && Array.IndexOf(buttons, c.Text) >= 0 )	answer = (Button)c;
					// Clicked from the dialog's own queue, so that a dialog it opens is answered too.
					if( answer == null )	f.Close();
					else	f.BeginInvoke(new MethodInvoker(answer.PerformClick));
				}
			};
			timer.Start();
			act();
			timer.Dispose();
			return said;
		}

		[Fact]
		public void Start_ShowsEveryControlWholeWithSaveDisabled() {
			// Thirteen controls, each fully inside the client area.
			Assert.Equal(13, form.Controls.Count);
			foreach( Control c in form.Controls )
				Assert.True(form.ClientRectangle.Contains(c.Bounds), c.Name + " " + c.Text + " at " + c.Bounds + " outside " + form.ClientRectangle);
			Assert.False(Get<Button>("btnSave").Enabled);
		}

		[Fact]
		public void New_EmptiesChosenFileAndEnablesSave() {
			File.WriteAllText(notes, "old");
			// Presetting FileName makes the save dialog return this file when "Save" is pressed.
			Get<SaveFileDialog>("sfdNotes").FileName = notes;
			Answer(Get<Button>("btnNew").PerformClick, "Save", "OK");
			Assert.Equal(notes, Get<TextBox>("txtFileName").Text);
			Assert.Equal("", File.ReadAllText(notes));
			Assert.True(Get<Button>("btnSave").Enabled);
		}

		[Fact]
		public void Open_KeepsChosenFileAndEnablesSave() {
			File.WriteAllText(notes, "kept");
			Get<OpenFileDialog>("ofdNotes").FileName = notes;
			Answer(Get<Button>("btnOpen").PerformClick, "Open");
			Assert.Equal(notes, Get<TextBox>("txtFileName").Text);
			Assert.Equal("kept", File.ReadAllText(notes));
			Assert.True(Get<Button>("btnSave").Enabled);
		}

		[Fact]
		public void Save_AppendsClipboardTextUnlessThereIsNone() {
			File.WriteAllText(notes, "before\n");
			Get<TextBox>("txtFileName").Text = notes;
			Get<Button>("btnSave").Enabled = true;
			// Save only runs with a file name and btnSave enabled, so both are set by hand, as New
			// or Open would.
			Assert.True(Clipboard.SetData("abc"));
			Assert.Equal(new[] { "saved." }, Answer(Get<Button>("btnSave").PerformClick, "OK"));
			Assert.Equal("before\nabc" + Environment.NewLine, File.ReadAllText(notes));

			// With an empty clipboard, nothing is appended.
			Clipboard.SetData("");
			SaveNotes(notes);
			Assert.Equal("before\nabc" + Environment.NewLine, File.ReadAllText(notes));

			// Another application has the clipboard open: nothing is read, and nothing is written.
			Clipboard.SetData("held");
			// flock holds the lock and prints "held" only once it has it; the shell then waits on
			// read until its input is closed.
			ProcessStartInfo hold = new ProcessStartInfo("flock", "\"" + clip + ".lock\" -c 'echo held; read x'");
			hold.UseShellExecute = false;
			hold.RedirectStandardInput = hold.RedirectStandardOutput = true;
			using( Process p = Process.Start(hold) ) {
				// Waiting for "held" makes sure the lock is already held when SaveNotes runs.
				p.StandardOutput.ReadLine();
				SaveNotes(notes);
				p.StandardInput.Close();
				p.WaitForExit();
			}
			Assert.Equal("before\nabc" + Environment.NewLine, File.ReadAllText(notes));

			File.Delete(clip);
			File.Delete(notes);
			SaveNotes(notes);
			// With no clipboard file the save appends nothing, but it still creates the notes
			// file, empty.
			Assert.Equal("", File.ReadAllText(notes));
		}

		[Fact]
		public void QuickMode_NeedsAFileThenWritesAndDeletesQuickModeTxt() {
			CheckBox chkQuick = Get<CheckBox>("chkQuick");
			// Without a file name, the box is turned back off after the message.
			List<string> said = Answer(delegate { chkQuick.CheckState = CheckState.Checked; }, "OK");
			Assert.Equal(new[] { "You must open or new a file before enabling the Quick Mode." }, said);
			Assert.False(chkQuick.Checked);
			Assert.False(File.Exists(quickFile));

			Get<TextBox>("txtFileName").Text = notes;
			said = Answer(delegate { chkQuick.CheckState = CheckState.Checked; }, "OK");
			Assert.Equal(2, said.Count);
			Assert.StartsWith("IMPORTANT NOTES", said[0]);
			Assert.Equal("Quick Mode is enabled.", said[1]);
			// The first line of QuickMode.txt holds the notes path that a later start saves to.
			Assert.Equal(notes, File.ReadAllLines(quickFile)[0]);

			chkQuick.CheckState = CheckState.Unchecked;
			Assert.False(File.Exists(quickFile));
		}

		[DllImport("libX11")]	static extern IntPtr XOpenDisplay(string name);
		[DllImport("libX11")]	static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11")]	static extern int XSelectInput(IntPtr display, IntPtr window, IntPtr mask);
		[DllImport("libX11")]	static extern int XSync(IntPtr display, bool discard);
		[DllImport("libX11")]	static extern int XPending(IntPtr display);
		[DllImport("libX11")]	static extern int XNextEvent(IntPtr display, long[] xevent);
		[DllImport("libX11")]	static extern int XCloseDisplay(IntPtr display);

		[Fact]
		public void QuickModeStart_SavesClipboardBeepsAndExits() {
			// QuickMode.txt now names the notes file, so a new process should save the clipboard
			// into it without showing the form.
			File.WriteAllText(quickFile, notes + Environment.NewLine);
			Clipboard.SetData("from the last process");
			// Every window mapped on the display is reported to this connection (SubstructureNotifyMask).
			IntPtr x = XOpenDisplay(null);
			XSelectInput(x, XDefaultRootWindow(x), (IntPtr)(1 << 19));
			// XSync makes sure the server has the event mask before the child process can map any
			// window.
			XSync(x, false);
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(appDir, "Clipboard Saver.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			using( Process p = Process.Start(start) ) {
				Assert.True(p.WaitForExit(60000));
				// The beep reaches standard error as this text, which confirms the program gave
				// its signal before exiting.
				Assert.Contains("MessageBeep 0x20", p.StandardError.ReadToEnd());
			}
			// This second XSync pulls every event the server has queued, so XPending sees all of
			// them.
			XSync(x, false);
			// The XEvent union is 24 longs wide, and its first field is the event type.
			long[] xevent = new long[24];
			while( XPending(x) > 0 ) {
				XNextEvent(x, xevent);
				Assert.NotEqual(19, (int)xevent[0]);	// MapNotify: the window was shown
			}
			XCloseDisplay(x);
			Assert.Equal("from the last process" + Environment.NewLine, File.ReadAllText(notes));
		}

		[Fact]
		public void Refine_JoinsLinesWhileRefinePdfExists() {
			CheckBox chkPDF = Get<CheckBox>("chkPDF");
			chkPDF.CheckState = CheckState.Checked;
			Assert.True(File.Exists(refineFile));
			Clipboard.SetData("one\ntwo");
			SaveNotes(notes);
			// "one\ntwo" is saved as "onetwo\n": the line break between lines is dropped, a "\n"
			// follows, and then the usual line ending is added.
			Assert.Equal("onetwo\n" + Environment.NewLine, File.ReadAllText(notes));
			chkPDF.CheckState = CheckState.Unchecked;
			Assert.False(File.Exists(refineFile));
		}

		[Theory]
		[InlineData("btnAbout", "Clipboard Saver\n\nGood for reading ebooks.")]
		[InlineData("btnWhatIsQuickMode", "When it's enabled, the User Interface won't show up.")]
		[InlineData("btnWhatIsRefinePDF", "Adobe Reader tries to tag the PDF files")]
		public void HelpButtons_ShowTheirMessage(string button, string message) {
			List<string> said = Answer(Get<Button>(button).PerformClick, "OK");
			Assert.Single(said);
			Assert.StartsWith(message, said[0]);
		}

		[Fact]
		public void Clipboard_SetDataIsSeenByGetDataUntilEmptied() {
			Assert.False(Clipboard.IsDataAvailable);
			Assert.Null(Clipboard.GetData());
			// Non-ASCII characters and a CRLF must come back unchanged.
			Assert.True(Clipboard.SetData("Grüße € one\r\ntwo"));
			Assert.True(Clipboard.IsDataAvailable);
			Assert.Equal("Grüße € one\r\ntwo", Clipboard.GetData());
			File.Delete(clip);
			Assert.Null(Clipboard.GetData());
			// Beep is only checked for not throwing.
			Clipboard.Beep();
		}
	}
}
