// Stand-in for the TPP SystmOne client's integration port (TCP 127.0.0.1:40700), which the TPP
// manager (007) talks to and which can't be had here. It answers GetCurrentActivity,
// GetOrganisationMetaData, GetCurrentSelection, PatientSearch, GetPatientRecord and
// UpdatePatientRecord from the organisation/user/patient store in tpp-store.xml (or the file named
// as the first argument); filed events are added to that store in memory for the rest of the run.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

var store = XElement.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "tpp-store.xml"));
var listener = new TcpListener(IPAddress.Loopback, 40700);
listener.Start();
Console.WriteLine("TPP integration stand-in listening on 127.0.0.1:40700");

while (true)
{
    using var client = listener.AcceptTcpClient();
    var stream = client.GetStream();
    var request = ReadRequest(stream);
    if (request == null) continue;
    var reply = Encoding.ASCII.GetBytes(OneLine(Answer(request)) + "\n");
    stream.Write(reply);
}

// Filing requests carry raw newlines, so the request ends at its closing tag, not at a newline.
static XElement? ReadRequest(NetworkStream stream)
{
    var text = new StringBuilder();
    var buffer = new byte[4096];
    int read;
    while (!text.ToString().Contains("</ClientIntegrationRequest>") && (read = stream.Read(buffer)) > 0)
        text.Append(Encoding.ASCII.GetString(buffer, 0, read));
    try { return XElement.Parse(text.ToString()); }
    catch (XmlException) { return null; }
}

// The client stops reading at the first chunk that ends in a newline, so the reply is one line.
static string OneLine(XElement reply)
{
    var text = new StringBuilder();
    var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize };
    using (var writer = XmlWriter.Create(text, settings)) reply.Save(writer);
    return text.ToString();
}

XElement Answer(XElement request)
{
    var deviceId = request.Element("DeviceID")?.Value;
    if (string.IsNullOrEmpty(deviceId)) deviceId = "DEVICE-" + Guid.NewGuid().ToString("N")[..8];
    var reply = new XElement("ClientIntegrationResponse", new XElement("DeviceID", deviceId),
        new XElement("RequestUID", request.Element("RequestUID")?.Value));

    if (request.Element("APIKey")?.Value != (string?)store.Attribute("APIKey"))
        reply.Add(new XElement("Response", new XElement("ErrorMessage", "The API key is not recognised."), new XElement("PermanentError", "true")));
    else
        reply.Add(Function(request.Element("Function")?.Value, request.Element("FunctionParameters") ?? new XElement("FunctionParameters")));
    return reply;
}

XElement Function(string? function, XElement parameters)
{
    switch (function)
    {
        case "GetCurrentActivity":
            return new XElement("Response", new XElement("Activity", store.Attribute("Selected") == null ? "Idle" : "PatientRecord"));
        case "GetOrganisationMetaData":
            return new XElement("Response", store.Element("Organisation")!.Elements());
        case "GetCurrentSelection":
            var selected = (string?)store.Attribute("Selected");
            return selected == null ? new XElement("Response") : new XElement("Response", new XElement("Identity", new XElement("NHSNumber", selected)));
        case "PatientSearch":
            return new XElement("Response", store.Elements("Patient").Where(p => Matches(p, parameters)).Select(p =>
                new XElement("Result", p.Element("Demographics")!.Elements("FirstName"), p.Element("Demographics")!.Elements("Surname"),
                    p.Element("Demographics")!.Elements("Sex"), p.Element("Demographics")!.Elements("DateOfBirth"), p.Element("Identity"))));
        case "GetPatientRecord":
        case "UpdatePatientRecord":
            var nhs = parameters.Element("Identity")?.Element("NhsNumber")?.Value;
            var patient = store.Elements("Patient").FirstOrDefault(p => p.Element("Identity")?.Element("NHSNumber")?.Value == nhs);
            if (patient == null) return Error("No patient found with NHS number " + nhs + ".");
            var leaveOpen = parameters.Element("LeaveRecordOpen") != null;
            if (function == "GetPatientRecord")
            {
                if (leaveOpen) patient.SetAttributeValue("RecordOpen", "true");
                var filter = parameters.Element("Filter");
                return new XElement("Response", patient.Element("Identity"),
                    filter == null || filter.Element("Demographics") != null ? patient.Element("Demographics") : null,
                    filter == null ? patient.Element("Clinical") : null,
                    filter?.Element("Reminders") != null ? patient.Element("Reminders") ?? new XElement("Reminders") : null);
            }
            // A record open on the desktop can only be written into with LeaveRecordOpen.
            if ((string?)patient.Attribute("RecordOpen") == "true" && !leaveOpen)
                return Error("The patient record is open on the desktop; it can only be updated with LeaveRecordOpen.");
            var events = parameters.Element("Clinical")?.Elements("Event").ToList() ?? [];
            if (patient.Element("Clinical") == null) patient.Add(new XElement("Clinical"));
            foreach (var filed in events)
            {
                var copy = new XElement(filed);
                if (copy.Attribute("DateTime") == null) copy.SetAttributeValue("DateTime", DateTime.Now.ToString("s"));
                patient.Element("Clinical")!.Add(copy);
            }
            if (leaveOpen) patient.SetAttributeValue("RecordOpen", "true");
            return new XElement("Response", new XElement("EventsFiled", events.Count));
        default:
            return Error("Function " + function + " is not supported.");
    }
}

static XElement Error(string message) => new("Response", new XElement("ErrorMessage", message));

static bool Matches(XElement patient, XElement parameters) =>
    parameters.Elements().All(p => patient.Element("Demographics")?.Element(p.Name)?.Value
        .StartsWith(p.Value, StringComparison.OrdinalIgnoreCase) == true);
