// Stand-in for Mono.Android: Android.Content (Context, Intent, shared preferences, dialog
// interfaces), Android.Content.PM, Android.Content.Res and the framework's own resource ids.
// The app's resources are read for real from the files shipped beside the app assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;

namespace Android
{
	/// <summary>The framework's resources; they belong to the stand-in, with its own texts.</summary>
	public partial class Resource
	{
		public class String
		{
			public const int Cancel = 0x01040000;
			public const int No = 0x01040009;
			public const int Ok = 0x0104000a;
		}

		public class Drawable
		{
			public const int IcDialogAlert = 0x01080027;
			public const int IcDialogDialer = 0x01080028;
			public const int IcDialogInfo = 0x01080029;
		}

		internal static readonly Dictionary<int, (string kind, string name, string text)> Framework = new Dictionary<int, (string, string, string)> {
			{ String.Cancel, ("String", "cancel", "Cancel") },
			{ String.No, ("String", "no", "No") },
			{ String.Ok, ("String", "ok", "OK") },
			{ Drawable.IcDialogAlert, ("Drawable", "ic_dialog_alert", null) },
			{ Drawable.IcDialogDialer, ("Drawable", "ic_dialog_dialer", null) },
			{ Drawable.IcDialogInfo, ("Drawable", "ic_dialog_info", null) },
		};
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string text;
		Uri(string text) { this.text = text; }
		public static Uri Parse(string uriString) { return new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString))); }
		public override string ToString() { return text; }
	}
}

namespace Android.Content
{
	public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, Append = 32768 }

	public interface ISharedPreferences : Android.Runtime.IJavaObject
	{
		/// <summary>
		/// Only reading strings is offered, unlike Android's interface, which also reads other
		/// types, lists all values, edits and listens for changes.
		/// </summary>
		string GetString(string key, string defValue);
	}

	/// <summary>Reads DATA/shared_prefs/NAME.xml in Android's own &lt;map&gt; form.</summary>
	internal class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		readonly Dictionary<string, XElement> values = new Dictionary<string, XElement>();


		public SharedPreferences(string file)
		{
			if (System.IO.File.Exists(file))
				foreach (XElement e in XDocument.Load(file).Root.Elements())
					values[(string)e.Attribute("name")] = e;
		}

		public string GetString(string key, string defValue)
		{
			XElement e;
			if (!values.TryGetValue(key, out e))
				return defValue;
			if (e.Name.LocalName != "string")
				throw new InvalidCastException("Preference " + key + " is a " + e.Name.LocalName + ", not a string");
			return e.Value;
		}
	}

	public interface IDialogInterface : Android.Runtime.IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnDismissListener : Android.Runtime.IJavaObject
	{
		void OnDismiss(IDialogInterface dialog);
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";

		public Intent(Context packageContext, Type type) { Component = type; }
		public Intent(string action) { Action = action; }
		public string Action { get; set; }
		public Android.Net.Uri Data { get; private set; }
		internal Type Component { get; }
		public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
	}

	/// <summary>A context of the device: its data folder, resources and services.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string PowerService = "power";

		internal Device Device { get { return Device.Current ?? throw new InvalidOperationException("No device: create an Android.Host.Device first."); } }

		public virtual Java.IO.File FilesDir { get { return Dir("files"); } }
		public virtual Java.IO.File CacheDir { get { return Dir("cache"); } }
		/// <summary>The stand-in has no external storage.</summary>
		public virtual Java.IO.File ExternalCacheDir { get { return null; } }

		Java.IO.File Dir(string name)
		{
			string path = System.IO.Path.Combine(Device.DataDir, name);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		/// <summary>
		/// The mode is ignored and the file is read again on every call, so each call gives a
		/// separate snapshot; Android keeps one shared instance per name that also sees later
		/// edits.
		/// </summary>
		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			return new SharedPreferences(System.IO.Path.Combine(Device.DataDir, "shared_prefs", name + ".xml"));
		}

		public virtual string PackageName { get { return AppResources.PackageName; } }
		public virtual PackageManager PackageManager { get { return new PackageManager(); } }
		public virtual Resources Resources { get { return new Resources(Device); } }
		public string GetString(int resId) { return AppResources.String(resId); }

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			if (name == PowerService)
				return new Android.OS.PowerManager(Device);
			// An unknown name throws here, whereas Android returns null for a service it does not
			// know.
			throw new NotSupportedException("The stand-in has no service " + name);
		}

		public virtual void StartActivity(Type type) { StartActivity(new Intent(this, type)); }
		public virtual void StartActivity(Intent intent) { Device.StartActivity(null, intent, -1); }
	}

	/// <summary>The context that answers for the device before any application runs.</summary>
	internal class DeviceContext : Context { }
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048 }

	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5 }

	[Flags]
	public enum PackageInfoFlags { None = 0 }

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName;
	}

	public class PackageManager : Java.Lang.Object
	{
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			// The flags are ignored and a wrong name throws InvalidOperationException with the
			// message text; Android throws PackageManager.NameNotFoundException instead.
			if (packageName != AppResources.PackageName)
				throw new InvalidOperationException("NameNotFoundException: " + packageName);
			return new PackageInfo { VersionName = AppResources.VersionName };
		}
	}
}

