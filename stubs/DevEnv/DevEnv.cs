// A plain stand-in for Visual Studio (devenv), the host that loads the add-in. It is not Visual
// Studio: it does the host's part for the add-in's jobs and no more. It writes the add-in's
// registration, connects each registered add-in for UI setup, opens a solution from the files on
// disk, and runs a command or the Tools > Options dialog. The automation objects answer only the
// members that the add-in calls, through one RealProxy.
//   mono DevEnv.exe <solution.sln> <command> [<project name>]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.Win32;
using VSLangProj;

namespace DevEnv {
	public class Host {
		public const string AddInsKey = "SOFTWARE\\Microsoft\\VisualStudio\\7.0\\AddIns";
		public readonly DTE Dte;
		// Each context menu's buttons, in order, by command name; the host's own come first.
		public readonly Dictionary<string, List<string>> Bars = new Dictionary<string, List<string>> {
			{ "Project", new List<string> { "Build", "Rebuild" } },
			{ "Solution", new List<string> { "Build Solution", "Rebuild Solution" } } };
		// The named commands by full name, each with the add-in that made it.
		public readonly Dictionary<string, AddIn> Commands = new Dictionary<string, AddIn>();
		readonly Dictionary<string, string> captions = new Dictionary<string, string>();
		readonly List<Project> csharp = new List<Project>(), vb = new List<Project>(), all = new List<Project>();
		string solution;
		Project selected;

		public static int Main(string[] args) {
			Host host = new Host();
			host.Setup();
			host.Open(args[0]);
			host.Select(args.Length > 2 ? args[2] : null);
			return host.Run(args[1]);
		}

		public Host() {
			Func<object[], object> nop = a => null;
			OutputWindowPane build = Make<OutputWindowPane>("Clear", nop, "Activate", nop,
				"OutputString", F(a => { Console.Write(a[0]); return null; }));
			Window output = Make<Window>("Activate", nop, "Object",
				Make<OutputWindow>("OutputWindowPanes", Make<OutputWindowPanes>("Item", F(a => build))));
			Dte = Make<DTE>(
				"CommandBars", Make<CommandBars>("Item", F(a => Make<CommandBar>("Name", a[0]))),
				"Commands", Make<Commands>("Item", F(a => Command((string)a[0])), "AddNamedCommand", F(a => {
					string name = ((AddIn)a[0]).ProgID + "." + a[1];
					Commands[name] = (AddIn)a[0];
					captions[name] = (string)a[2];
					return Command(name);
				})),
				"Solution", F(a => Make<Solution>("FullName", solution)),
				"GetObject", F(a => Collection<Projects>((string)a[0] == "CSharpProjects" ? csharp
					: (string)a[0] == "VBProjects" ? vb : throw new ArgumentException())),
				"SelectedItems", F(a => Collection<SelectedItems>(new[] { Make<SelectedItem>("Project", selected) })),
				"Windows", Make<Windows>("Item", F(a => output)),
				"StatusBar", Make<EnvDTE.StatusBar>("set_Text", F(a => { Console.WriteLine("Status bar: " + a[0]); return null; })));
		}

		// Writes the registration as the add-in's setup would, then connects each add-in that
		// asks for its commands to be made (CommandPreload) for UI setup.
		public void Setup() {
			RegistryKey key = null;
			foreach(string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProjectCleaner.reg"))) {
				if(line.StartsWith("[HKEY_LOCAL_MACHINE\\")) {
					key = Registry.LocalMachine.CreateSubKey(line.Substring(20, line.Length - 21));
				} else if(line.StartsWith("\"")) {
					int eq = line.IndexOf("\"=");
					string value = line.Substring(eq + 2);
					key.SetValue(line.Substring(1, eq - 1), value.StartsWith("dword:")
						? (object)Convert.ToInt32(value.Substring(6), 16) : value.Trim('"'));
				}
			}
			RegistryKey addIns = Registry.LocalMachine.OpenSubKey(AddInsKey);
			foreach(string progId in addIns.GetSubKeyNames()) {
				if(Convert.ToInt32(addIns.OpenSubKey(progId).GetValue("CommandPreload", 0)) != 1) continue;
				object obj = Create(progId);
				Array custom = new object[0];
				((IDTExtensibility2)obj).OnConnection(Dte, ext_ConnectMode.ext_cm_UISetup,
					Make<AddIn>("ProgID", obj.GetType().GetCustomAttribute<ProgIdAttribute>().Value, "Object", obj), ref custom);
			}
			foreach(KeyValuePair<string, List<string>> bar in Bars) {
				for(int i = 0; i < bar.Value.Count; i++) {
					string name = bar.Value[i];
					Console.WriteLine(bar.Key + " menu, position " + (i + 1) + ": " + (captions.ContainsKey(name) ? captions[name] : name));
				}
			}
		}

