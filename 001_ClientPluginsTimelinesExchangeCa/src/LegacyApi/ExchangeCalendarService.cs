using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>Reads the calendar of an Exchange account through EWS (FindItem with a CalendarView), with basic authentication.</summary>
    public static class ExchangeCalendarService
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        public static IEnumerable<CalendarItemType> GetCalendarItems(string accountAddress, string password, DateTime from, DateTime to)
        {
            var url = Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";
            var body =
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"" + Types + "\" xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                "<soap:Header><t:RequestServerVersion Version=\"Exchange2013\"/></soap:Header><soap:Body>" +
                "<m:FindItem Traversal=\"Shallow\"><m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>" +
                "<m:CalendarView StartDate=\"" + ToXml(from) + "\" EndDate=\"" + ToXml(to) + "\"/>" +
                "<m:ParentFolderIds><t:DistinguishedFolderId Id=\"calendar\"/></m:ParentFolderIds></m:FindItem></soap:Body></soap:Envelope>";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(accountAddress + ":" + password)));
            request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
            using var response = Http.Send(request);
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"EWS answered {(int)response.StatusCode} {response.ReasonPhrase}");

            return XDocument.Parse(text).Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray()
            }).ToList();
        }

        private static string ToXml(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}

namespace Exchange365WS
{
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
