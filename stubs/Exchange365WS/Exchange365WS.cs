// Stand-in for the Exchange web service reference: the FindItem call of the legacy calendar branch,
// with only the types and members it uses, serialized as the EWS SOAP messages are.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
	internal static class Ns
	{
		public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
		public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
	}

	[ServiceContract(Namespace = Ns.Messages, Name = "ExchangeServicePortType")]
	[XmlSerializerFormat]
	public interface ExchangeServicePortType
	{
		[OperationContract(Action = Ns.Messages + "/FindItem", ReplyAction = "*")]
		FindItemResponse FindItem(FindItemRequest request);
	}

	public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
	{
		public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
		{
		}

		public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
	}

	[MessageContract(IsWrapped = false)]
	public class FindItemRequest
	{
		[MessageHeader(Namespace = Ns.Types)] public ExchangeImpersonationType ExchangeImpersonation;
		[MessageHeader(Namespace = Ns.Types)] public MailboxCultureType MailboxCulture;
		[MessageHeader(Namespace = Ns.Types)] public RequestServerVersion RequestServerVersion;
		[MessageHeader(Namespace = Ns.Types)] public TimeZoneContextType TimeZoneContext;
		[MessageHeader(Namespace = Ns.Types)] public DateTimePrecisionType DateTimePrecision;
		[MessageHeader(Namespace = Ns.Types)] public ManagementRoleType ManagementRole;
		[MessageBodyMember(Namespace = Ns.Messages, Order = 0)] public FindItemType FindItem;

		public FindItemRequest()
		{
		}

		public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, MailboxCultureType mailboxCulture, RequestServerVersion requestServerVersion,
			TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision, ManagementRoleType managementRole, FindItemType findItem)
		{
			ExchangeImpersonation = exchangeImpersonation;
			MailboxCulture = mailboxCulture;
			RequestServerVersion = requestServerVersion;
			TimeZoneContext = timeZoneContext;
			DateTimePrecision = dateTimePrecision;
			ManagementRole = managementRole;
			FindItem = findItem;
		}
	}

	[MessageContract(IsWrapped = false)]
	public class FindItemResponse
	{
		[MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.Messages, Order = 0)] public FindItemResponseType FindItemResponse1;
	}

	/// <summary>
	/// These header types have no members here. In the EWS schema, ExchangeImpersonation holds a
	/// ConnectingSID and TimeZoneContext holds a TimeZoneDefinition; here both can only be sent
	/// empty.
	/// </summary>
	[XmlType(Namespace = Ns.Types)] public class ExchangeImpersonationType { }
	[XmlType(Namespace = Ns.Types)] public class MailboxCultureType { [XmlText] public string Value; }
	[XmlType(Namespace = Ns.Types)] public class RequestServerVersion { [XmlAttribute] public string Version; }
	[XmlType(Namespace = Ns.Types)] public class TimeZoneContextType { }
	[XmlType(Namespace = Ns.Types)] public class ManagementRoleType { }
	[XmlType(Namespace = Ns.Types)] public enum DateTimePrecisionType { Seconds, Milliseconds }

	[XmlType(Namespace = Ns.Messages)]
	public class FindItemType
	{
		public ItemResponseShapeType ItemShape;
		[XmlElement("CalendarView", typeof(CalendarViewType), Namespace = Ns.Messages)] public BasePagingType Item;
		[XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types)] public BaseFolderIdType[] ParentFolderIds;
		[XmlAttribute] public ItemQueryTraversalType Traversal;
	}

	[XmlType(Namespace = Ns.Types)] public class ItemResponseShapeType { public DefaultShapeNamesType BaseShape; }
	[XmlType(Namespace = Ns.Types)] public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
	[XmlType(Namespace = Ns.Types)] public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }
	/// <summary>
	/// Only some of the distinguished folder names of the EWS schema are listed.
	/// </summary>
	[XmlType(Namespace = Ns.Types)] public enum DistinguishedFolderIdNameType { calendar, contacts, deleteditems, drafts, inbox, outbox, sentitems, tasks }
	[XmlInclude(typeof(DistinguishedFolderIdType)), XmlType(Namespace = Ns.Types)] public abstract class BaseFolderIdType { }
	[XmlType(Namespace = Ns.Types)] public class DistinguishedFolderIdType : BaseFolderIdType { [XmlAttribute] public DistinguishedFolderIdNameType Id; }
	[XmlInclude(typeof(CalendarViewType)), XmlType(Namespace = Ns.Types)] public abstract class BasePagingType { }

	[XmlType(Namespace = Ns.Types)]
	public class CalendarViewType : BasePagingType
	{
		[XmlAttribute] public DateTime StartDate;
		[XmlAttribute] public DateTime EndDate;
		[XmlAttribute] public int MaxEntriesReturned;
		[XmlIgnore] public bool MaxEntriesReturnedSpecified;
	}

	[XmlType(Namespace = Ns.Messages)] public class FindItemResponseType { public ArrayOfResponseMessagesType ResponseMessages; }

	[XmlType(Namespace = Ns.Messages)]
	public class ArrayOfResponseMessagesType
	{
		[XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))] public ResponseMessageType[] Items;
	}

	[XmlInclude(typeof(FindItemResponseMessageType)), XmlType(Namespace = Ns.Messages)]
	public class ResponseMessageType
	{
		public string MessageText;
		public string ResponseCode;
		[XmlAttribute] public ResponseClassType ResponseClass;
	}

	[XmlType(Namespace = Ns.Types)] public enum ResponseClassType { Success, Warning, Error }
	[XmlType(Namespace = Ns.Messages)] public class FindItemResponseMessageType : ResponseMessageType { public FindItemParentType RootFolder; }

	[XmlType(Namespace = Ns.Types)]
	public class FindItemParentType
	{
		/// <summary>
		/// RootFolder's EWS paging attributes, such as TotalItemsInView and
		/// IncludesLastItemInRange, are not read in this stub.
		/// </summary>
		[XmlElement("Items", typeof(ArrayOfRealItemsType))] public object Item;
	}

	[XmlType(Namespace = Ns.Types)]
	public class ArrayOfRealItemsType
	{
		/// <summary>
		/// Only Item and CalendarItem elements map here. Other item kinds the schema allows, such
		/// as Message, are skipped by XmlSerializer as unknown elements.
		/// </summary>
		[XmlElement("Item", typeof(ItemType)), XmlElement("CalendarItem", typeof(CalendarItemType))] public ItemType[] Items;
	}

	[XmlInclude(typeof(CalendarItemType)), XmlType(Namespace = Ns.Types)]
	public class ItemType
	{
		public ItemIdType ItemId;
		public string Subject;
		[XmlArrayItem("String")] public string[] Categories;
	}

	[XmlType(Namespace = Ns.Types)] public class ItemIdType { [XmlAttribute] public string Id; [XmlAttribute] public string ChangeKey; }

	[XmlType(Namespace = Ns.Types)]
	public class CalendarItemType : ItemType
	{
		public DateTime Start;
		public DateTime End;
		public bool IsAllDayEvent;
		public string Location;
	}
}