namespace Android.Content.Res
{
	[Flags]
	public enum ScreenLayout { SizeUndefined = 0, SizeSmall = 1, SizeNormal = 2, SizeLarge = 3, SizeXlarge = 4, SizeMask = 15 }

	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

	public class Configuration : Java.Lang.Object
	{
		public ScreenLayout ScreenLayout { get; set; }
		public Orientation Orientation { get; set; }
	}

	public class Resources : Java.Lang.Object
	{
		readonly Device device;
		internal Resources(Device device) { this.device = device; }

		/// <summary>Extra large when the display's smaller side is at least 720 pixels.</summary>
		public Configuration Configuration
		{
			get
			{
				int w = device.DisplayWidth, h = device.DisplayHeight;
				// Size is judged in raw pixels with no density and only SizeXlarge or SizeNormal
				// come out, while Android classes screen size in density-independent pixels; a
				// 1280 by 800 display gives a smaller side of 800, at least 720, so extra large
				// and landscape, and a square display counts as portrait.
				return new Configuration {
					ScreenLayout = Math.Min(w, h) >= 720 ? ScreenLayout.SizeXlarge : ScreenLayout.SizeNormal,
					Orientation = w > h ? Orientation.Landscape : Orientation.Portrait
				};
			}
		}
	}

	/// <summary>
	/// The app's resources: its Resource class (R) maps names to ids, and the files shipped beside
	/// the app assembly hold layouts, strings, drawables, raw files and the manifest.
	/// </summary>
	internal static class AppResources
	{
		static readonly object gate = new object();
		static Type resourceType;
		static string folder;
		static Dictionary<int, (string kind, string name)> byId;
		static Dictionary<string, int> byName;
		static Dictionary<string, string> strings;
		static XElement manifest;
		internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		internal static Assembly App { get { return resourceType?.Assembly; } }

		internal static void Load(Assembly app)
		{
			lock (gate)
			{
				Type r = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
				if (r == null)
					throw new InvalidOperationException("No Resource class in " + app.GetName().Name);
				if (r == resourceType)
					return;
				resourceType = r;
				folder = System.IO.Path.GetDirectoryName(app.Location);
				byId = new Dictionary<int, (string, string)>();
				byName = new Dictionary<string, int>();
				foreach (Type nested in r.GetNestedTypes())
					foreach (FieldInfo f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
						if (f.IsLiteral && f.FieldType == typeof(int))
						{
							int id = (int)f.GetRawConstantValue();
							byName[nested.Name + "/" + f.Name] = id;
							if (nested.Name != "Styleable")
								byId[id] = (nested.Name, f.Name);
						}
				strings = null;
				manifest = null;
			}
		}

		static void Ensure()
		{
			if (resourceType != null)
				return;
			Assembly app = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a != typeof(AppResources).Assembly && !a.IsDynamic
				&& a.GetTypes().Any(t => t.Name == "Resource" && t.GetNestedType("Layout") != null));
			if (app == null)
				throw new InvalidOperationException("No app with a Resource class is loaded.");
			Load(app);
		}

		internal static (string kind, string name) Name(int id)
		{
			(string kind, string name, string text) f;
			if (Android.Resource.Framework.TryGetValue(id, out f))
				return (f.kind, f.name);
			Ensure();
			(string, string) r;
			if (!byId.TryGetValue(id, out r))
				throw new InvalidOperationException(string.Format("Resources$NotFoundException: resource id 0x{0:x8}", id));
			return r;
		}

		internal static bool TryName(int id, out string name)
		{
			name = null;
			if (id == 0 || id == -1)
				return false;
			try { name = Name(id).name; return true; }
			catch (InvalidOperationException) { return false; }
		}

