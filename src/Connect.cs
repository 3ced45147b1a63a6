using System;
using EnvDTE;
using Extensibility;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.CommandBars;
using System.Collections;
using VSLangProj;
using Microsoft.Win32;
using System.Drawing;
using System.ComponentModel;

namespace Rennofen.VSAddIns.ProjectCleaner {
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("A09C1589-94CF-44FC-BBC6-7EEED5737E9D"), ProgId("ProjectCleaner.Connect")]
	public class Connect : IDTExtensibility2, IDTCommandTarget {
		/// <summary>
		/// Must equal the ProgId plus a dot, because the host reports command names as
		/// "ProgId.Name"; QueryStatus and Exec compare against this full form.
		/// </summary>
		const string cmdPrefix = "ProjectCleaner.Connect.";
		private _DTE applicationObject;
		private AddIn addInInstance;

		/// <summary>Implements the constructor for the Add-in object.</summary>
		public Connect() {}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, 
								 object addInInst, ref Array custom) {
			applicationObject = (_DTE)application;
			addInInstance = (AddIn)addInInst;
			// Commands and their buttons are created only during UI setup, not on every load, so
			// the host keeps them between sessions.
			if(connectMode == ext_ConnectMode.ext_cm_UISetup) {
				CommandBars cmdBars = (CommandBars)applicationObject.CommandBars;
				try {
					Command cmd = CreateNamedCommand("CleanProject", "Clean Project","Cleans Project Outputs");
					CommandBar projBar = 
						cmdBars["Project"];
					// Inserts each button at position 3 of the project and solution context menus.
					cmd.AddControl(projBar, 3);
					cmd = CreateNamedCommand("CleanSolution", "Clean Solution", "Cleans Solution Outputs");
					CommandBar solBar =
						cmdBars["Solution"];
					cmd.AddControl(solBar, 3);
				} catch(Exception e) {					
					MessageBox.Show(e.Message);
				}
			}
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom) { }

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnAddInsUpdate(ref Array custom) { }

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom) { }

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom) { }

		public void QueryStatus(string commandName, 
								vsCommandStatusTextWanted neededText, 
								ref vsCommandStatus status, 
								ref object commandText) {
			// Status is set only when no text is requested; other queries leave it unchanged.
			if(neededText==vsCommandStatusTextWanted.vsCommandStatusTextWantedNone) {
				if(commandName == cmdPrefix + "CleanProject") {
					status = vsCommandStatus.vsCommandStatusEnabled|vsCommandStatus.vsCommandStatusSupported;
				} else if(commandName == cmdPrefix + "CleanSolution") {
					status = vsCommandStatus.vsCommandStatusEnabled|vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		public void Exec(string commandName, 
			vsCommandExecOption executeOption, 
			ref object varIn, 
			ref object varOut, ref bool handled) {
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault) {
				// A new instance per command re-reads the option from the registry, so a change
				// made on the options page applies to the next clean without reloading.
				ProjectCleanerImpl clean = new ProjectCleanerImpl(applicationObject);
				if(commandName == cmdPrefix + "CleanProject") {
					handled = true;
					clean.CleanProject();
				} else if(commandName == cmdPrefix + "CleanSolution") {
					handled = true;
					clean.CleanSolution();
				}
			}
		}

		private Command CreateNamedCommand(string name, string buttonText, string tooltipText) {
			Command cmd = null;
			Commands cmds = applicationObject.Commands;
			// see if the command already exists
			try {
				// attempt to retrieve it
				cmd = cmds.Item(cmdPrefix + name, -1);
			} catch(Exception) {
				// the command doesn't exist
				cmd = null;
			}
			// delete the command if it already 
			// exists; such at when we're running
			// under the debugger
			if(cmd != null) {
				cmd.Delete();
				cmd = null;
			}

			// create it
			if(cmd == null) {
				// An empty context list means no extra UI contexts are given for the command.
				object[] contextGUIDS = new object [] {};
				cmd = cmds.AddNamedCommand(addInInstance, name, 
					buttonText,tooltipText, false, 1, 
					ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled);
			}
			return cmd;
		}
	}

	/// <summary>
	/// Cleans one project at a time, keeping that project and its active configuration in fields
	/// for the path helpers.
	/// </summary>
	class ProjectCleanerImpl {
		private _DTE _appObject;
		private Project _project;
		private Configuration _config;
		private bool _deleteAllFiles;

		protected _DTE AppObject {
			get { return _appObject; }
		}
		protected Project Project {
			get { return _project; }
		}
		private Configuration Configuration {
			get { return _config; }
		}
		private bool DeleteAllFiles {
			get { return _deleteAllFiles; }
		}
				
		public ProjectCleanerImpl(_DTE ao) {
			Settings st = new Settings();
			_deleteAllFiles = st.DeleteAllFiles;
			_appObject = ao;
		}

		// clean the entire solution
		public void CleanSolution() {
			OutputWindowPane owp = GetOutputWndPane();
			try {
				Solution sol = AppObject.Solution;
				owp.Clear();
				owp.Activate();
				owp.OutputString("----- Clean started: " + sol.FullName + "-------\n");
				owp.OutputString("**** Cleaning C++ projects is not supported yet ****\n");
				// clean all c# projects
				Projects projs = (Projects)AppObject.GetObject("CSharpProjects");
				// EnvDTE collections are 1-based, hence 1..Count.
				for(int i=1;i<=projs.Count;i++) {
					// Errors for a single project are caught and printed inside
					// InternalCleanProject, so the remaining projects are still cleaned.
					InternalCleanProject(projs.Item(i));
				}
				// clean all vb projects
				projs = (Projects)AppObject.GetObject("VBProjects");
				for(int i=1;i<=projs.Count;i++) {
					InternalCleanProject(projs.Item(i));
				}
				
				// Shown even when some projects printed errors, since those never reach this
				// catch.
				AppObject.StatusBar.Text = "Clean Succeeded";
				owp.OutputString("----- Clean Done -------\n");
			} catch(Exception e) {
				owp.OutputString(e.Message+"\n");
			}
		}

		// clean the selected project
		public void CleanProject() {
			OutputWindowPane owp = GetOutputWndPane();
			owp.Clear();
			owp.Activate();
			owp.OutputString("----- Clean started: " + 
				AppObject.Solution.FullName + " -------\n\n");
			InternalCleanProject(GetSelectedProject());
			owp.OutputString("\n----- Clean Done -------\n");
			AppObject.StatusBar.Text="Clean Succeeded";
		}

		private void InternalCleanProject(Project proj) {
			OutputWindowPane owp = GetOutputWndPane();
			try {
				// GetProjectOutputPath, GetProjectIntermediatePath and GetFullDirPath read these
				// fields, so they are valid only during this call. The finally block clears them
				// so no project's settings carry over to the next one.
				_project = proj;
				_config = Project.ConfigurationManager.ActiveConfiguration;
				owp.OutputString("Cleaning Output Files for Project: " + 
					Project.Name + "\n");
				if(DeleteAllFiles) {
					// DeleteDirectory ignores every failure, so a missing or locked folder is
					// skipped silently and may be left partly deleted.
					DeleteDirectory(GetProjectIntermediatePath());
					DeleteDirectory(GetProjectOutputPath());
				} else {
					DeleteProjectOutputs();
				}
			} catch(Exception e) {
				owp.OutputString(e.Message + "\n");
			} finally {
				_project = null;
				_config = null;
			}
		}

		// removes the project output
		private void DeleteProjectOutputs() {
			OutputGroups groups = Configuration.OutputGroups;
			ArrayList OutputPatterns = new ArrayList();
			// Only groups whose canonical name matches one of these exactly are deleted; any other
			// group is left alone.
			OutputPatterns.Add("Documentation");
			OutputPatterns.Add("Built");
			OutputPatterns.Add("LocalizedResourceDlls");
			OutputPatterns.Add("Symbols");
			for(int i=1;i<=groups.Count;i++) {
				OutputGroup group = groups.Item(i);
				if(OutputPatterns.IndexOf(group.CanonicalName) != -1) {
					DeleteFilesInGroup(group);
				}
			}
			// delete copied local references as well
			VSProject vsproj = (VSProject)Project.Object;
			References refs = vsproj.References;
			for(int i=1;i<=refs.Count;i++) {
				Reference r = refs.Item(i);
				if(r.CopyLocal) {
					DeleteReferenceCopy(r);
				}
			}
		}

		private Project GetSelectedProject() {
			SelectedItems items = AppObject.SelectedItems;
			return items.Item(1).Project;
		}

		// utility method to get the output window pane
		private OutputWindowPane GetOutputWndPane() {
			Window window = AppObject.Windows.Item(Constants.vsWindowKindOutput);
			window.Activate();
			return ((OutputWindow)window.Object).OutputWindowPanes.Item("Build");
		}

		// removes all the files listed on a given output group
		private void DeleteFilesInGroup(OutputGroup group) {
			if(group.FileCount==0) return;
			string OutputPath = GetProjectOutputPath();
			string IntermediatePath =GetProjectIntermediatePath();
			// A relative name is tried under both the output and the intermediate folder.
			// File.Delete does not throw for a file that does not exist.
			foreach(string fileName in (Array)group.FileNames) {
				if(Path.IsPathRooted(fileName)) {
					File.Delete(fileName);
				} else {
					File.Delete(Path.Combine(OutputPath, fileName));
					File.Delete(Path.Combine(IntermediatePath, fileName));
				}
			}
		}

		private void DeleteReferenceCopy(Reference r) {
			// The copy is taken to be named after the reference. For example, "System.Xml" removes
			// System.Xml.dll and System.Xml.pdb from the output folder.
			string f = Path.Combine(GetProjectOutputPath(), r.Name);
			File.Delete(f + ".dll");
			File.Delete(f + ".pdb");
		}

		private string GetProjectOutputPath() {
			string path = (string)Configuration.Properties.Item("OutputPath").Value;
			return GetFullDirPath(path);
		}

		private string GetProjectIntermediatePath() {
			string path = (string)Configuration.Properties.Item("IntermediatePath").Value;
			return GetFullDirPath(path);
		}

		/// <summary>
		/// A relative path is resolved against the project file's folder. For example, "bin\Debug\"
		/// with C:\src\App\App.csproj gives C:\src\App\bin\Debug\.
		/// </summary>
		private string GetFullDirPath(string path) {
			if(!Path.IsPathRooted(path)) {
				string proj = Path.GetFullPath(Project.FileName);
				path = Path.Combine(Path.GetDirectoryName(proj), path);
			}
			return path;
		}

		private void DeleteDirectory(string path) {
			try {
				DirectoryInfo dir = new DirectoryInfo(path);
				dir.Delete(true);
			} catch(Exception) {
				// ignore
			}
		}
	}
	[GuidAttribute("5F33CEAC-5E09-4005-9056-CA2B7CA51F51"), ProgId("ProjectCleaner.ProjectCleanerOptions")]
	public class ProjectCleanerOptions : UserControl, IDTToolsOptionsPage {
		EnvDTE.DTE _dteObject;
		public DTE DTEObject { 
			get { return _dteObject; }
			set { _dteObject = value; }
		}
		private Label label1;
		private GroupBox groupBox1;
		private CheckBox deleteAllFilesButton;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private Container components = null;

		public ProjectCleanerOptions() {
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		public void GetProperties(ref object propsObj) {
			// No automation properties are exposed for this page.
			propsObj = null;
		}

		public void OnAfterCreated(EnvDTE.DTE dteObject) {
			try {
				DTEObject = dteObject;
				Settings st = new Settings();
				// The box shows the stored value when the page is created, and only OnOK writes it
				// back, so Cancel discards the change.
				deleteAllFilesButton.Checked = st.DeleteAllFiles;
			} catch(Exception e) {
				MessageBox.Show(e.Message);
			}
		}

		public void OnCancel() {
			// Nothing to do
		}

		public void OnHelp() {
			// Nothing to do
		}

		public void OnOK() {
			
			try {
				Settings st = new Settings();
				st.DeleteAllFiles = deleteAllFilesButton.Checked;
			} catch(Exception e) {
				MessageBox.Show(e.Message);
			}
		}

		private void InitializeComponent()
		{
			this.deleteAllFilesButton = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.SuspendLayout();
			// 
			// deleteAllFilesButton
			// 
			this.deleteAllFilesButton.Location = new System.Drawing.Point(24, 31);
			this.deleteAllFilesButton.Name = "deleteAllFilesButton";
			this.deleteAllFilesButton.Size = new System.Drawing.Size(240, 16);
			this.deleteAllFilesButton.TabIndex = 0;
			this.deleteAllFilesButton.Text = "Erase all files in project\'s output folders"; 
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(128, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "ProjectCleaner Options";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
			this.groupBox1.Location = new System.Drawing.Point(125, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(236, 8);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			// 
			// ProjectCleanerOptions
			// 
			this.Controls.AddRange(new Control[] {
														  this.groupBox1,
														  this.label1,
														  this.deleteAllFilesButton});
			this.Name = "ProjectCleanerOptions";
			this.Size = new Size(368, 240);
			this.ResumeLayout(false);
		}
	}

	class Settings {
		#region Constants
		/// <summary>
		/// Under HKEY_LOCAL_MACHINE, so writing needs rights to that hive. SetValue creates the key
		/// when it does not exist yet.
		/// </summary>
		const string OptionsRegKey = "SOFTWARE\\Microsoft\\VisualStudio\\7.0\\AddIns\\ProjectCleaner.Connect\\Options";
		public const string DeleteAllFilesOption = "DeleteAllFiles";
		#endregion

		#region Properties
		public bool DeleteAllFiles {
			get { return (bool)GetValue(DeleteAllFilesOption, false, typeof(bool)); }
			set { SetValue(DeleteAllFilesOption, value); }
		}
		#endregion

		#region Public Methods
		public object GetValue(string optionName, object defaultValue, Type t) {
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(OptionsRegKey);			
			if(regKey == null) {
				// A missing key yields the default, so DeleteAllFiles reads false.
				return Convert.ChangeType(defaultValue, t);
			}
			object value = regKey.GetValue(optionName, defaultValue);
			regKey.Close();
			// A bool is stored through its string form, so true is written as "True" and parsed
			// back into a bool here.
			return Convert.ChangeType(value, t);
		}
		public void SetValue(string optionName, object value) {
			RegistryKey regKey = 
				Registry.LocalMachine.CreateSubKey(OptionsRegKey);			
			regKey.SetValue(optionName, value);
			regKey.Close();
		}
		#endregion
	}
}
