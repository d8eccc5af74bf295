// Stand-in for the generated Exchange Web Services proxy: the types and members that the legacy API calls. FindItem
// answers from the JSON file that EWS_ITEMS_FILE names (the mailbox's calendar items: [ { "id", "subject", "location",
// "categories", "start", "end", "isAllDayEvent" } ]), within the calendar view's dates and its entry cap.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.Json;

namespace Exchange365WS
{
    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public enum ItemQueryTraversalType
    {
        Shallow
    }

    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    public enum DateTimePrecisionType
    {
        Seconds
    }

    public enum ResponseClassType
    {
        Success,
        Error
    }

    public enum ResponseCodeType
    {
        NoError,
        ErrorFolderNotFound
    }

    public class DistinguishedFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class FindItemType
    {
        public DistinguishedFolderIdType[] ParentFolderIds { get; set; }
        public object Item { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
    }

    public class FindItemRequest
    {
        /// <summary>
        /// Keeps only findItem and drops the other arguments, whereas the WCF-generated request
        /// carries them as message headers.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion, DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            FindItem = findItem;
        }

        public FindItemType FindItem { get; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public ResponseCodeType ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class ExchangeServicePortTypeClient
    {
        public const string ItemsFileSetting = "EWS_ITEMS_FILE";

        /// <summary>
        /// Binding and address are ignored and no channel is made, unlike the WCF client, which
        /// sends each call to that endpoint.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
        }

        /// <summary>
        /// Credentials set here are never used, since no request leaves the process.
        /// </summary>
        public ClientCredentials ClientCredentials { get; } = new();

        public FindItemResponse FindItem(FindItemRequest request)
        {
            var view = (CalendarViewType)request.FindItem.Item;
            var path = Environment.GetEnvironmentVariable(ItemsFileSetting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Respond(new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = ResponseCodeType.ErrorFolderNotFound, MessageText = "The calendar folder was not found." });

            var items = JsonSerializer.Deserialize<StoredItem[]>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                .Where(i => i.Start < view.EndDate && i.End > view.StartDate)
                .OrderBy(i => i.Start)
                .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                .Select(i => new CalendarItemType { ItemId = new ItemIdType { Id = i.Id }, Subject = i.Subject, Location = i.Location, Categories = i.Categories, Start = i.Start, End = i.End, IsAllDayEvent = i.IsAllDayEvent })
                .ToArray();
            return Respond(new FindItemResponseMessageType { RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } } });
        }

        /// <summary>
        /// Close and Abort do nothing here, while the WCF client closes or aborts its channel.
        /// </summary>
        public void Close()
        {
        }

        public void Abort()
        {
        }

        private static FindItemResponse Respond(ResponseMessageType message) =>
            new() { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } } };

        private sealed class StoredItem
        {
            public string Id { get; set; }
            public string Subject { get; set; }
            public string Location { get; set; }
            public string[] Categories { get; set; }
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public bool IsAllDayEvent { get; set; }
        }
    }
}