		internal static int Id(string kind, string name)
		{
			Ensure();
			int id;
			if (!byName.TryGetValue(kind + "/" + name, out id))
				throw new InvalidOperationException("Resources$NotFoundException: no " + kind.ToLowerInvariant() + " named " + name);
			return id;
		}

		/// <summary>Turns a reference like @string/x, @+id/x or @android:string/ok into its id.</summary>
		internal static int IdOf(string reference)
		{
			string r = reference.TrimStart('@').TrimStart('+');
			int slash = r.IndexOf('/');
			if (!reference.StartsWith("@") || slash < 0)
				throw new InvalidOperationException("Not a resource reference: " + reference);
			string type = r.Substring(0, slash), name = r.Substring(slash + 1);
			if (type.StartsWith("android:"))
			{
				var f = Android.Resource.Framework.FirstOrDefault(p => p.Value.name == name && p.Value.kind.Equals(type.Substring(8), StringComparison.OrdinalIgnoreCase));
				if (f.Value.name == null)
					throw new InvalidOperationException("The stand-in has no framework resource " + reference);
				return f.Key;
			}
			return Id(char.ToUpperInvariant(type[0]) + type.Substring(1), name);
		}

		/// <summary>Resolves @string/x to its text; anything else is literal.</summary>
		internal static string Resolve(string value)
		{
			if (value != null && value.StartsWith("@") && value.Contains("string/"))
				return String(IdOf(value));
			return value;
		}

		internal static string File(string relative)
		{
			Ensure();
			return System.IO.Path.Combine(folder, relative);
		}

		/// <summary>The file Resources/FOLDER/NAME.* of a resource; a missing file is an error.</summary>
		internal static string ResourceFile(string folderName, string name)
		{
			string dir = File(System.IO.Path.Combine("Resources", folderName));
			string found = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").OrderBy(f => f).FirstOrDefault() : null;
			if (found == null)
				throw new FileNotFoundException("Missing resource file Resources/" + folderName + "/" + name + ".*");
			return found;
		}

		internal static string String(int id)
		{
			(string kind, string name, string text) f;
			if (Android.Resource.Framework.TryGetValue(id, out f))
				return f.text ?? throw new InvalidOperationException("Not a string: " + f.name);
			var n = Name(id);
			if (n.kind != "String")
				throw new InvalidOperationException("Resources$NotFoundException: " + n.kind + "." + n.name + " is not a string");
			lock (gate)
			{
				if (strings == null)
				{
					var s = new Dictionary<string, string>();
					foreach (XElement e in XDocument.Load(File("Resources/values/strings.xml")).Root.Elements("string"))
						s[(string)e.Attribute("name")] = Decode(e);
					strings = s;
				}
			}
			string text;
			if (!strings.TryGetValue(n.name, out text))
				throw new InvalidOperationException("Resources$NotFoundException: string " + n.name + " is not in Resources/values/strings.xml");
			return text;
		}

		/// <summary>Android's string rules: escapes, quoted runs kept, other whitespace collapsed.</summary>
		static string Decode(XElement e)
		{
			string raw = e.Value;
			var sb = new StringBuilder();
			bool quoted = false, space = false;
			for (int i = 0; i < raw.Length; i++)
			{
				char c = raw[i];
				if (c == '\\' && i + 1 < raw.Length)
				{
					char n = raw[++i];
					if (n == 'u' && i + 4 < raw.Length)
					{
						sb.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16));
						i += 4;
					}
					else
						sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
					space = false;
				}
				else if (c == '"')
					quoted = !quoted;
				else if (!quoted && char.IsWhiteSpace(c))
				{
					if (!space)
						sb.Append(' ');
					space = true;
				}
				else
				{
					sb.Append(c);
					space = false;
				}
			}
			return sb.ToString().Trim(' ');
		}

		internal static XElement Layout(int id)
		{
			var n = Name(id);
			if (n.kind != "Layout")
				throw new InvalidOperationException(n.name + " is not a layout");
			return XDocument.Load(ResourceFile("layout", n.name)).Root;
		}

		static XElement Manifest
		{
			get
			{
				lock (gate)
					return manifest ?? (manifest = XDocument.Load(File("Properties/AndroidManifest.xml")).Root);
			}
		}

		internal static string PackageName { get { return (string)Manifest.Attribute("package"); } }
		internal static string VersionName { get { return (string)Manifest.Attribute(AndroidNs + "versionName"); } }
	}
}
