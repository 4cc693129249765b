/*
 * Fetches calendar items for a date range from an Exchange web service over a SOAP client. The
 * public method builds the binding, endpoint and user-name credentials, takes binding and view
 * settings from ConstantPool, and hands the client to a private overload. That overload issues a
 * shallow FindItem on the calendar folder, checks the first response message and returns its
 * items. The client is aborted once the call returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    using Exchange365WS;
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri address = new Uri(ResourceStrings.GetString(36136));
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding();
            // Both enum values come from the same pool entry, index 2, cast to two different enum
            // types.
            binding.Security.Mode = (System.ServiceModel.BasicHttpSecurityMode)ConstantPool.GetInt(2);
            binding.Security.Transport.ClientCredentialType = (System.ServiceModel.HttpClientCredentialType)ConstantPool.GetInt(2);
            System.ServiceModel.EndpointAddress endpointAddress = new System.ServiceModel.EndpointAddress(address);
            var port = new ExchangeServicePortTypeClient(binding, endpointAddress);
            port.ClientCredentials.UserName.UserName = username;
            port.ClientCredentials.UserName.Password = password;

            var range = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
            };
            range.MaxEntriesReturned = ConstantPool.GetInt(16);
            // The serializer sends MaxEntriesReturned only when this flag is true; without it the
            // limit is left out of the request.
            range.MaxEntriesReturnedSpecified = true;

            try
            {
                return GetCalendarItems(port, range);
            }
            finally
            {
                // The items are in hand or the call failed: the channel is released either way.
                port.Abort();
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient port, CalendarViewType range)
        {
            var findItemType = new FindItemType();

            var itemShape = new ItemResponseShapeType
            {
                BaseShape = (DefaultShapeNamesType)ConstantPool.GetInt(8),
            };

            findItemType.Traversal = ItemQueryTraversalType.Shallow;
            findItemType.ParentFolderIds = new BaseFolderIdType[]
            {
                new DistinguishedFolderIdType(),
            };

            ((DistinguishedFolderIdType)findItemType.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            findItemType.ItemShape = itemShape;
            findItemType.Item = range;
            // Every header argument except the date-time precision is left null.
            var response = port.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemType));

            // Only the first response message is examined; any further messages are ignored.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format(ResourceStrings.GetString(36433),
                    response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                    response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            var array = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // A successful search with no matches comes back with null Items, which is turned into
            // an empty sequence.
            if (array.Items == null)
                return new CalendarItemType[0];

            // Cast is lazy, so an item that is not a CalendarItemType throws InvalidCastException
            // only when the caller enumerates that far.
            return array.Items.Cast<CalendarItemType>();
        }
    }
}
