// Stand-in of the host program: translation, wizard base types, password protection, COM helpers
// and document tracking.
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Core;

namespace Finkit.ManicTime.Common
{
	public interface ITranslator
	{
		string GetTranslation(string key);
	}

	/// <summary>
	/// No translation files here: a key translates to itself.
	/// </summary>
	public class Translator : ITranslator
	{
		public string GetTranslation(string key) => key;
	}

	public static class WebTopics
	{
		public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
		public const string HelpAddGoogleTimeline = "help/add-google-timeline";
		public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
		public const string AuthenticationIssues = "help/authentication-issues";
	}
}

namespace Finkit.ManicTime.Client.Plugins
{
	public static class ClientResources
	{
		public const string PluginExchangeCalendar_ActivityAnnotation_Started = "Started {0:yyyy-MM-dd HH:mm}, ended {1:yyyy-MM-dd HH:mm}";
	}
}

namespace Finkit.ManicTime.Common.Localization
{
	public class Translation
	{
		public static Translation Current { get; } = new();

		public string this[string key] => key;
	}
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
	/// <summary>
	/// The host's password protection; passwords are kept plain here.
	/// </summary>
	public class IPE
	{
		public string Unprotect(string protectedPassword) => protectedPassword;
	}
}

namespace Finkit.ManicTime.Common.Core
{
	public enum MessageButtons { Ok, Cancel }

	public class DelegateCommand(Action execute)
	{
		public bool CanExecute { get; set; } = true;

		public void Execute() => execute();
	}
}

namespace Finkit.ManicTime.Client.Views
{
	using Finkit.ManicTime.Plugins.Timelines;

	public class TimelineEditorWizardState
	{
		public Timeline EditedTimeline { get; set; }
		public List<Timeline> AddedTimelines { get; } = new();
		public List<Timeline> UpdatedTimelines { get; } = new();

		public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

		public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
	}

	public abstract class WizardModel<TState> : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public event Action<MessageButtons> CloseRequested;

		public TState State { get; set; }
		public string Name { get; set; }
		public string HelpTopic { get; set; }
		public bool IsRefreshing { get; set; }
		public bool ShowCancelButton { get; set; }
		public object WindowHost { get; set; }
		public abstract bool IsLastPage { get; }

		public virtual void OnViewLoaded(bool isReloaded)
		{
		}

		public abstract Task<bool> CanMoveToNextPage();

		public abstract WizardModel<TState> GetNextPage();

		protected virtual void OnCancel()
		{
		}

		protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

		protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}

namespace Finkit.ManicTime.Client.Main.Views
{
	/// <summary>
	/// The host's view base: a WPF control.
	/// </summary>
	public class ViewControl : System.Windows.Controls.UserControl
	{
	}

	public static class ViewHelper
	{
		public static void ShowError(object owner, Exception error)
		{
			if (error != null)
				Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(error);
		}

		public static void ShowMessage(object owner, string message, string title, MessageButtons buttons) =>
			Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteInfo("{0}: {1}", title, message);
	}
}

namespace Finkit.ManicTime.Client
{
	public static class ClientColorHelper
	{
		public static System.Windows.Media.Color FromArgb(int argb) =>
			System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
	}
}

namespace Finkit.ManicTime.Common.Win32.COM
{
	public static class MarshalEx
	{
		private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

		/// <summary>
		/// The running instance of a COM server; fails, as the OS call does, when none is running.
		/// </summary>
		public static object GetActiveObject(string progId)
		{
			var type = Type.GetTypeFromProgID(progId) ?? throw new COMException("Operation unavailable: " + progId, MK_E_UNAVAILABLE);
			var clsid = type.GUID;
			GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
			return instance;
		}

		[DllImport("oleaut32.dll", PreserveSig = false)]
		private static extern void GetActiveObject(ref Guid rclsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);
	}

	/// <summary>
	/// Late-bound access to an object's properties and methods through reflection.
	/// </summary>
	public static class ReflectionDynamicWrapperExtension
	{
		public static dynamic AsDynamic(this object target) => new ReflectionDynamicWrapper(target);

		private class ReflectionDynamicWrapper(object target) : DynamicObject
		{
			public override bool TryGetMember(GetMemberBinder binder, out object result)
			{
				result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty | BindingFlags.GetField, null, target, null);
				return true;
			}

			public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
			{
				result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
				return true;
			}
		}
	}
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
	public class ApplicationInfo
	{
		public string ProcessName { get; set; }
		public string WindowTitle { get; set; }
		public int? ProcessId { get; set; }
	}

	public class DocumentInfo
	{
		public string DocumentGroupName { get; set; }
		public string DocumentName { get; set; }
		public string DocumentType { get; set; }
	}

	public interface IDocumentRetreiver
	{
		DocumentInfo GetDocument(ApplicationInfo application);
	}

	public enum DocumentCacheOption { None, OnDocumentChanged, StoreAtOnce }

	/// <summary>
	/// Retrievers are asked in ascending call order.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class DocumentRetreiverAttribute : Attribute
	{
		public DocumentCacheOption DocumentCacheOption { get; set; }
		public int CallOrder { get; set; }
	}
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
	using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

	public abstract class DocumentRetreiverBase : IDocumentRetreiver
	{
		public DocumentInfo GetDocument(ApplicationInfo application) => CheckForProcess(application) ? GetDocumentInfo(application) : null;

		protected abstract bool CheckForProcess(ApplicationInfo application);

		protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
	}
}
