// Stand-in for the calendar servers: Microsoft Graph (calendars, calendar view, mailbox settings; Bearer token),
// Exchange Web Services (FindItem with a CalendarView; basic authentication) and Google Calendar v3 (calendar list,
// colours, events; Bearer token), on 127.0.0.1. Calendars and credentials come from a JSON data file; each answer
// holds only what the request asks for (the calendar, the time range).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServers;

public sealed class CalendarServer : IDisposable
{
    private const int GraphPageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private readonly HttpListener _listener = new();

    public CalendarServer(string dataFile, int port)
    {
        Data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public JsonObject Data { get; }
    public string BaseUrl { get; }
    public string GraphBaseUrl => BaseUrl + "graph/v1.0/";
    public string EwsUrl => BaseUrl + "ews/Exchange.asmx";
    public string GoogleBaseUrl => BaseUrl + "google/calendar/v3/";

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    /// <summary>Leaves in a Google data store the token that a finished sign-in of this user would leave.</summary>
    public void WriteGoogleToken(string dataStoreDir, string userKey)
    {
        Directory.CreateDirectory(dataStoreDir);
        var token = new JsonObject
        {
            ["access_token"] = (string)Data["google"]!["accessToken"]!,
            ["token_type"] = "Bearer",
            ["expires_in"] = 365L * 24 * 3600,
            ["scope"] = "https://www.googleapis.com/auth/calendar.readonly",
            ["Issued"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
            ["IssuedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
        File.WriteAllText(Path.Combine(dataStoreDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + userKey), token.ToJsonString());
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        try
        {
            if (path.StartsWith("/graph/v1.0/"))
                Graph(context, path["/graph/v1.0/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray());
            else if (path == "/ews/Exchange.asmx" && request.HttpMethod == "POST")
                Ews(context);
            else if (path.StartsWith("/google/calendar/v3/"))
                Google(context, path["/google/calendar/v3/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray());
            else
                Answer(context, 404, "text/plain", "not found");
        }
        catch (Exception e)
        {
            Answer(context, 400, "text/plain", e.Message);
        }
    }

    private void Graph(HttpListenerContext context, string[] path)
    {
        var graph = Data["graph"]!;
        if (!HasBearer(context, (string)graph["accessToken"]!))
        {
            Answer(context, 401, "application/json", "{\"error\":{\"code\":\"InvalidAuthenticationToken\",\"message\":\"Access token is invalid.\"}}");
            return;
        }
        var calendars = graph["calendars"]!.AsArray();
        if (path is ["me", "mailboxSettings"])
        {
            Json(context, new JsonObject { ["timeZone"] = (string)graph["timeZone"]! });
        }
        else if (path is ["me", "calendars"])
        {
            Json(context, new JsonObject
            {
                ["value"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string)c!["id"]!, ["name"] = (string)c["name"]!, ["hexColor"] = (string)c["hexColor"],
                    ["isDefaultCalendar"] = (bool?)c["isDefault"] ?? false,
                }).ToArray())
            });
        }
        else if (path is ["me", "calendars", var id, "calendarView"])
        {
            var query = context.Request.QueryString;
            var from = DateTimeOffset.Parse(query["startDateTime"]!, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(query["endDateTime"]!, CultureInfo.InvariantCulture);
            var skip = int.Parse(query["$skip"] ?? "0", CultureInfo.InvariantCulture);
            var preferred = context.Request.Headers["Prefer"] is { } prefer && prefer.StartsWith("outlook.timezone=")
                ? prefer["outlook.timezone=".Length..].Trim('"') : "UTC";
            var zone = TimeZoneInfo.FindSystemTimeZoneById(preferred);
            var mailboxZone = TimeZoneInfo.FindSystemTimeZoneById((string)graph["timeZone"]!);
            var calendar = calendars.Single(c => (string)c!["id"]! == id)!;
            var events = Overlapping(calendar["events"]!, from, to, mailboxZone).ToArray();
            var page = new JsonObject
            {
                ["value"] = new JsonArray(events.Skip(skip).Take(GraphPageSize).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (string)e.Event["id"]!,
                    ["subject"] = (string)e.Event["subject"]!,
                    ["isAllDay"] = e.AllDay,
                    ["start"] = GraphTime(e.Start, e.AllDay, zone, preferred),
                    ["end"] = GraphTime(e.End, e.AllDay, zone, preferred),
                    ["location"] = new JsonObject { ["displayName"] = (string)e.Event["location"] ?? "" },
                    ["categories"] = new JsonArray(Strings(e.Event["categories"]).Select(s => (JsonNode)s).ToArray()),
                }).ToArray())
            };
            if (skip + GraphPageSize < events.Length)
            {
                var next = new UriBuilder(context.Request.Url!) { Query = context.Request.Url!.Query.TrimStart('?').Split('&').Where(p => !p.StartsWith("$skip=")).Append("$skip=" + (skip + GraphPageSize)).Aggregate((a, b) => a + "&" + b) };
                page["@odata.nextLink"] = next.Uri.ToString();
            }
            Json(context, page);
        }
        else
        {
            Answer(context, 404, "text/plain", "not found");
        }
    }

    private static JsonObject GraphTime(DateTimeOffset time, bool allDay, TimeZoneInfo zone, string zoneName) => new()
    {
        ["dateTime"] = (allDay ? time.DateTime : TimeZoneInfo.ConvertTime(time, zone).DateTime).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        ["timeZone"] = zoneName,
    };

    private void Ews(HttpListenerContext context)
    {
        var ews = Data["ews"]!;
        var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)ews["account"]! + ":" + (string)ews["password"]!));
        if (context.Request.Headers["Authorization"] != "Basic " + expected)
        {
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
            Answer(context, 401, "text/plain", "401 Unauthorized");
            return;
        }
        using var reader = new StreamReader(context.Request.InputStream);
        var view = XDocument.Parse(reader.ReadToEnd()).Descendants(Messages + "CalendarView").Single();
        var from = DateTimeOffset.Parse((string)view.Attribute("StartDate")!, CultureInfo.InvariantCulture);
        var to = DateTimeOffset.Parse((string)view.Attribute("EndDate")!, CultureInfo.InvariantCulture);
        var items = Overlapping(ews["events"]!, from, to, TimeZoneInfo.Local).Select(e => new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", (string)e.Event["id"]!)),
            new XElement(Types + "Subject", (string)e.Event["subject"]),
            new XElement(Types + "Categories", Strings(e.Event["categories"]).Select(c => new XElement(Types + "String", c))),
            new XElement(Types + "Start", e.Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
            new XElement(Types + "End", e.End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
            new XElement(Types + "IsAllDayEvent", e.AllDay ? "true" : "false"),
            new XElement(Types + "Location", (string)e.Event["location"] ?? "")));
        var response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body", new XElement(Messages + "FindItemResponse",
                new XElement(Messages + "ResponseMessages", new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Count()), new XElement(Types + "Items", items))))))));
        Answer(context, 200, "text/xml; charset=utf-8", response.ToString());
    }

    private void Google(HttpListenerContext context, string[] path)
    {
        var google = Data["google"]!;
        if (!HasBearer(context, (string)google["accessToken"]!))
        {
            Answer(context, 401, "application/json", "{\"error\":{\"code\":401,\"message\":\"Request had invalid authentication credentials.\"}}");
            return;
        }
        var calendars = google["calendars"]!.AsArray();
        var colors = google["colors"]!.AsObject();
        if (path is ["colors"])
        {
            Json(context, new JsonObject
            {
                ["calendar"] = new JsonObject(colors.Select(c => KeyValuePair.Create(c.Key, (JsonNode?)new JsonObject
                {
                    ["background"] = (string)c.Value!, ["foreground"] = "#1d1d1d",
                })))
            });
        }
        else if (path is ["users", "me", "calendarList"])
        {
            Json(context, new JsonObject
            {
                ["items"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string)c!["id"]!, ["summary"] = (string)c["summary"]!, ["description"] = (string)c["description"],
                    ["colorId"] = (string)c["colorId"]!, ["backgroundColor"] = (string)colors[(string)c["colorId"]!]!,
                }).ToArray())
            });
        }
        else if (path is ["calendars", var id, "events"])
        {
            var query = context.Request.QueryString;
            var from = DateTimeOffset.Parse(query["timeMin"]!, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(query["timeMax"]!, CultureInfo.InvariantCulture);
            var calendar = calendars.Single(c => (string)c!["id"]! == id)!;
            Json(context, new JsonObject
            {
                ["items"] = new JsonArray(Overlapping(calendar["events"]!, from, to, TimeZoneInfo.Local).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (string)e.Event["id"]!,
                    ["summary"] = (string)e.Event["subject"],
                    ["location"] = (string)e.Event["location"],
                    ["description"] = (string)e.Event["description"],
                    ["start"] = GoogleTime(e.Event["start"]!, e.Start, e.AllDay),
                    ["end"] = GoogleTime(e.Event["end"]!, e.End, e.AllDay),
                }).ToArray())
            });
        }
        else
        {
            Answer(context, 404, "text/plain", "not found");
        }
    }

    private static JsonObject GoogleTime(JsonNode given, DateTimeOffset time, bool allDay) =>
        allDay ? new JsonObject { ["date"] = (string)given! } : new JsonObject { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) };

    /// <summary>Events that overlap [from, to); all-day events (dates only) cover whole days in the given zone.</summary>
    private static IEnumerable<(JsonNode Event, DateTimeOffset Start, DateTimeOffset End, bool AllDay)> Overlapping(JsonNode events, DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone)
    {
        foreach (var e in events.AsArray())
        {
            var allDay = (bool?)e!["allDay"] ?? false;
            var start = Time((string)e["start"]!, allDay, zone);
            var end = Time((string)e["end"]!, allDay, zone);
            if (start < to && end > from)
                yield return (e, start, end, allDay);
        }
    }

    private static DateTimeOffset Time(string text, bool allDay, TimeZoneInfo zone)
    {
        if (!allDay)
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        var date = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new DateTimeOffset(date, zone.GetUtcOffset(date));
    }

    private static IEnumerable<string> Strings(JsonNode? node) => node?.AsArray().Select(n => (string)n!) ?? [];

    private static bool HasBearer(HttpListenerContext context, string token) => context.Request.Headers["Authorization"] == "Bearer " + token;

    private static void Json(HttpListenerContext context, JsonNode body) => Answer(context, 200, "application/json", body.ToJsonString());

    private static void Answer(HttpListenerContext context, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
