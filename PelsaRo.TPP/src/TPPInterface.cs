/*
 * Sends requests to a record system over a local TCP socket and returns its XML replies. Each
 * public method first calls GetDeviceID, which copies the API key, debug flag and any stored
 * device ID from the manager's settings into the static XMLFactory. If no ID is known yet, it
 * tries once to learn one. The method then has XMLFactory build a request, sends it through
 * CallTPP, parses the reply, logs encrypted copies when debugging is on, and adopts any DeviceID
 * the reply carries, which SetDeviceID also writes back to settings. CallTPP resends once on an
 * error reply unless told not to, and the text it returns always parses as XML.
 */
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace PelsaRo.TPP
{
    public class TPPInterface
    {
        /// <summary>
        /// Guards the bootstrap so that only one thread makes the bootstrap call, even when several
        /// requests start at once.
        /// </summary>
        private readonly object deviceIDLock = new();
        /// <summary>
        /// Set before the bootstrap call is made, so a failed bootstrap is not repeated by this
        /// instance; a later reply that carries a DeviceID can still fill deviceID.
        /// </summary>
        private bool deviceIDBootstrapAttempted;
        /// <summary>
        /// An empty string means no ID is known; every test uses IsNullOrEmpty, so empty and null
        /// are treated alike.
        /// </summary>
        private string deviceID = "";
        private readonly Manager? manager;

        public TPPInterface(Manager? manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// A non-empty ID is stored in the field and in XMLFactory, and is written to settings only
        /// when it differs, so seeing the same ID again logs nothing. Null or empty leaves the
        /// current ID in place and only logs; this is what happens when a reply has no DeviceID
        /// element.
        /// </summary>
        public void SetDeviceID(string? newID)
        {
            if (!string.IsNullOrEmpty(newID))
            {
                deviceID = newID;
                XMLFactory.DeviceID = deviceID;

                if (manager.Settings["DeviceID"] != newID)
                {
                    manager.Settings["DeviceID"] = newID;
                    Log.Write(LogLevel.Information, "New DeviceID added to Settings: " + newID);
                }
            }
            else
            {
                Log.Write(LogLevel.Information, "Attempted to SetDeviceID with a blank.");
            }
        }

        /// <summary>
        /// Runs before every request. The order is API key, debug flag, ID from settings, then
        /// bootstrap, so the bootstrap only runs when settings held no ID either.
        /// </summary>
        private void GetDeviceID()
        {
            XMLFactory.APIKey = manager.Settings["APIKey"];

            // This method only ever sets ClinDebug to true. Removing the setting does not turn
            // debug logging off for requests that follow.
            if (manager.Settings.ContainsKey("ClinDebug") && IsBool.TryParseBool(manager.Settings["ClinDebug"]))
            {
                XMLFactory.ClinDebug = true;
            }

            // The ID from settings is used only when none is held in memory, so it never
            // overwrites an ID learnt from a reply.
            if (string.IsNullOrEmpty(deviceID) && manager.Settings.ContainsKey("DeviceID"))
            {
                SetDeviceID(manager.Settings["DeviceID"]);
            }

            AttemptBootstrapDeviceID();
        }

        /// <summary>
        /// Double-checked: a cheap check without the lock, then a second check under the lock.
        /// </summary>
        private void AttemptBootstrapDeviceID()
        {
            if (!string.IsNullOrEmpty(deviceID))
            {
                return;
            }

            lock (deviceIDLock)
            {
                // Checked again under the lock because another thread may have set the ID, or made
                // the attempt, while this one waited.
                if (!string.IsNullOrEmpty(deviceID) || deviceIDBootstrapAttempted)
                {
                    return;
                }

                deviceIDBootstrapAttempted = true;

                try
                {
                    // Calls CallTPP directly rather than the public GetCurrentActivity, which
                    // would re-enter GetDeviceID.
                    string XMLResponse = CallTPP(XMLFactory.GetCurrentActivity());
                    XElement? Response = XElement.Parse(XMLResponse);
                    // An error document built by CallTPP has no top-level DeviceID element, so a
                    // failed call ends in the empty-ID branch below rather than in the catch.
                    string? bootstrapDeviceId = Response?.Element("DeviceID")?.Value;

                    if (!string.IsNullOrEmpty(bootstrapDeviceId))
                    {
                        SetDeviceID(bootstrapDeviceId);
                        Log.Write(LogLevel.Information, "TPP DeviceID bootstrap succeeded.");
                    }
                    else
                    {
                        Log.Write(LogLevel.Warning, "TPP DeviceID bootstrap returned an empty DeviceID.");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged as warnings and not rethrown, so the caller's own
                    // request still goes ahead without an ID.
                    Log.Write(LogLevel.Warning, "TPP DeviceID bootstrap failed: " + ex.Message);
                }
            }
        }

        public XElement Search(string FirstName, string Surname, string Postcode, string Telephone, string Gender, string DateOfBirth)
        {
            GetDeviceID();

            // Only FirstName, Surname and DateOfBirth reach the request; the three positions
            // between them are sent as empty strings.
            XElement clientRequest = XMLFactory.PatientSearch(FirstName, Surname, "", "", "", DateOfBirth);
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                // Debug output is written at Error level, and only encrypted copies of the request
                // and reply are logged.
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request Search:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return Search:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            // A reply without a DeviceID element gives null, which differs from any held ID.
            // SetDeviceID then only logs a blank attempt and keeps the old ID. A new non-empty
            // value replaces it.
            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        /// <summary>
        /// Returns pretty-printed text from XMLFactory.PrettyXML rather than an element, and has no
        /// debug logging.
        /// </summary>
        public string? GetAppointmentSlotsAll(DateTime? from, DateTime? to)
        {
            GetDeviceID();

            string XMLResponse = CallTPP(XMLFactory.GetAppointmentSlotsAll(from, to));
            XElement? Response = XElement.Parse(XMLResponse);

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return XMLFactory.PrettyXML(Response.ToString());
        }

        public XElement? GetCurrentDemographics(string PID)
        {
            GetDeviceID();

            XElement clientRequest = XMLFactory.GetCurrentDemographics(PID);
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request GetCurrentDemographics:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return GetCurrentDemographics:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        /// <summary>
        /// The only read that lets the caller set the timeout and turn off the resend. The timeout
        /// applies to each Receive call, not to the whole exchange. A reply that arrives in several
        /// chunks can therefore take longer than timeoutMilliseconds in total.
        /// </summary>
        public XElement? GetPatientRecord(string PID, bool leaveRecordOpen = false, int timeoutMilliseconds = 5000, bool retryOnError = true)
        {
            GetDeviceID();

            XElement clientRequest = XMLFactory.GetPatientRecord(PID, leaveRecordOpen);
            string XMLResponse = CallTPP(clientRequest, timeoutMilliseconds, retryOnError);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request GetPatientRecord:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return GetPatientRecord:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? GetDiary(DateTime? from, DateTime? to, string? site, bool? appointments, bool? visits)
        {
            GetDeviceID();

            // Each nullable filter is handed to XMLFactory unchanged.
            string? XMLResponse = CallTPP(XMLFactory.GetDiary(from, to, site, appointments, visits));
            XElement Response = XElement.Parse(XMLResponse);

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? ArriveAppointment(string NHS, string slot)
        {
            // Uses CallTPP's defaults, so an error reply causes the whole request to be sent a
            // second time.
            GetDeviceID();

            string? XMLResponse = CallTPP(XMLFactory.ArriveAppointment(NHS, slot));
            XElement Response = XElement.Parse(XMLResponse);

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? SendInAppointment(string NHS, string slotID)
        {
            GetDeviceID();

            string? XMLResponse = CallTPP(XMLFactory.SendInAppointment(NHS, slotID));
            XElement Response = XElement.Parse(XMLResponse);

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? GetPracticeData()
        {
            GetDeviceID();

            XElement clientRequest = XMLFactory.GetPracticeData();
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request GetPracticeData:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return GetPracticeData:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? CreateNewPt(string NHS, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            GetDeviceID();

            // The code system, code and term are fixed literals sent on every call; only NHS, the
            // two targets (0 by default) and leaveRecordOpen vary.
            XElement clientRequest = XMLFactory.UpdateRecordNewPt(NHS, "CTV3", "Xac8u", "Telehealth hypertension monitoring", targetSystolic, targetDiastolic, leaveRecordOpen);
            // A write, so it is sent once only, as CreateFileSummary is.
            string XMLResponse = CallTPP(clientRequest, 5000, false);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request CreateNewPt:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return CreateNewPt:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement CreateFileSummary(string NHS, PelsaRoClinData PelsaRoClinData, int CallType = 0)
        {
            GetDeviceID();
            // CallType, 0 by default, is passed straight to XMLFactory.UpdateRecordFileSummary.
            XElement clientRequest = XMLFactory.UpdateRecordFileSummary(NHS, PelsaRoClinData, CallType);
            string XMLResponse = CallTPP(clientRequest, 5000, false);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request CreateFileSummary:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return CreateFileSummary:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? GetCurrentSelection()
        {
            GetDeviceID();

            XElement clientRequest = XMLFactory.GetCurrentSelection();
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request GetCurrentSelection:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return GetCurrentSelection:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? GetCurrentActivity()
        {
            GetDeviceID();

            XElement clientRequest = XMLFactory.GetCurrentActivity();
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Request GetCurrentActivity:" + Crypto.EncryptGlobal(clientRequest.ToString()));
                Log.Write(LogLevel.Error, "DEBUG TPP Interface Data Return GetCurrentActivity:" + Crypto.EncryptGlobal(Response.ToString()));
            }

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        public XElement? GetCurrentReminders(string NHS)
        {
            GetDeviceID();

            // Unlike most reads here, this one has no debug logging.
            XElement clientRequest = XMLFactory.GetCurrentReminders(NHS);
            string XMLResponse = CallTPP(clientRequest);
            XElement? Response = XElement.Parse(XMLResponse);

            if (deviceID != Response?.Element("DeviceID")?.Value)
            {
                SetDeviceID(Response?.Element("DeviceID")?.Value);
            }

            return Response;
        }

        private static string CallTPP(XElement clientRequest, int timeoutMilliseconds = 5000, bool retryOnError = true)
        {
            // A retry resends the whole request. A write such as a filed summary could be applied
            // twice if the first attempt reached the record system but its reply was lost, so
            // CreateFileSummary and CreateNewPt pass retryOnError false.
            int attempts = retryOnError ? 2 : 1;
            // The loop always runs at least once, so this empty value is never returned as it
            // stands.
            string response = "";

            // Without retry this loop runs once; with retry it runs at most twice. After the last
            // failure, the last response is returned as an error document; text that is not XML
            // at all becomes one, so callers can always parse it.
            while (attempts-- > 0)
            {
                response = CallTPPInterface(clientRequest, timeoutMilliseconds);

                if (!IsError(response))
                {
                    return response;
                }

                // Every failed attempt is logged, the last one included, so with retry on a single
                // request can log two errors.
                LogTPPError(clientRequest, response);
            }

            // The error document built below does not include the raw text. That text has already
            // been logged in encrypted form by LogTPPError.
            try
            {
                XElement.Parse(response);
            }
            catch (Exception)
            {
                return BuildErrorResponse("The TPP reply could not be read.");
            }

            return response;
        }

        /// <summary>
        /// Opens a new connection for each request. The request is sent as a single unformatted
        /// line ending in a newline, and the reply is read until a chunk ends with a line feed.
        /// </summary>
        private static string CallTPPInterface(XElement clientRequest, int timeoutMilliseconds)
        {
            string response = "";

            try
            {
                string requestText = clientRequest.ToString(SaveOptions.DisableFormatting);
                requestText += Environment.NewLine;
                // ASCII encoding turns any character outside ASCII into '?', both here and when
                // the reply is decoded.
                byte[] msg = System.Text.Encoding.ASCII.GetBytes(requestText);
                byte[] readBuffer = new byte[256];

                using Socket? socket = ConnectSocket("127.0.0.1", 40700);

                // ConnectSocket throws when Connect fails, and the outer catch turns that into an
                // error document. Null comes back only when Connect returned but Connected is
                // false.
                if (socket == null)
                {
                    string errorMessage = "Failed to connect Socket.";
                    Log.Write(LogLevel.Error, "Failed to connect Socket for function " + GetFunctionName(clientRequest) + ".");
                    return BuildErrorResponse(errorMessage);
                }

                // A Receive that waits longer than this throws a SocketException with code
                // TimedOut.
                socket.ReceiveTimeout = timeoutMilliseconds;

                if (socket.Connected)
                {
                    socket.Send(msg, msg.Length, SocketFlags.None);

                    int bytesRead = 0;
                    // Example: a 600-byte reply ending in a line feed is read as 256, 256 and 88
                    // bytes. The last byte of the third chunk is 10, so the loop stops. A read of
                    // 0 bytes means the other side closed, and whatever was gathered so far is
                    // kept.
                    do
                    {
                        try
                        {
                            bytesRead = socket.Receive(readBuffer, readBuffer.Length, SocketFlags.None);
                        }
                        catch (SocketException socketEx)
                        {
                            // Only these three codes are logged and let reading go on. TimedOut
                            // and all other codes end the call with an error document. continue
                            // jumps to the loop condition, which still holds the previous read's
                            // count. If no read has succeeded yet that count is 0, the loop ends,
                            // and the empty text is later treated as an error by IsError.
                            if (socketEx.SocketErrorCode == SocketError.WouldBlock
                                || socketEx.SocketErrorCode == SocketError.IOPending
                                || socketEx.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                            {
                                Log.Write(LogLevel.Error, "Socket Error for function " + GetFunctionName(clientRequest) + ": " + socketEx.SocketErrorCode.ToString() + "\r\rFB Monitor - Increase Timeout?");
                            }
                            else
                            {
                                LogTPPException(clientRequest, socketEx);
                                return BuildErrorResponse(socketEx.Message);
                            }

                            continue;
                        }

                        response += System.Text.Encoding.ASCII.GetString(readBuffer, 0, bytesRead);
                    } while (bytesRead > 0 && readBuffer[bytesRead - 1] != 10);

                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(false);
                    socket.Close();
                    socket.Dispose();
                }
                else
                {
                    string errorMessage = "Failed to connect Socket. FB Monitor - Unexpected error.";
                    Log.Write(LogLevel.Error, "Failed to connect Socket for function " + GetFunctionName(clientRequest) + ". FB Monitor - Unexpected error.");
                    return BuildErrorResponse(errorMessage);
                }
            }
            catch (Exception ex)
            {
                LogTPPException(clientRequest, ex);
                return BuildErrorResponse(ex.Message);
            }

            // Raw reply text is returned unchecked; CallTPP decides whether it counts as an error.
            return response;
        }

        /// <summary>
        /// The function name and error message are logged in plain text. The request and reply are
        /// logged only in encrypted form.
        /// </summary>
        private static void LogTPPError(XElement clientRequest, string response)
        {
            string functionName = GetFunctionName(clientRequest);
            string errorMessage = ExtractErrorMessage(response);

            Log.Write(LogLevel.Error, $"TPP {functionName} error: {errorMessage}");

            string encryptedRequest = EncryptRequestPayload(clientRequest);
            if (!string.IsNullOrEmpty(encryptedRequest))
            {
                Log.Write(LogLevel.Error, $"TPP {functionName} request (encrypted): {encryptedRequest}");
            }

            if (!string.IsNullOrEmpty(response))
            {
                Log.Write(LogLevel.Error, $"TPP {functionName} response (encrypted): {Crypto.EncryptGlobal(response)}");
            }
        }

        /// <summary>
        /// Logs the stack trace in plain text and the request in encrypted form. No reply exists at
        /// this point, so none is logged.
        /// </summary>
        private static void LogTPPException(XElement clientRequest, Exception exception)
        {
            string functionName = GetFunctionName(clientRequest);

            Log.Write(LogLevel.Error, $"TPP {functionName} exception: {exception.Message}");

            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                Log.Write(LogLevel.Error, exception.StackTrace);
            }

            string encryptedRequest = EncryptRequestPayload(clientRequest);
            if (!string.IsNullOrEmpty(encryptedRequest))
            {
                Log.Write(LogLevel.Error, $"TPP {functionName} request (encrypted): {encryptedRequest}");
            }
        }

        private static string ExtractErrorMessage(string response)
        {
            try
            {
                // Looks for ErrorMessage inside Response under the root element, the same path
                // IsError checks and BuildErrorResponse creates.
                XElement? errorMessage = XElement.Parse(response)?.Element("Response")?.Element("ErrorMessage");
                return errorMessage?.Value ?? "Unknown error";
            }
            catch (Exception)
            {
                // When the reply is not XML, only its encrypted copy is logged, since it may carry
                // patient data.
                return "Reply is not XML";
            }
        }

        /// <summary>
        /// Reads the Function child of the request's root element. It falls back to a fixed name so
        /// that log lines are never left without one.
        /// </summary>
        private static string GetFunctionName(XElement clientRequest)
        {
            string? functionValue = clientRequest?.Element("Function")?.Value;
            return functionValue ?? "UnknownFunction";
        }

        /// <summary>
        /// Unformatted text keeps the encrypted log entry to the same single-line form that is sent
        /// on the socket.
        /// </summary>
        private static string EncryptRequestPayload(XElement clientRequest)
        {
            if (clientRequest == null)
            {
                return string.Empty;
            }

            return Crypto.EncryptGlobal(clientRequest.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Output has the shape ClientIntegrationResponse &gt; Response &gt; ErrorMessage plus
        /// OutcomeUnknown. IsError recognises that path, so a built error is always treated as a
        /// failure and is resent when retry is allowed.
        /// </summary>
        private static string BuildErrorResponse(string message)
        {
            return new XElement("ClientIntegrationResponse",
                new XElement("Response",
                    new XElement("ErrorMessage", message),
                    new XElement("OutcomeUnknown", true)
                )
            ).ToString();
        }

        /// <summary>
        /// The server is parsed as a literal IP address, with no name lookup. If Connect throws,
        /// the socket is disposed and the exception rethrown to the caller.
        /// </summary>
        private static Socket? ConnectSocket(string server, int port)
        {
            Socket socketClient;
            IPAddress ipAddress = IPAddress.Parse(server);
            IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);
            Socket s = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                s.Connect(remoteEP);
            }
            catch
            {
                s.Dispose();
                throw;
            }

            if (s.Connected)
            {
                socketClient = s;
            }
            else
            {
                return null;
            }

            return socketClient;
        }

        /// <summary>
        /// Text that does not parse, including an empty string, counts as an error, as does a reply
        /// with Response/ErrorMessage under its root. For example, a parsed reply without that
        /// element gives false, while "" gives true.
        /// </summary>
        private static bool IsError(string text)
        {
            try
            {
                XElement? errorMessage = XElement.Parse(text)?.Element("Response")?.Element("ErrorMessage");

                if (errorMessage != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }
    }
}