		// The .sln's Project lines name the projects; the C# and VB ones make up their collections.
		public void Open(string sln) {
			solution = Path.GetFullPath(sln);
			string pattern = "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"";
			foreach(Match m in Regex.Matches(File.ReadAllText(sln), pattern, RegexOptions.Multiline)) {
				string file = Path.Combine(Path.GetDirectoryName(solution), m.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar));
				if(!File.Exists(file)) continue;
				Project proj = OpenProject(m.Groups[1].Value, file);
				all.Add(proj);
				if(file.EndsWith(".csproj")) csharp.Add(proj);
				if(file.EndsWith(".vbproj")) vb.Add(proj);
			}
		}

		public void Select(string name) {
			selected = name == null ? all[0] : all.First(p => p.Name == name);
		}

		public int Run(string name) {
			if(name == "Tools.Options") {
				Application.Run(Options());
				return 0;
			}
			if(!Commands.ContainsKey(name)) {
				Console.WriteLine("Command \"" + name + "\" is not valid.");
				return 1;
			}
			IDTCommandTarget target = (IDTCommandTarget)Commands[name].Object;
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null, varIn = null, varOut = null;
			bool handled = false;
			target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			if((status & vsCommandStatus.vsCommandStatusEnabled) != 0) {
				target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			}
			return 0;
		}

		// The Options dialog: each page registered as Options\<category>\<page> under an add-in's key.
		public Form Options() {
			Form form = new Form { Text = "Options", Width = 400, Height = 320 };
			Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
			Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
			RegistryKey addIns = Registry.LocalMachine.OpenSubKey(AddInsKey);
			foreach(string progId in addIns.GetSubKeyNames()) {
				RegistryKey options = addIns.OpenSubKey(progId + "\\Options");
				if(options == null) continue;
				foreach(string category in options.GetSubKeyNames()) {
					RegistryKey pages = options.OpenSubKey(category);
					foreach(string name in pages.GetSubKeyNames()) {
						IDTToolsOptionsPage page = (IDTToolsOptionsPage)Create((string)pages.OpenSubKey(name).GetValue("Control"));
						((Control)page).Dock = DockStyle.Fill;
						form.Controls.Add((Control)page);
						page.OnAfterCreated(Dte);
						ok.Click += (s, e) => page.OnOK();
						cancel.Click += (s, e) => page.OnCancel();
					}
				}
			}
			ok.Click += (s, e) => form.Close();
			cancel.Click += (s, e) => form.Close();
			form.Controls.Add(ok);
			form.Controls.Add(cancel);
			return form;
		}

		Command Command(string name) {
			if(!Commands.ContainsKey(name)) throw new ArgumentException();
			return Make<Command>("Name", name,
				"Delete", F(a => {
					Commands.Remove(name);
					foreach(List<string> bar in Bars.Values) bar.Remove(name);
					return null;
				}),
				"AddControl", F(a => {
					List<string> bar = Bars[((CommandBar)a[0]).Name];
					bar.Insert(Math.Min((int)a[1] - 1, bar.Count), name);
					return null;
				}));
		}

