/*
 * Fetches the calendar items in a date range from an Exchange Web Services endpoint, using SOAP
 * over HTTPS with basic credentials. GetCalendarItems builds the WCF binding, the client and a
 * calendar view, then passes them to GetItems. GetItems sends one FindItem request against the
 * calendar folder and unwraps the first response message. The client is closed after a successful
 * call and aborted if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string server, string username, string password,
            DateTime from, DateTime to)
        {
            var remoteAddress = new Uri(
                $"https://{server}/EWS/Exchange.asmx");

            var binding = new BasicHttpBinding();
            // Transport mode sends the SOAP messages over HTTPS, which the https address needs,
            // and the username and password set below go in the HTTP basic authorization header.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType =
                HttpClientCredentialType.Basic;

            var endpoint = new EndpointAddress(remoteAddress);

            var client = new ExchangeServicePortTypeClient(binding, endpoint);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            var calendarView = new CalendarViewType { StartDate = from, EndDate = to };
            // Caps the view at 500 items. The Specified flag must be set, or the serializer leaves
            // the cap out of the request.
            calendarView.MaxEntriesReturned = 500;
            calendarView.MaxEntriesReturnedSpecified = true;

            try
            {
                var items = GetItems(client, calendarView);
                client.Close();
                return items;
            }
            catch
            {
                // Abort is used instead of Close after a failure, because Close on a faulted
                // channel can throw and hide the original exception, which is then rethrown
                // unchanged.
                client.Abort();
                throw;
            }
        }

        private static IEnumerable<CalendarItemType> GetItems(ExchangeServicePortTypeClient client,
            CalendarViewType calendarView)
        {
            var findItemType = new FindItemType()
            {
                ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() },

            };

            findItemType.Item = calendarView;
            // Targets the default calendar folder, and Shallow traversal returns only the items
            // directly in it.
            findItemType.ParentFolderIds[0].Id = DistinguishedFolderIdNameType.calendar;
            findItemType.Traversal = ItemQueryTraversalType.Shallow;
            findItemType.ItemShape = new ItemResponseShapeType() { BaseShape = DefaultShapeNamesType.AllProperties };
            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null,
                DateTimePrecisionType.Seconds, null, findItemType));
            // Only the first response message is checked, because the request names a single
            // folder.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("Find item failed with response code [{0}] and message [{1}].",
                    response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                    response.FindItemResponse1.ResponseMessages.Items[0].MessageText));

            ArrayOfRealItemsType array = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.
                ResponseMessages.Items[0]).RootFolder.Item;

            // Items is null when the range holds no entries, so an empty sequence is returned
            // instead. Cast is lazy and would throw during enumeration if an item were not a
            // calendar item.
            return array.Items?.Cast<CalendarItemType>() ?? Enumerable.Empty<CalendarItemType>();
        }
    }
}
