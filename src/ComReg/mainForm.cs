/*
 * Provides the window and the program entry point for a tool that registers and unregisters
 * COM-aware .NET assemblies, unmanaged COM libraries and type library files, and runs batch list
 * files. Main parses the command line into an execution context, may detach the console and start
 * logging, and then either shows the form or hands the command line straight to
 * TypeLibraryService.ExecuteOperation. In the form, a path from the first program argument or the
 * browse dialog goes through LoadInputFile. LoadInputFile classifies the file into _InputFileType,
 * updates the labels and calls UpdateCommandLinks, which enables only the operations that fit that
 * type. Each link handler then chooses a TypeLibraryService call by file type and reports success
 * or failure in lblOpResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;

namespace FENRILIA.Dev.Tools.ComReg
{
	/// <summary>
	/// Main window of the registration tool.
	/// </summary>
	public class mainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtPathname;
		private System.Windows.Forms.LinkLabel cmdBrowse;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label lblFileType;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox grpbxOperations;
		private System.Windows.Forms.LinkLabel cmdUnregisterTypeLib;
		private System.Windows.Forms.LinkLabel cmdRegisterTypeLib;
		private System.Windows.Forms.LinkLabel cmdCreateTypeLib;
		private System.Windows.Forms.LinkLabel cmdExit;
		private System.Windows.Forms.OpenFileDialog ofdFile;
		private System.Windows.Forms.Label lblOpResult;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ComboBox cbxRegisterOptions;
		private System.Windows.Forms.CheckBox chkWithTypelib;
		private System.Windows.Forms.StatusStrip statusBar;
		private System.Windows.Forms.ToolStripStatusLabel statusLabel1;
		/// <summary>
		/// Classification of the file loaded last, set by LoadInputFile and reset to iftUnknown
		/// when loading throws; UpdateCommandLinks, cmdCreateTypeLib and cmdRegisterTypeLib branch
		/// on it.
		/// </summary>
		private BaseUtilitiesModule.TypeLibraryService.InputFileTypes _InputFileType;
		/// <summary>
		/// Context from the command line, assigned by Main through ExecContext before the form
		/// runs; its TlbExtraction flag seeds the checkbox on each file load and is overwritten
		/// from the checkbox before register and unregister.
		/// </summary>
		private BaseUtilitiesModule.TypeLibraryService.ApplicationExecutionContext _ExecContext;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// _ExecContext is not assigned here; the creator must set it through ExecContext or
        /// InitializeExecContext before a file is loaded.
        /// </summary>
        public mainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mainForm));
            this.label1 = new System.Windows.Forms.Label();
            this.txtPathname = new System.Windows.Forms.TextBox();
            this.cmdBrowse = new System.Windows.Forms.LinkLabel();
            this.label2 = new System.Windows.Forms.Label();
            this.lblFileType = new System.Windows.Forms.Label();
            this.lblOpResult = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.grpbxOperations = new System.Windows.Forms.GroupBox();
            this.chkWithTypelib = new System.Windows.Forms.CheckBox();
            this.cmdUnregisterTypeLib = new System.Windows.Forms.LinkLabel();
            this.cmdRegisterTypeLib = new System.Windows.Forms.LinkLabel();
            this.cmdCreateTypeLib = new System.Windows.Forms.LinkLabel();
            this.cmdExit = new System.Windows.Forms.LinkLabel();
            this.ofdFile = new System.Windows.Forms.OpenFileDialog();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cbxRegisterOptions = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.statusBar = new System.Windows.Forms.StatusStrip();
            this.statusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.grpbxOperations.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.statusBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(178, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Assembly or Type Library Pathname:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtPathname
            // 
            this.txtPathname.Location = new System.Drawing.Point(24, 39);
            this.txtPathname.Name = "txtPathname";
            this.txtPathname.Size = new System.Drawing.Size(584, 20);
            this.txtPathname.TabIndex = 1;
            // 
            // cmdBrowse
            // 
            this.cmdBrowse.AutoSize = true;
            this.cmdBrowse.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdBrowse.Location = new System.Drawing.Point(504, 210);
            this.cmdBrowse.Name = "cmdBrowse";
            this.cmdBrowse.Size = new System.Drawing.Size(48, 13);
            this.cmdBrowse.TabIndex = 2;
            this.cmdBrowse.TabStop = true;
            this.cmdBrowse.Text = "browse";
            this.cmdBrowse.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cmdBrowse.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdBrowse_LinkClicked);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(24, 71);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(52, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "File type: ";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblFileType
            // 
            this.lblFileType.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblFileType.Location = new System.Drawing.Point(126, 71);
            this.lblFileType.Name = "lblFileType";
            this.lblFileType.Size = new System.Drawing.Size(246, 16);
            this.lblFileType.TabIndex = 4;
            this.lblFileType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblOpResult
            // 
            this.lblOpResult.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblOpResult.Location = new System.Drawing.Point(126, 93);
            this.lblOpResult.Name = "lblOpResult";
            this.lblOpResult.Size = new System.Drawing.Size(480, 16);
            this.lblOpResult.TabIndex = 6;
            this.lblOpResult.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(24, 93);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(87, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Operation result: ";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // grpbxOperations
            // 
            this.grpbxOperations.Controls.Add(this.chkWithTypelib);
            this.grpbxOperations.Controls.Add(this.cmdUnregisterTypeLib);
            this.grpbxOperations.Controls.Add(this.cmdRegisterTypeLib);
            this.grpbxOperations.Controls.Add(this.cmdCreateTypeLib);
            this.grpbxOperations.Location = new System.Drawing.Point(24, 123);
            this.grpbxOperations.Name = "grpbxOperations";
            this.grpbxOperations.Size = new System.Drawing.Size(226, 99);
            this.grpbxOperations.TabIndex = 10;
            this.grpbxOperations.TabStop = false;
            this.grpbxOperations.Text = "Operations:";
            // 
            // chkWithTypelib
            // 
            this.chkWithTypelib.AutoSize = true;
            this.chkWithTypelib.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.chkWithTypelib.Location = new System.Drawing.Point(138, 60);
            this.chkWithTypelib.Name = "chkWithTypelib";
            this.chkWithTypelib.Size = new System.Drawing.Size(80, 17);
            this.chkWithTypelib.TabIndex = 13;
            this.chkWithTypelib.Text = "with Typelib";
            this.chkWithTypelib.UseVisualStyleBackColor = true;
            // 
            // cmdUnregisterTypeLib
            // 
            this.cmdUnregisterTypeLib.AutoSize = true;
            this.cmdUnregisterTypeLib.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdUnregisterTypeLib.Location = new System.Drawing.Point(14, 72);
            this.cmdUnregisterTypeLib.Name = "cmdUnregisterTypeLib";
            this.cmdUnregisterTypeLib.Size = new System.Drawing.Size(66, 13);
            this.cmdUnregisterTypeLib.TabIndex = 12;
            this.cmdUnregisterTypeLib.TabStop = true;
            this.cmdUnregisterTypeLib.Text = "unregister";
            this.cmdUnregisterTypeLib.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cmdUnregisterTypeLib.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdUnregisterTypeLib_LinkClicked);
            // 
            // cmdRegisterTypeLib
            // 
            this.cmdRegisterTypeLib.AutoSize = true;
            this.cmdRegisterTypeLib.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdRegisterTypeLib.Location = new System.Drawing.Point(14, 48);
            this.cmdRegisterTypeLib.Name = "cmdRegisterTypeLib";
            this.cmdRegisterTypeLib.Size = new System.Drawing.Size(52, 13);
            this.cmdRegisterTypeLib.TabIndex = 11;
            this.cmdRegisterTypeLib.TabStop = true;
            this.cmdRegisterTypeLib.Text = "register";
            this.cmdRegisterTypeLib.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cmdRegisterTypeLib.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdRegisterTypeLib_LinkClicked);
            // 
            // cmdCreateTypeLib
            // 
            this.cmdCreateTypeLib.AutoSize = true;
            this.cmdCreateTypeLib.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdCreateTypeLib.Location = new System.Drawing.Point(14, 24);
            this.cmdCreateTypeLib.Name = "cmdCreateTypeLib";
            this.cmdCreateTypeLib.Size = new System.Drawing.Size(91, 13);
            this.cmdCreateTypeLib.TabIndex = 10;
            this.cmdCreateTypeLib.TabStop = true;
            this.cmdCreateTypeLib.Text = "extract typelib";
            this.cmdCreateTypeLib.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cmdCreateTypeLib.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdCreateTypeLib_LinkClicked);
            // 
            // cmdExit
            // 
            this.cmdExit.AutoSize = true;
            this.cmdExit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdExit.Location = new System.Drawing.Point(570, 210);
            this.cmdExit.Name = "cmdExit";
            this.cmdExit.Size = new System.Drawing.Size(29, 13);
            this.cmdExit.TabIndex = 11;
            this.cmdExit.TabStop = true;
            this.cmdExit.Text = "exit";
            this.cmdExit.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.cmdExit.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdExit_LinkClicked);
            // 
            // ofdFile
            // 
            this.ofdFile.Filter = "Executable files (*.exe; *.dll; *.ocx)|*.exe;*.dll;*.ocx|Type library files (*.tl" +
                "b)|*.tlb|Comreg batch execution files (*.listfile)|*.listfile|All files (*.*)|*.*" +
                "";
            this.ofdFile.Title = "Select .NET assembly or file containing one or more type libraries";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cbxRegisterOptions);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(264, 123);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(342, 54);
            this.groupBox2.TabIndex = 12;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Assembly\'s Typelib register options:";
            // 
            // cbxRegisterOptions
            // 
            this.cbxRegisterOptions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxRegisterOptions.Items.AddRange(new object[] {
            "Default",
            "CodeBase",
            "Global Assembly Cache"});
            this.cbxRegisterOptions.Location = new System.Drawing.Point(84, 24);
            this.cbxRegisterOptions.MaxDropDownItems = 3;
            this.cbxRegisterOptions.Name = "cbxRegisterOptions";
            this.cbxRegisterOptions.Size = new System.Drawing.Size(240, 21);
            this.cbxRegisterOptions.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(49, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Options: ";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusBar
            // 
            this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel1});
            this.statusBar.Location = new System.Drawing.Point(0, 238);
            this.statusBar.Name = "statusBar";
            this.statusBar.ShowItemToolTips = true;
            this.statusBar.Size = new System.Drawing.Size(626, 22);
            this.statusBar.TabIndex = 13;
            // 
            // statusLabel1
            // 
            this.statusLabel1.AutoSize = false;
            this.statusLabel1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.statusLabel1.Name = "statusLabel1";
            this.statusLabel1.Size = new System.Drawing.Size(611, 17);
            this.statusLabel1.Spring = true;
            // 
            // mainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cmdExit;
            this.ClientSize = new System.Drawing.Size(626, 260);
            this.Controls.Add(this.statusBar);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.cmdExit);
            this.Controls.Add(this.grpbxOperations);
            this.Controls.Add(this.lblOpResult);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lblFileType);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmdBrowse);
            this.Controls.Add(this.txtPathname);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "mainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Managed Registration/Unregistration of COM-aware Assemblies and COM Typelib Conta" +
                "iners";
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.grpbxOperations.ResumeLayout(false);
            this.grpbxOperations.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private string ProvideSourceFilePath()
		{
			string	theFilePath;

			// A cancelled dialog yields string.Empty, which cmdBrowse_LinkClicked treats as "no
			// file chosen".
			DialogResult	userPick = ofdFile.ShowDialog();
			if (DialogResult.OK == userPick)
				theFilePath = ofdFile.FileName;
			else
				theFilePath = string.Empty;

			return theFilePath;
		}

		/// <summary>
		/// Classifies the file and refreshes the file type label, the operations caption and the
		/// label of the first link, then always ends with UpdateCommandLinks so the enabled links
		/// match the new type.
		/// </summary>
		private void LoadInputFile(string pathname)
		{
			try
			{
				//	Identify file type:
				_InputFileType = TypeLibraryService.GetPathnameType(pathname);
				
				//	Report file type:
				switch (_InputFileType)
				{
					case TypeLibraryService.InputFileTypes.iftDotNetAssembly:
					{
						lblFileType.Text = ".NET Assembly";
						break;
					}
					case TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary:
					{
						lblFileType.Text = "Unmanaged COM Library";
						break;
					}
					case TypeLibraryService.InputFileTypes.iftTypelibContainer:
					{
						lblFileType.Text = "COM Typelib Container";
						break;
					}
					case TypeLibraryService.InputFileTypes.iftUnmanagedExecutable:
					{
						lblFileType.Text = "Unmanaged Executable";
						break;
					}
					case TypeLibraryService.InputFileTypes.iftListInputFile:
					{
						lblFileType.Text = "Batch Execution List File";
						//	Set current directory:
						int		separatorPos = pathname.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
						// LastIndexOf returns -1 for a bare file name, so the current directory is
						// left unchanged; for C:\jobs\a.listfile separatorPos is 7 and
						// targetFolder is C:\jobs.
						if (-1 < separatorPos)
						{
							string	targetFolder = pathname.Substring(0, separatorPos);
							// A path whose only separator is at index 0 gives an empty folder,
							// which is skipped.
							if ((null != targetFolder) && ("" != targetFolder))
							{
								// Makes relative paths used later by this process resolve against
								// the list file's folder; this directory change persists after
								// other files are loaded.
								System.IO.Directory.SetCurrentDirectory(targetFolder);
							}
						}
						break;
					}
					default:
					{
						lblFileType.Text = "Unrecognized file type";
						break;
					}
				}//end switch

				//	Update left hand pane caption:
				if (BaseUtilitiesModule.TypeLibraryService.InputFileTypes.iftUnknown != _InputFileType)
				{
					// Repeats the label just set, e.g. "Operations (.NET Assembly):".
					grpbxOperations.Text = "Operations (" + lblFileType.Text + "):";
				}
				else
				{
					grpbxOperations.Text = "Operations:";
				}
				//	Update "Extract Typelib" button:
				if (BaseUtilitiesModule.TypeLibraryService.InputFileTypes.iftListInputFile == _InputFileType)
				{
					// For list files the first link runs the batch instead of extracting, matching
					// the branch in cmdCreateTypeLib_LinkClicked.
					cmdCreateTypeLib.Text = "execute";
				}
				else
				{
					cmdCreateTypeLib.Text = "extract typelib";
				}
				//
				lblOpResult.Text = "File opening succeeded!";
			}
			catch (Exception)
			{
				// Any exception, from classification or from changing the directory, leaves the
				// form in the unknown state, so UpdateCommandLinks disables every operation.
				_InputFileType = TypeLibraryService.InputFileTypes.iftUnknown;
				lblFileType.Text = "Unrecognized file type";
				lblOpResult.Text = "File opening failed!";
				//
				grpbxOperations.Text = "Operations:";
				cmdCreateTypeLib.Text = "extract typelib";
			}

			// Runs after both the success and the failure path.
			UpdateCommandLinks();
		}

		/// <summary>
		/// Enables the links and options for _InputFileType; only .NET assemblies enable the
		/// register options group.
		/// </summary>
		private void UpdateCommandLinks()
		{
			switch (_InputFileType)
			{
				case TypeLibraryService.InputFileTypes.iftDotNetAssembly:
				{
					cmdCreateTypeLib.Enabled = true;
					cmdRegisterTypeLib.Enabled = true;
					cmdUnregisterTypeLib.Enabled = true;
					groupBox2.Enabled = true;
					cbxRegisterOptions.Enabled = true;
					// Reloading a file resets the checkbox to the stored context flag, dropping
					// any toggle that no register or unregister has saved.
					chkWithTypelib.Checked = _ExecContext.TlbExtraction;
					chkWithTypelib.Enabled = true;
					break;
				}
				case TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary:
				{
					cmdCreateTypeLib.Enabled = true;
					cmdRegisterTypeLib.Enabled = true;
					cmdUnregisterTypeLib.Enabled = true;
					groupBox2.Enabled = false;
					cbxRegisterOptions.Enabled = false;
					chkWithTypelib.Checked = _ExecContext.TlbExtraction;
					chkWithTypelib.Enabled = true;
					break;
				}
				case TypeLibraryService.InputFileTypes.iftTypelibContainer:
				case TypeLibraryService.InputFileTypes.iftUnmanagedExecutable:
				{
					cmdCreateTypeLib.Enabled = false;
					// A typelib container can be registered and unregistered but not extracted; an
					// unmanaged executable gets all three links disabled.
					cmdRegisterTypeLib.Enabled = (TypeLibraryService.InputFileTypes.iftTypelibContainer == _InputFileType);
					cmdUnregisterTypeLib.Enabled = (TypeLibraryService.InputFileTypes.iftTypelibContainer == _InputFileType);
					groupBox2.Enabled = false;
					cbxRegisterOptions.Enabled = false;
					chkWithTypelib.Checked = false;
					chkWithTypelib.Enabled = false;
					break;
				}
				case TypeLibraryService.InputFileTypes.iftListInputFile:
				{
					cmdCreateTypeLib.Enabled = true;
					cmdRegisterTypeLib.Enabled = false;
					cmdUnregisterTypeLib.Enabled = false;
					groupBox2.Enabled = false;
					cbxRegisterOptions.Enabled = false;
					chkWithTypelib.Checked = false;
					chkWithTypelib.Enabled = false;
					break;
				}
				// Covers iftUnknown and any other value, disabling everything.
				default:
				{
					cmdCreateTypeLib.Enabled = false;
					cmdRegisterTypeLib.Enabled = false;
					cmdUnregisterTypeLib.Enabled = false;
					groupBox2.Enabled = false;
					cbxRegisterOptions.Enabled = false;
					chkWithTypelib.Checked = false;
					chkWithTypelib.Enabled = false;
					break;
				}
			}
		}

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
		static void Main() 
		{
			//	Retrieve the command line arguments:
			string		cmdLine = TypeLibraryService.GetCommandLineArguments(Environment.CommandLine);
			
			//	Create the standard Context object (used for receiving command line flags):
			BaseUtilitiesModule.TypeLibraryService.ApplicationExecutionContext	theExecContext = 
				new BaseUtilitiesModule.TypeLibraryService.ApplicationExecutionContext(cmdLine);

			// FreeConsole detaches the process from its console when a no-console flag is given or
			// the form will be shown.
			if (theExecContext.NoConsoleFlag || theExecContext.IsWinFormContext)
			{
				//	No console window:
				TypeLibraryService.FreeConsole();
			}

            //  A -log parameter is present
            int LogLevel = theExecContext.LogLevel;
            // A negative level is clamped to 0; logging starts only above 0, and each exit path
            // below stops it only under the same condition.
            if (LogLevel < 0)
                LogLevel = 0;
            if (LogLevel > 0)
            {
                TypeLibraryService.StartLogging(LogLevel);
            }

            // In form mode the command line operation is not executed; the form takes over.
            if (theExecContext.IsWinFormContext)
            {
                mainForm theMainForm = new mainForm();
                // Assigned before Application.Run so mainForm_Load and the handlers see the
                // context.
                theMainForm.ExecContext = theExecContext;
                System.Windows.Forms.Application.Run(theMainForm);
                if (LogLevel > 0)
                {
                    TypeLibraryService.StopLogging();
                }
                return;
            }
            //	Operate on disk objects:
            TypeLibraryService.ExecuteOperation(cmdLine, theExecContext);
            // Reached only in non-form mode, after ExecuteOperation returns.
            if (LogLevel > 0)
            {
                TypeLibraryService.StopLogging();
            }
        }

        private void mainForm_Load(object sender, EventArgs e)
		{
			//	Setup UI:
			groupBox2.Enabled = false;
			cbxRegisterOptions.Enabled = false;
			// Index 0 is "Default", which cmdRegisterTypeLib maps to regDefault.
			cbxRegisterOptions.SelectedIndex = 0;
			
			//	Show useful info:
			statusBar.Items[0].Text = "Executing on .NET Runtime: [" + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion() + "]; .NET Runtime Folder: [" + System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + "]";
			// The tooltip repeats the text so it stays readable when the spring label truncates
			// it.
			statusBar.Items[0].ToolTipText = statusBar.Items[0].Text;
			
			//	Setup initial input
			chkWithTypelib.Checked = false;

			//	Check command line for file path:
			string[]	argArray = System.Environment.GetCommandLineArgs();
			// Element 0 is the executable path, so argArray[1] is the first argument, taken as the
			// file to load.
			if (1 < argArray.Length)
			{
				txtPathname.Text = argArray[1];
				//	Search and load input file:
				LoadInputFile(argArray[1]);
			}
		}

		private void cmdBrowse_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			string	targetFilePath = string.Empty;

			//	Let the user pick up the file with the CommonDialog:
			targetFilePath = ProvideSourceFilePath();
			// On cancel only the result text changes; the file type, path box and enabled links
			// from any earlier load stay as they were.
			if (string.Empty == targetFilePath)
			{
				//	User cancelled - notify:
				MessageBox.Show("Please select a valid assembly file or a valid type library file", "Notification");
				lblOpResult.Text = "File opening failed!";
				return;
			}
			txtPathname.Text = targetFilePath;
	
			//	Search and load input file:
			LoadInputFile(targetFilePath);
		}

		private void cmdExit_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Extracts a typelib for assemblies and COM libraries or runs a list file; for other types
		/// nothing happens.
		/// </summary>
		private void cmdCreateTypeLib_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The empty second argument is passed through to ExtractAssemblyTypeLib unchanged.
			if (TypeLibraryService.InputFileTypes.iftDotNetAssembly == _InputFileType)
			{
				//	Extract typelib from .NET assembly:
				if (false == TypeLibraryService.ExtractAssemblyTypeLib(txtPathname.Text, string.Empty))
				{
					//	Sulk:
					lblOpResult.Text = "COM Typelib creation failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = "COM Typelib creation succeeded!";
				}
				return;
			}
			if (TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary == _InputFileType)
			{
				//	Resource extraction from COM library:
				if (false == TypeLibraryService.ExtractUnmanagedCOMTypelib(txtPathname.Text, _ExecContext))
				{
					//	Sulk:
					lblOpResult.Text = "COM Typelib extraction failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = "COM Typelib extraction succeeded!";
				}
				return;
			}
			if (TypeLibraryService.InputFileTypes.iftListInputFile == _InputFileType)
			{
				//	Execute file:
				if (false == TypeLibraryService.ExecuteOperationBatch(txtPathname.Text))
				{
					//	Sulk:
					lblOpResult.Text = "Execution of the batch list file failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = "Execution of the batch list file succeeded!";
				}
				return;
			}
		}

		/// <summary>
		/// Registers according to _InputFileType; an unmanaged executable or unknown type falls
		/// through without any call.
		/// </summary>
		private void cmdRegisterTypeLib_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			if (TypeLibraryService.InputFileTypes.iftDotNetAssembly == _InputFileType)
			{
				//	Map options to enumeration:
				BaseUtilitiesModule.TypeLibraryService.AssemblyRegistrationTypes	regOptions;
				// Index 1 is CodeBase and 2 is Global Assembly Cache; 0, or -1 with no selection,
				// falls to regDefault.
				if (1 == cbxRegisterOptions.SelectedIndex)
				{
					regOptions = BaseUtilitiesModule.TypeLibraryService.AssemblyRegistrationTypes.regCodeBase;
				}
				else if (2 == cbxRegisterOptions.SelectedIndex)
				{
					regOptions = BaseUtilitiesModule.TypeLibraryService.AssemblyRegistrationTypes.regGAC;
				}
				else
				{
					regOptions = BaseUtilitiesModule.TypeLibraryService.AssemblyRegistrationTypes.regDefault;
				}
				// Saving the checkbox into the context keeps the choice when the next file is
				// loaded.
				_ExecContext.TlbExtraction = chkWithTypelib.Checked;
				// The enumeration is combined as flags, so index 2 with the box checked passes
				// regGAC | regWithTlb.
				if (_ExecContext.TlbExtraction)
					regOptions |= BaseUtilitiesModule.TypeLibraryService.AssemblyRegistrationTypes.regWithTlb;

                //	Register .NET assembly for COM interoperability:
                if (false == TypeLibraryService.RegisterAssemblyForCOMInterop(txtPathname.Text, regOptions))
                {
                    //	Sulk:
                    lblOpResult.Text = ".NET Assembly registration for COM Interop failed!";
                }
                else
                {
                    //	Inflate:
                    lblOpResult.Text = ".NET Assembly registration for COM Interop succeeded!";
                }
                return;
            }
			if (TypeLibraryService.InputFileTypes.iftTypelibContainer == _InputFileType)
			{
				//	Register COM typelib:
				if (false == TypeLibraryService.RegisterTypeLibrary(txtPathname.Text))
				{
					//	Sulk:
					lblOpResult.Text = "COM Typelib registration failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = "COM Typelib registration succeeded!";
				}
				return;
			}
			if (TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary == _InputFileType)
			{
				//	Registering an unmanaged COM library:
				if (false == TypeLibraryService.DllRegisterCOMLibrary(txtPathname.Text))
				{
					//	Sulk:
					lblOpResult.Text = "COM Library registration failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = "COM Library registration succeeded!";
				}
				return;
			}
		}

		/// <summary>
		/// Chooses the operation by searching lblFileType text rather than by _InputFileType, so
		/// the strings set in LoadInputFile must keep these substrings.
		/// </summary>
		private void cmdUnregisterTypeLib_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Matches only ".NET Assembly" among the labels LoadInputFile sets.
			if (-1 < lblFileType.Text.IndexOf(".NET"))
			{
				//	Unregister .NET assembly for COM interoperability:
				_ExecContext.TlbExtraction = chkWithTypelib.Checked;
				// The second argument is true only when the Global Assembly Cache option is
				// selected.
				if (false == TypeLibraryService.UnRegisterAssemblyForCOMInterop(txtPathname.Text, (2 == cbxRegisterOptions.SelectedIndex), _ExecContext.TlbExtraction))
				{
					//	Sulk:
					lblOpResult.Text = ".NET Assembly unregistration for COM Interop failed!";
				}
				else
				{
					//	Inflate:
					lblOpResult.Text = ".NET Assembly unregistration for COM Interop succeeded!";
				}
				return;
			}
			// Matches "Unmanaged COM Library" and "COM Typelib Container"; "Unmanaged Executable"
			// and "Unrecognized file type" contain no "COM", so no call is made.
			if (-1 < lblFileType.Text.IndexOf("COM"))
			{
				// Within the COM matches, "Unmanaged" separates the library from the typelib
				// container.
				if (-1 < lblFileType.Text.IndexOf("Unmanaged"))
				{
					//	Unregistering an unmanaged COM library:
					if (false == TypeLibraryService.DllUnRegisterCOMLibrary(txtPathname.Text))
					{
						//	Sulk:
						lblOpResult.Text = "COM Library unregistration failed!";
					}
					else
					{
						//	Inflate:
						lblOpResult.Text = "COM Library unregistration succeeded!";
					}
					return;
				}
				else
				{
					//	Unregister typelib:
					if (false == TypeLibraryService.UnRegisterTypeLibrary(txtPathname.Text))
					{
						//	Sulk:
						lblOpResult.Text = "COM Typelib unregistration failed!";
					}
					else
					{
						//	Inflate:
						lblOpResult.Text = "COM Typelib unregistration succeeded!";
					}
					return;
				}
			}
		}
//	public properties:
		public void InitializeExecContext(string cmdLine)
		{
			// Builds the context from a command line string, as an alternative to assigning it
			// through ExecContext.
			_ExecContext = new BaseUtilitiesModule.TypeLibraryService.ApplicationExecutionContext(cmdLine);
		}
		/// <summary>
		/// Main uses the setter to hand its context to the form before running it.
		/// </summary>
		public BaseUtilitiesModule.TypeLibraryService.ApplicationExecutionContext ExecContext
		{
			get { return _ExecContext; }
			set { _ExecContext = value; }
		}
	}//end class mainForm
}//end namespace FENRILIA.Dev.Tools.ComReg