		// A project as its MSBuild file describes it, for the active configuration.
		static Project OpenProject(string name, string file) {
			XElement root = XDocument.Load(file).Root;
			Func<string, IEnumerable<XElement>> named = n => root.Descendants().Where(e => e.Name.LocalName == n);
			string config = named("Configuration").Select(e => e.Value).FirstOrDefault() ?? "Debug";
			Func<string, string> prop = n => named(n).Where(e => {
				XAttribute condition = e.Parent.Attribute("Condition");
				return condition == null || condition.Value.Contains("'" + config + "|");
			}).Select(e => e.Value).LastOrDefault();
			Dictionary<string, object> properties = new Dictionary<string, object>();
			string outputPath = prop("OutputPath");
			if(outputPath != null) properties["OutputPath"] = outputPath;
			properties["IntermediatePath"] = prop("IntermediateOutputPath") ?? "obj\\" + config + "\\";
			string assembly = prop("AssemblyName"), documentation = prop("DocumentationFile");
			object[] groups = {
				Group("Built", assembly + (prop("OutputType") == "Library" ? ".dll" : ".exe")),
				Group("Symbols", assembly + ".pdb"),
				Group("Documentation", documentation == null ? new string[0] : new[] { Path.GetFileName(documentation) }),
				Group("SourceFiles", named("Compile").Select(e => e.Attribute("Include").Value).ToArray()) };
			object[] references = named("Reference").Select(e => Make<Reference>(
				"Name", e.Attribute("Include").Value.Split(',')[0].Trim(),
				"CopyLocal", e.Elements().Any(p => p.Name.LocalName == "Private" && p.Value.Equals("true", StringComparison.OrdinalIgnoreCase)))).ToArray();
			Configuration active = Make<Configuration>("OutputGroups", Collection<OutputGroups>(groups),
				"Properties", Make<Properties>("Item", F(a => {
					if(!properties.ContainsKey((string)a[0])) throw new ArgumentException();
					return Make<Property>("Value", properties[(string)a[0]]);
				})));
			return Make<Project>("Name", name, "FileName", file,
				"ConfigurationManager", Make<ConfigurationManager>("ActiveConfiguration", active),
				"Object", Make<VSProject>("References", Collection<References>(references)));
		}

		static OutputGroup Group(string canonicalName, params string[] files) {
			return Make<OutputGroup>("CanonicalName", canonicalName, "FileCount", files.Length, "FileNames", files);
		}

		// Creates the class whose ProgId attribute is the given one, from the assemblies beside the host.
		// ProgIds, like registry key names, are compared without case.
		static object Create(string progId) {
			foreach(string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) {
				Type[] types;
				try { types = Assembly.LoadFrom(dll).GetExportedTypes(); } catch(Exception) { continue; }
				foreach(Type t in types) {
					ProgIdAttribute id = t.GetCustomAttribute<ProgIdAttribute>();
					if(id != null && string.Equals(id.Value, progId, StringComparison.OrdinalIgnoreCase)) return Activator.CreateInstance(t);
				}
			}
			throw new TypeLoadException("No class has the ProgId " + progId);
		}

		// EnvDTE collections are 1-based.
		static T Collection<T>(IList items) {
			return Make<T>("Count", items.Count, "Item", F(a => items[Convert.ToInt32(a[0]) - 1]));
		}

		static Func<object[], object> F(Func<object[], object> f) {
			return f;
		}

		// An object of interface T whose members are given as name, value pairs; a value that is a
		// Func<object[], object> is called with the arguments. Property getters go by the property's name.
		static T Make<T>(params object[] members) {
			return (T)new Automation(typeof(T), members).GetTransparentProxy();
		}

		// A proxy casts only to the interfaces that it says it can; under Mono GetProxiedType() answers
		// MarshalByRefObject for an interface, so the type is kept here. The interop's DTE does not
		// derive from _DTE, but a DTE object is one, so _X and X are taken as the same object.
		class Automation : RealProxy, IRemotingTypeInfo {
			readonly Dictionary<string, object> members = new Dictionary<string, object>();
			readonly Type type;

			public Automation(Type type, object[] members) : base(type) {
				this.type = type;
				for(int i = 0; i < members.Length; i += 2) this.members[(string)members[i]] = members[i + 1];
			}

			public string TypeName { get; set; }

			public bool CanCastTo(Type to, object o) {
				return to.IsAssignableFrom(type) || to.Name.TrimStart('_') == type.Name.TrimStart('_');
			}

			public override IMessage Invoke(IMessage msg) {
				IMethodCallMessage call = (IMethodCallMessage)msg;
				string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
				try {
					if(!members.ContainsKey(name)) throw new NotImplementedException(type.Name + "." + call.MethodName);
					object value = members[name];
					Func<object[], object> f = value as Func<object[], object>;
					return new ReturnMessage(f != null ? f(call.Args) : value, call.Args, call.ArgCount, call.LogicalCallContext, call);
				} catch(Exception e) {
					return new ReturnMessage(e, call);
				}
			}
		}
	}
}
