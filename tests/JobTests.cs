/*
 * Drives the add-in through the DevEnv Host: each test writes project files and a solution into
 * its own temporary folder, sets the DeleteAllFiles option in the registry, then runs a command
 * through Host.Main or through a Host's Setup, Open, Select and Options. The checks are on which
 * files remain and on the console text, since the Host writes the build pane and status bar there.
 * The registry under HKEY_LOCAL_MACHINE is shared by all tests, so most tests call Store first.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevEnv;
using EnvDTE;
using Microsoft.Win32;
using Rennofen.VSAddIns.ProjectCleaner;
using Xunit;

namespace ProjectCleaner.Tests {
	// Each job runs from its start: stubs/DevEnv writes the registration, connects the add-in and
	// runs the command on a solution written to a temporary folder.
	public class JobTests {
		/// <summary>
		/// Full command names are the add-in's ProgID, a dot and the command name, as the Host's
		/// AddNamedCommand builds them.
		/// </summary>
		const string CleanProject = "ProjectCleaner.Connect.CleanProject", CleanSolution = "ProjectCleaner.Connect.CleanSolution";
		const string OptionsKey = Host.AddInsKey + "\\ProjectCleaner.Connect\\Options";
		/// <summary>
		/// A new GUID folder for each test, so tests do not see each other's files.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		/// <summary>
		/// The path is relative to dir, and parent folders are made first. An empty file is enough,
		/// as the checks look only at whether files exist.
		/// </summary>
		string Write(string path, string text = "") {
			path = Path.Combine(dir, path);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// The project name is the file name without its extension, and the path gets backslashes,
		/// which Open turns back into the local separator. For example, "App/App.csproj" gives App
		/// and App\App.csproj.
		/// </summary>
		string Solution(params string[] projects) {
			string sln = "";
			foreach(string p in projects) {
				sln += "Project(\"{00000000-0000-0000-0000-000000000000}\") = \"" + Path.GetFileNameWithoutExtension(p)
					+ "\", \"" + p.Replace('/', '\\') + "\", \"{" + Guid.NewGuid() + "}\"\nEndProject\n";
			}
			return Write("Sol.sln", sln);
		}

		// A C# application with documentation, a copy-local and a GAC reference, and files in bin and obj.
		void App() {
			// There is no Configuration element, so the Host uses Debug and an intermediate path
			// of obj\Debug\. Json has Private True, so it is copy-local; System is not.
			Write("App/App.csproj", "<Project><PropertyGroup><AssemblyName>App</AssemblyName><OutputType>Exe</OutputType>"
				+ "<OutputPath>bin\\Debug\\</OutputPath><DocumentationFile>bin\\Debug\\App.xml</DocumentationFile></PropertyGroup>"
				+ "<ItemGroup><Compile Include=\"" + Path.Combine(dir, "App/Program.cs") + "\" />"
				+ "<Reference Include=\"Json, Version=1.0.0.0\"><Private>True</Private></Reference><Reference Include=\"System\" /></ItemGroup></Project>");
			// System.dll and notes.txt are neither outputs nor copy-local references, so the clean
			// test expects them to stay.
			foreach(string f in new[] { "Program.cs", "bin/Debug/App.exe", "bin/Debug/App.pdb", "bin/Debug/App.xml", "bin/Debug/Json.dll",
					"bin/Debug/Json.pdb", "bin/Debug/System.dll", "bin/Debug/notes.txt", "obj/Debug/App.exe", "obj/Debug/App.pdb" }) {
				Write("App/" + f);
			}
		}

		bool Exists(string path) {
			return File.Exists(Path.Combine(dir, path)) || Directory.Exists(Path.Combine(dir, path));
		}

		/// <summary>
		/// Null removes the value, so the add-in sees nothing stored.
		/// </summary>
		static void Store(object deleteAllFiles) {
			RegistryKey key = Registry.LocalMachine.CreateSubKey(OptionsKey);
			if(deleteAllFiles == null) key.DeleteValue("DeleteAllFiles", false); else key.SetValue("DeleteAllFiles", deleteAllFiles);
			key.Close();
		}

		/// <summary>
		/// Console.Out is restored in finally, so a failing action does not leave later output
		/// captured.
		/// </summary>
		static string Capture(Action action) {
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try { action(); } finally { Console.SetOut(console); }
			return output.ToString();
		}

		/// <summary>
		/// Host.Main's exit code must be 0.
		/// </summary>
		static string Run(params string[] args) {
			return Capture(() => Assert.Equal(0, Host.Main(args)));
		}

		[Fact]
		public void UISetupAddsBothCommandsOnceAtPosition3AndEnablesThem() {
			// Setup runs twice, to check that a second UI setup adds no duplicate buttons.
			// Position 3 is AddControl inserting at index min(3 - 1, 2) = 2.
			Host host = new Host();
			Capture(host.Setup);
			Capture(host.Setup);
			Assert.Equal(new[] { "Build", "Rebuild", CleanProject }, host.Bars["Project"]);
			Assert.Equal(new[] { "Build Solution", "Rebuild Solution", CleanSolution }, host.Bars["Solution"]);
			foreach(string name in new[] { CleanProject, CleanSolution }) {
				vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
				object text = null;
				((IDTCommandTarget)host.Commands[name].Object).QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				Assert.Equal(vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, status);
			}
		}

		[Fact]
		public void CleanProjectDeletesOutputGroupsAndCopyLocalReferences() {
			Store(null);
			App();
			string output = Run(Solution("App/App.csproj"), CleanProject, "App");
			foreach(string f in new[] { "bin/Debug/App.exe", "bin/Debug/App.pdb", "bin/Debug/App.xml", "bin/Debug/Json.dll",
					"bin/Debug/Json.pdb", "obj/Debug/App.exe", "obj/Debug/App.pdb" }) {
				Assert.False(Exists("App/" + f), f);
			}
			foreach(string f in new[] { "Program.cs", "bin/Debug/System.dll", "bin/Debug/notes.txt" }) {
				Assert.True(Exists("App/" + f), f);
			}
			Assert.Contains("Cleaning Output Files for Project: App\n", output);
			Assert.EndsWith("----- Clean Done -------\nStatus bar: Clean Succeeded\n", output);
		}

		[Fact]
		public void CleanProjectWithDeleteAllFilesDeletesTheFoldersAndPassesOverMissingOnes() {
			Store(true);
			App();
			// Empty has no files on disk, so its clean finds nothing to delete.
			Write("Empty/Empty.csproj", "<Project><PropertyGroup><AssemblyName>Empty</AssemblyName><OutputPath>bin\\</OutputPath></PropertyGroup></Project>");
			string sln = Solution("App/App.csproj", "Empty/Empty.csproj");
			Run(sln, CleanProject, "App");
			Assert.False(Exists("App/bin/Debug"));
			Assert.False(Exists("App/obj/Debug"));
			Assert.True(Exists("App/Program.cs"));
			Assert.Contains("Project: Empty\n\n----- Clean Done", Run(sln, CleanProject, "Empty"));
		}

		[Fact]
		public void CleanSolutionCleansCSharpAndVBProjectsPastAnError() {
			Store(null);
			App();
			// Broken has no OutputPath, so its Properties.Item("OutputPath") throws
			// ArgumentException. The test expects the clean to go on to App.
			Write("Broken/Broken.csproj", "<Project><PropertyGroup><AssemblyName>Broken</AssemblyName></PropertyGroup></Project>");
			Write("Lib/Lib.vbproj", "<Project><PropertyGroup><AssemblyName>Lib</AssemblyName><OutputType>Library</OutputType>"
				+ "<OutputPath>bin\\</OutputPath></PropertyGroup></Project>");
			Write("Lib/bin/Lib.dll");
			// A .vcxproj joins neither the C# nor the VB collection.
			Write("Native/Native.vcxproj", "<Project />");
			Write("Native/Native.exe");
			string output = Run(Solution("Broken/Broken.csproj", "App/App.csproj", "Lib/Lib.vbproj", "Native/Native.vcxproj"), CleanSolution);
			Assert.False(Exists("App/bin/Debug/App.exe"));
			Assert.False(Exists("Lib/bin/Lib.dll"));
			Assert.True(Exists("Native/Native.exe"));
			Assert.Contains("Cleaning C++ projects is not supported", output);
			// Broken comes first in solution order, so its error appears before App's clean.
			Assert.Matches("Project: Broken\n.+\nCleaning Output Files for Project: App\n", output);
		}

		[Fact]
		public void OptionsPageShowsTheStoredValueAndOnlyOKStoresIt() {
			Store(null);
			Host host = new Host();
			Capture(host.Setup);
			// Toggles the check box, then clicks OK or Cancel, and returns the state that the page
			// showed when it opened.
			Func<bool, object> dialog = ok => {
				Form form = host.Options();
				form.Show();
				CheckBox box = form.Controls.OfType<ProjectCleanerOptions>().Single().Controls.OfType<CheckBox>().Single();
				bool shown = box.Checked;
				box.Checked = !shown;
				form.Controls.OfType<Button>().Single(b => b.Text == (ok ? "OK" : "Cancel")).PerformClick();
				return shown;
			};
			// OK stores true, so the following clean is expected to delete the whole bin\Debug
			// folder.
			Assert.Equal(false, dialog(true));
			App();
			// No project name, so Select(null) takes the first project.
			Run(Solution("App/App.csproj"), CleanProject);
			Assert.False(Exists("App/bin/Debug"));
			// Cancel is expected to leave the stored value as "True".
			Assert.Equal(true, dialog(false));
			Assert.Equal("True", Registry.LocalMachine.OpenSubKey(OptionsKey).GetValue("DeleteAllFiles"));
		}

		[Fact]
		public void ExecAndQueryStatusActOnlyOnTheirOwnCases() {
			Store(null);
			App();
			Host host = new Host();
			Capture(host.Setup);
			host.Open(Solution("App/App.csproj"));
			host.Select(null);
			IDTCommandTarget target = (IDTCommandTarget)host.Commands[CleanProject].Object;
			object varIn = null, varOut = null;
			bool handled = true;
			// PromptUser rather than DoDefault: the command must not run, and handled must come
			// back false.
			target.Exec(CleanProject, vsCommandExecOption.vsCommandExecOptionPromptUser, ref varIn, ref varOut, ref handled);
			Assert.False(handled);
			Assert.True(Exists("App/bin/Debug/App.exe"));
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			// Asking for the name text is expected to give Unsupported.
			target.QueryStatus(CleanProject, vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref status, ref varOut);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, status);
		}
	}
}
