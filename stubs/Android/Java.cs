// Stand-in for Mono.Android: the Java parts the app calls (Java.Lang, Java.IO, Java.Util,
// Java.Net, Java.Nio) and Android.Runtime. Timer, NetworkInterface and ByteBuffer do real work.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable { }

	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	public static class Extensions
	{
		public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject
		{
			if (instance == null)
				return null;
			return instance as T ?? throw new InvalidCastException(instance.GetType().Name + " is not a " + typeof(T).Name);
		}
	}

	/// <summary>Resource ids are fixed at build time here, so there is nothing to update.</summary>
	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Java.Lang
{
	public class Object : Android.Runtime.IJavaObject
	{
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		/// <summary>
		/// Disposing releases nothing in this stub, unlike Mono.Android, where Dispose frees the
		/// handle to the Java peer object.
		/// </summary>
		protected virtual void Dispose(bool disposing) { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public string AbsolutePath { get; }
		/// <summary>
		/// This gives the absolute, normalised path, where Java's File.toString returns the path
		/// exactly as it was passed to the constructor.
		/// </summary>
		public override string ToString() { return AbsolutePath; }
	}
}

namespace Java.Util
{
	public interface IEnumeration : Android.Runtime.IJavaObject
	{
		bool HasMoreElements { get; }
		Java.Lang.Object NextElement();
	}

	internal class Enumeration : Java.Lang.Object, IEnumeration
	{
		readonly Queue<Java.Lang.Object> items;
		public Enumeration(IEnumerable<Java.Lang.Object> items) { this.items = new Queue<Java.Lang.Object>(items); }
		public bool HasMoreElements { get { return items.Count > 0; } }
		public Java.Lang.Object NextElement()
		{
			// Running out throws InvalidOperationException in this stub, where Java's nextElement
			// throws NoSuchElementException.
			if (items.Count == 0)
				throw new InvalidOperationException("NoSuchElementException");
			return items.Dequeue();
		}
	}

	public abstract class TimerTask : Java.Lang.Object
	{
		public abstract void Run();
	}

	/// <summary>One background thread per timer runs its tasks in due order, as Java's Timer does.</summary>
	public class Timer : Java.Lang.Object
	{
		readonly Android.Host.Looper looper = new Android.Host.Looper("Timer", null);
		volatile bool cancelled;

		public void Schedule(TimerTask task, long delay)
		{
			if (delay < 0)
				throw new ArgumentException("Negative delay.");
			if (cancelled)
				throw new InvalidOperationException("Timer already cancelled.");
			looper.Post(() => { if (!cancelled) task.Run(); }, delay);
		}

		/// <summary>Drops the tasks still waiting; the timer takes no more.</summary>
		public void Cancel() { cancelled = true; }
	}
}

namespace Java.Net
{
	using System.Net.NetworkInformation;
	using System.Net.Sockets;

	/// <summary>This machine's real interfaces, read through System.Net.NetworkInformation.</summary>
	public class NetworkInterface : Java.Lang.Object
	{
		readonly System.Net.NetworkInformation.NetworkInterface nic;
		NetworkInterface(System.Net.NetworkInformation.NetworkInterface nic) { this.nic = nic; }

		public static Java.Util.IEnumeration NetworkInterfaces
		{
			get
			{
				return new Java.Util.Enumeration(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
					.Select(n => (Java.Lang.Object)new NetworkInterface(n)));
			}
		}

		public Java.Util.IEnumeration InetAddresses
		{
			get
			{
				return new Java.Util.Enumeration(nic.GetIPProperties().UnicastAddresses
					.Select(a => (Java.Lang.Object)InetAddress.From(a.Address)));
			}
		}
	}

	public class InetAddress : Java.Lang.Object
	{
		internal System.Net.IPAddress address;
		internal static InetAddress From(System.Net.IPAddress a)
		{
			InetAddress r = a.AddressFamily == AddressFamily.InterNetwork ? new Inet4Address() : new Inet6Address();
			r.address = a;
			return r;
		}
		public string HostAddress { get { return address.ToString(); } }
		public override string ToString() { return "/" + HostAddress; }
	}

	public sealed class Inet4Address : InetAddress { }
	public sealed class Inet6Address : InetAddress { }
}

namespace Java.Nio
{
	public abstract class Buffer : Java.Lang.Object
	{
		public abstract int Remaining();
	}

	public class ByteBuffer : Buffer
	{
		internal readonly byte[] array;
		internal int position;
		ByteBuffer(byte[] array) { this.array = array; }
		public static ByteBuffer Wrap(byte[] array) { return new ByteBuffer(array ?? throw new ArgumentNullException(nameof(array))); }
		public override int Remaining() { return array.Length - position; }
	}
}
