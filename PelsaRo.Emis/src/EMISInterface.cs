/*
 * Wraps a COM patient-access client: it creates the client, signs in lazily through
 * InitializeWithID, then runs patient lookups, demographics, organisation and medical record
 * queries, and files records. Every public operation first calls GetSettings, which copies
 * configured values into static XMLFactory fields, signs in, and caches a successful result; the
 * SessionID that sign-in returns is passed to each later COM call. COM outcome codes arrive as
 * objects, are turned into text by ComValue and are switched on. Outcome "4" means signed in, and
 * "1" means success for the other calls. Failures are audited through manager.Audit and logged.
 * The XML methods return an ErrorMessageXML element instead of throwing, and the Result methods
 * return Success false. Two lookups re-initialise once and retry when the session has expired.
 */
using EM_PACC;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;
using static PelsaRo.Utilities.Audit;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;
using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace PelsaRo.Emis
{
    internal class EMISInterface
    {
        // Instance fields
        private IPatientAccessEMISWebV4_3 emis;
        /// <summary>
        /// Passed as the first argument of every InitializeWithID call; nothing here changes it.
        /// </summary>
        private int SystemType = 2;
        /// <summary>
        /// UCI and VolGroup stay empty strings and are passed as they are to each InitializeWithID
        /// call.
        /// </summary>
        private string UCI = string.Empty;
        private string VolGroup = string.Empty;
        /// <summary>
        /// CDB through SessionID receive the out values of InitializeWithID, and each sign-in
        /// overwrites them, including a re-initialisation after an expired session. The CDB field
        /// holds what the component reports, which is separate from XMLFactory.CDB, the configured
        /// value that is sent. SessionID is cast to string for every later COM call, so it must
        /// hold a string or null.
        /// </summary>
        private object CDB;
        private object ProductNm;
        private object Version;
        private object LoginID;
        private object SessionID;
        /// <summary>
        /// Starts as a failure so that the first GetSettings call signs in; a later success is
        /// stored here and reused.
        /// </summary>
        private Result<bool> settingsLoaded = new Result<bool>() { Success = false, ResultCode = Code.CC_GetSettingsDone_Failed };

        private readonly Manager manager;
        public Interface.Settings Settings { get; set; }

        public EMISInterface(Manager manager)
        {
            this.manager = manager;

            // A false return and a null client both lead to the diagnostic log lines and an
            // InvalidOperationException. An instance that is constructed therefore always holds a
            // client in emis.
            if (!TryCreateClient(out var client, out var exception) || client == null)
            {
                // The type names, GUIDs and process and OS bitness are written to the log next to
                // the failure, for diagnosis on the affected machine.
                Log.Write(LogLevel.Information,
                    $"EMIS class type: {typeof(PatientAccessEMISWebV4_3).FullName}, GUID: {typeof(PatientAccessEMISWebV4_3).GUID}");
                Log.Write(LogLevel.Information,
                    $"EMIS interface type: {typeof(IPatientAccessEMISWebV4_3).FullName}, GUID: {typeof(IPatientAccessEMISWebV4_3).GUID}");
                Log.Write(LogLevel.Information,
                    $"Is64BitProcess={Environment.Is64BitProcess}, Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}");

                // If TryCreateClient succeeded but gave null, there is no exception, so a
                // substitute is built to serve as the inner exception and as the log text.
                var friendly = exception
                    ?? new InvalidOperationException("The EMIS COM component returned no client instance.");

                Log.Write(LogLevel.Critical,
                    "EMIS is not available on this machine. " + friendly);

                throw new InvalidOperationException(
                    "EMIS is not available on this machine.",
                    friendly);
            }

            emis = client;
        }

        /// <summary>
        /// Probes availability by creating a throwaway client and releasing it again. It does not
        /// go through the constructor, so it never throws for a missing component and returns the
        /// reason in errorMessage instead.
        /// </summary>
        internal static bool IsAvailable(out string errorMessage)
        {
            IPatientAccessEMISWebV4_3 client = null;

            try
            {
                if (TryCreateClient(out client, out var exception) && client != null)
                {
                    errorMessage = string.Empty;
                    return true;
                }

                errorMessage = exception?.Message ?? "The EMIS COM component could not be created.";
                return false;
            }
            finally
            {
                // Only a created client is non-null here, so the release runs only after a
                // successful probe. IsComObject is false for the managed class that ClientType
                // falls back to, and that case skips the release. Errors during release are
                // swallowed so they cannot change the probe's answer.
                if (client != null && Marshal.IsComObject(client))
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(client);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Catches every exception from type lookup, activation or the cast and hands it back
        /// through the out parameter. The constructor and IsAvailable then each decide how to
        /// react.
        /// </summary>
        private static bool TryCreateClient(out IPatientAccessEMISWebV4_3 client, out Exception exception)
        {
            try
            {
                client = (PatientAccessEMISWebV4_3)Activator.CreateInstance(ClientType());

                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                client = null;
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// The COM class from its CLSID; where the runtime has no COM activation (Mono), the class
        /// that the EM_PACC assembly itself holds.
        /// </summary>
        private static Type ClientType()
        {
            try
            {
                // GetTypeFromCLSID does not check that the class is registered. An unregistered
                // component therefore surfaces as an exception from Activator.CreateInstance in
                // TryCreateClient, not here.
                return Marshal.GetTypeFromCLSID(new Guid("A89DCB7B-2E8E-464C-ADBE-91AC13590F1D"));
            }
            catch (PlatformNotSupportedException)
            {
                return typeof(PatientAccessEMISWebV4_3);
            }
        }

        /// <summary>
        /// Returns the sign-in state that every public operation checks first. The values it stores
        /// in the static XMLFactory fields are the ones that the session-expiry retries in
        /// GetCurrentSelection and GetMatchedPatient read back later.
        /// </summary>
        private Result<bool> GetSettings()
        {
            string Result = string.Empty;
            // A successful sign-in is cached in settingsLoaded and returned as is on later calls.
            // A failure is stored too but does not short-circuit, so the next call tries
            // InitializeWithID again.
            if (!this.settingsLoaded.Success)
            {
                // Only tbUsername is checked for presence, and its absence produces the generic
                // GetSettings error below. The other keys are read by indexer without a check.
                if (manager.Settings.ContainsKey("tbUsername"))
                {
                    // This method only ever sets ClinDebug to true; a false or missing setting
                    // leaves whatever value XMLFactory already holds.
                    if (manager.Settings.ContainsKey("ClinDebug") && IsBool.TryParseBool(manager.Settings["ClinDebug"]))
                    {
                        XMLFactory.ClinDebug = true;
                    }
                    XMLFactory.tbUsername = manager.Settings["tbUsername"];
                    XMLFactory.SupplierID = manager.Settings["SupplierID"];
                    XMLFactory.validationSalt = manager.Settings["validationSalt"];
                    XMLFactory.tbReceivingOrganisation = manager.Settings["tbReceivingOrganisation"];
                    XMLFactory.tbSendingOrganisation = manager.Settings["tbSendingOrganisation"];
                    XMLFactory.auditIdentity = manager.Settings["auditIdentity"];
                    XMLFactory.tbWebServerAddress = manager.Settings["tbWebServerAddress"];
                    XMLFactory.CDB = manager.Settings["CDB"];
                    XMLFactory.PersonRefID = manager.Settings["PersonRefID"];
                    XMLFactory.PersonGUID = manager.Settings["PersonGUID"];
                    XMLFactory.LocationRefID = manager.Settings["LocationRefID"];
                    XMLFactory.LocationGUID = manager.Settings["LocationGUID"];
                    XMLFactory.LocationName = manager.Settings["LocationName"];
                    XMLFactory.LocationTypeDescription = manager.Settings["LocationTypeDescription"];
                    XMLFactory.LocationTypeRefID = manager.Settings["LocationTypeRefID"];
                    XMLFactory.LocationTypeGUID = manager.Settings["LocationTypeGUID"];
                    XMLFactory.tbThumbprint = manager.Settings["tbThumbprint"];

                    // The values sent are read back from XMLFactory, not straight from the
                    // settings, which is the same source the retry paths use.
                    string supplierID = XMLFactory.SupplierID;
                    string webServerAddress = XMLFactory.tbWebServerAddress;
                    string cdb = XMLFactory.CDB;

                    object displayText;
                    object outcome;

                    // The out values land in the instance fields, so the SessionID that all later
                    // calls use comes from here.
                    emis.InitializeWithID(SystemType, webServerAddress, UCI, VolGroup, cdb, supplierID, out CDB, out ProductNm, out Version, out LoginID, out displayText, out outcome, out SessionID);

                    // The outcome is compared as text; for example, a boxed 4 becomes "4" and
                    // reaches the success case.
                    string outcomeStr = ComValue(outcome);
                    if (!string.IsNullOrEmpty(outcomeStr))
                    {
                        switch (outcomeStr)
                        {
                            case "-1":
                                Result = $"InitializeWithID Failed -Outcome - 1 - Error: " + ComValue(displayText);
                                break;
                            case "1":
                                Result = $"InitializeWithID - Outcome 1 - Initialise Succesful - Awaiting Login?";
                                break;
                            case "2":
                                Result = $"InitializeWithID Failed - Outcome 2 - Unable to connect to server";
                                break;
                            case "3":
                                Result = $"InitializeWithID Failed - Outcome 3 - Unmatched Supplier ID";
                                break;
                            // Only outcome 4 counts as signed in. Outcome 1 is stored as a failure
                            // even though its message says initialise succeeded, so the next call
                            // runs InitializeWithID again.
                            case "4":
                                manager.Audit.Add(Code.CC_GetSettingsDone_Success, "InitializeWithID Success - Outcome 4 - AutoLogin Success");
                                this.settingsLoaded = new Result<bool> { Success = true, Data = true, ResultCode = Code.CC_GetSettingsDone_Success };
                                return this.settingsLoaded;
                            default:
                                Result = "InitializeWithID Failed - Outcome: " + ComValue(outcome) + " Error:" + ComValue(displayText);
                                break;
                        }
                    }
                    else
                    {
                        Result = $"EMIS Interface Error InitializeWithID Outcome IsNullOrEmpty";
                    }
                }
                else
                {
                    Result = $"EMIS Interface Error GetSettings";
                }

                // Every path other than outcome 4, including missing settings, ends here: it is
                // audited, logged and stored with Success false, which makes the next call retry.
                manager.Audit.Add(Code.CC_GetSettingsDone_Failed, Result);
                Log.Write(LogLevel.Error, Result);
                this.settingsLoaded = new Result<bool> { Success = false, Data = false, ErrorMessage = Result, ResultCode = Code.CC_GetSettingsDone_Failed };
                return this.settingsLoaded;
            }
            else
            {
                return this.settingsLoaded;
            }
        }
        /// <summary>
        /// Returns the numeric ID of the patient currently selected in the client. Success needs
        /// outcome "1" and a non-zero ID.
        /// </summary>
        public Result<int> GetCurrentSelection()
        {
            string Result;
            Result<bool> EmisInit = GetSettings();
            if (EmisInit.Success)
            {
                object matchedDetailsXML;
                object displayText;
                int currentPtID = 0;
                // For this call the outcome code comes back in displayText and the message text in
                // matchedDetailsXML, and the switch below reads them that way.
                emis.GetCurrentPatientID((string)SessionID, out currentPtID, out matchedDetailsXML, out displayText);

                // An expired session is recognised only by outcome "2" together with the literal
                // text "Session has expired" in the detail, matched ordinally and
                // case-sensitively. Any other outcome 2 is reported as access denied.
                if (ComValue(displayText) == "2" && !string.IsNullOrEmpty(ComValue(matchedDetailsXML)) && ComValue(matchedDetailsXML).IndexOf("Session has expired", StringComparison.Ordinal) != -1)
                {
                    // Session has expired, we need to Initialise again and reconnect
                    string supplierID = XMLFactory.SupplierID;
                    string webServerAddress = XMLFactory.tbWebServerAddress;
                    string cdb = XMLFactory.CDB;

                    // The re-initialisation refreshes SessionID but leaves settingsLoaded
                    // unchanged, and only one retry is made. Whatever the second call returns goes
                    // through the switch below.
                    emis.InitializeWithID(SystemType, webServerAddress, UCI, VolGroup, cdb, supplierID, out CDB, out ProductNm, out Version, out LoginID, out matchedDetailsXML, out displayText, out SessionID);

                    // Once initialised we want to relogin and try again
                    emis.GetCurrentPatientID((string)SessionID, out currentPtID, out matchedDetailsXML, out displayText);
                }

                switch (ComValue(displayText))
                {
                    case "-1":
                        Result = $"GetCurrentPatientID Failed - Outcome -1 - Error: " + ComValue(matchedDetailsXML);
                        break;

                    case "1":
                        // Outcome 1 with an ID of 0 still counts as a failure; for example,
                        // displayText "1" with currentPtID 0 gives the CurrentPtID Empty message.
                        if (currentPtID == 0)
                        {
                            Result = $"GetCurrentPatientID Failed - CurrentPtID Empty - Outcome: " + ComValue(displayText) + " Error: " + ComValue(matchedDetailsXML);
                            break;
                        }
                        else
                        {
                            return new Result<int> { Success = true, Data = currentPtID, ErrorMessage = ComValue(displayText), ResultCode = Code.CC_Results_Success };
                        }

                    case "2":
                        Result = $"GetCurrentPatientID Failed - Outcome 2 - Error: Access Denied " + ComValue(matchedDetailsXML);
                        break;

                    case "3":
                        Result = $"GetCurrentPatientID Failed - Outcome 3 - Error: No patient currently selected. " + ComValue(matchedDetailsXML);
                        break;

                    default:
                        Result = $"GetCurrentPatientID Failed - Outcome: " + ComValue(displayText) + " Error: Access Denied " + ComValue(matchedDetailsXML);
                        break;
                }

                Log.Write(LogLevel.Error, Result);
                return new Result<int> { Success = false, ErrorMessage = Result, ResultCode = Code.CC_Results_Failed };
            }
            else
            {
                Result = $"EMIS Interface Error - GetCurrentPatientID" + EmisInit.ErrorMessage;
                Log.Write(LogLevel.Error, Result);
                return new Result<int> { Success = false, ErrorMessage = Result, ResultCode = Code.CC_Results_Failed };
            }
        }
        /// <summary>
        /// Looks up a patient by MatchTerm and returns the component's XML as a string. The outcome
        /// code is in displayText, and error text is in emisDataResult.
        /// </summary>
        public Result<string> GetMatchedPatient(string MatchTerm)
        {
            string Result;
            Result<bool> EmisInit = GetSettings();
            if (EmisInit.Success)
            {
                object emisDataResult;
                object matchedDetailsXML;
                object displayText;

                emis.GetMatchedPatient((string)SessionID, MatchTerm, out matchedDetailsXML, out emisDataResult, out displayText);

                // Uses the same single expiry retry as GetCurrentSelection, keyed on outcome 2 and
                // the expiry text in emisDataResult.
                if (displayText.ToString() == "2" && !string.IsNullOrEmpty(ComValue(emisDataResult)) && ComValue(emisDataResult).IndexOf("Session has expired", StringComparison.Ordinal) != -1)
                {
                    // Session has expired, we need to Initialise again and reconnect
                    string supplierID = XMLFactory.SupplierID;
                    string webServerAddress = XMLFactory.tbWebServerAddress;
                    string cdb = XMLFactory.CDB;

                    emis.InitializeWithID(SystemType, webServerAddress, UCI, VolGroup, cdb, supplierID, out CDB, out ProductNm, out Version, out LoginID, out emisDataResult, out displayText, out SessionID);

                    // Once initialised we want to relogin and try again
                    emis.GetMatchedPatient((string)SessionID, MatchTerm, out matchedDetailsXML, out emisDataResult, out displayText);
                }

                switch (displayText.ToString())
                {
                    case "-1":
                        Result = $"GetMatchedPatient Failed - Outcome -1 - Error: " + ComValue(emisDataResult);
                        break;

                    case "1":
                        string resultString = ComValue(matchedDetailsXML);
                        // A success outcome with blank XML is still returned as a failure. It
                        // carries the same result code as the other failures but is not logged.
                        if (string.IsNullOrWhiteSpace(resultString))
                        {
                            return new Result<string>
                            {
                                Success = false,
                                ErrorMessage = "GetMatchedPatient returned an empty response.",
                                ResultCode = Code.CC_GetMatchedPatientFailedExcp
                            };
                        }
                        // In debug mode the matched patient XML reaches the log only after
                        // Crypto.EncryptGlobal.
                        if (XMLFactory.ClinDebug)
                        {
                            Log.Write(LogLevel.Error, $"DEBUG EMIS Interface Data Return GetMatched:" + Crypto.EncryptGlobal(resultString));
                        }
                        return new Result<string>
                        {
                            Success = true,
                            Data = resultString,
                            ErrorMessage = ComValue(displayText),
                            ResultCode = Code.CC_Results_Success
                        };
                    case "2":
                        Result = $"GetMatchedPatient Failed - Outcome 2 - Error: Access Denied " + ComValue(emisDataResult);
                        break;

                    case "3":
                        Result = $"GetMatchedPatient Failed - Outcome 3 - Error: No patient found. " + ComValue(emisDataResult);
                        break;

                    default:
                        Result = $"GetMatchedPatient Failed - Outcome: " + ComValue(displayText) + " Error: Access Denied " + ComValue(emisDataResult);
                        break;
                }
                Log.Write(LogLevel.Error, Result);
                return new Result<string> { Success = false, ErrorMessage = Result, ResultCode = Code.CC_GetMatchedPatientFailedExcp };
            }
            else
            {
                Result = $"EMIS Interface Error - GetMatchedPatient " + EmisInit.ErrorMessage;
                Log.Write(LogLevel.Error, Result);
                return new Result<string> { Success = false, ErrorMessage = Result, ResultCode = Code.CC_GetMatchedPatientFailedExcp };
            }
        }
        /// <summary>
        /// Fetches one patient's demographics as XML. Every failure comes back as an
        /// ErrorMessageXML element instead of an exception, so callers must inspect the element.
        /// Only XElement.Parse on malformed text can throw out of this method.
        /// </summary>
        public XElement GetCurrentDemographics(string PID)
        {
            string Result;
            Result<bool> EmisInit = GetSettings();
            if (EmisInit.Success)
            {
                // PID arrives as text and must parse as an int. For example, "123" continues with
                // 123, while "12a" sets the message and falls through past the else to Handle.
                if (!int.TryParse(PID, out int pID))
                {
                    Result = "PID not an Interger?";
                }
                else
                {
                    object emisDataResult;
                    object displayText;
                    object responseCode;

                    emis.GetPatientDemographics((string)SessionID, pID, out emisDataResult, out displayText, out responseCode);
                    // Here the outcome code is in responseCode and the error text in displayText.
                    // Case "1" breaks out to check the data, and every other case jumps to Handle.
                    switch (responseCode.ToString())
                    {
                        case "-1":
                            Result = $"GetPatientDemographics Failed for PID:{PID} - Outcome -1 - Error: " + ComValue(displayText);
                            goto Handle;

                        case "1":
                            break;

                        case "2":
                            Result = $"GetPatientDemographics Failed - Outcome 2 - Error: Access Denied " + ComValue(displayText);
                            goto Handle;
                        case "3":
                            Result = $"GetPatientDemographics Failed - Outcome 3 - Error: No patient currently selected. " + ComValue(displayText);
                            goto Handle;
                        default:
                            Result = $"GetPatientDemographics Failed - Outcome: " + ComValue(responseCode) + " Error: Access Denied " + ComValue(displayText);
                            goto Handle;
                    }

                    // The null and empty checks run before the success audit. A whitespace-only
                    // string passes them, so it records a success audit entry and then, through
                    // Handle, a failure entry.
                    if (emisDataResult == null || string.IsNullOrEmpty((string)emisDataResult))
                    {
                        Result = $"GetPatientDemographics Failed - Demographics XML Null or Empty - Outcome: " + ComValue(responseCode) + " Error: " + ComValue(displayText);
                    }
                    else
                    {
                        manager.Audit.Add(Code.CC_Results_Success, "GetPatientDemographics - Success - PID:" + PID);
                        string resultString = ComValue(emisDataResult);
                        if (string.IsNullOrWhiteSpace(resultString))
                        {
                            Result = $"GetPatientDemographics returned an empty XML response for PID:{PID}";
                            goto Handle;
                        }

                        // Malformed XML makes XElement.Parse throw, and that exception is not
                        // caught here.
                        return XElement.Parse(resultString);
                    }
                }
            }
            else
            {
                Result = "EMIS Interface Error - GetPatientDemographics " + EmisInit.ErrorMessage;
            }

        // All failure paths meet here: they are audited with CC_Results_Failed, logged, and
        // returned as the error element.
        Handle:
            manager.Audit.Add(Code.CC_Results_Failed, Result);
            Log.Write(LogLevel.Error, Result);
            return ErrorMessageXML(Result);
        }
        /// <summary>
        /// Returns the organisation XML for the signed-in session; no patient ID is involved.
        /// </summary>
        public XElement GetOrganisationV2()
        {
            XElement OrgV2;
            string Result;
            Result<bool> EmisInit = GetSettings();
            if (EmisInit.Success)
            {
                object emisDataResult;
                object displayText;
                object responseCode;

                emis.GetOrganisationV2((string)SessionID, out emisDataResult, out displayText, out responseCode);

                // There is no case for 3 here, so outcome 3 falls to the default message.
                switch (responseCode.ToString())
                {
                    case "-1":
                        Result = $"GetOrganisationV2 Failed - Outcome -1 - Error: " + ComValue(displayText);
                        goto Handle;

                    case "1":
                        break;

                    case "2":
                        Result = $"GetOrganisationV2 Failed - Outcome 2 - Error: Access Denied " + ComValue(displayText);
                        goto Handle;

                    default:
                        Result = $"GetOrganisationV2 Failed - Outcome: " + ComValue(responseCode) + " Error: Access Denied " + ComValue(displayText);
                        goto Handle;
                }

                // Uses the same null, empty and whitespace checks as GetCurrentDemographics.
                // Success is audited as CC_SetOrgIDSucceeded before the whitespace check.
                if (emisDataResult == null || string.IsNullOrEmpty((string)emisDataResult))
                {
                    Result = $"GetOrganisationV2 Failed - Demographics XML Null or Empty - Outcome: " + ComValue(responseCode) + " Error: " + ComValue(displayText);
                }
                else
                {
                    manager.Audit.Add(Code.CC_SetOrgIDSucceeded, $"GetOrganisationV2 - Success");
                    string resultString = ComValue(emisDataResult);
                    if (string.IsNullOrWhiteSpace(resultString))
                    {
                        Result = $"GetOrganisationV2 returned an empty XML response.";
                        goto Handle;
                    }

                    OrgV2 = XElement.Parse(resultString);
                    if (XMLFactory.ClinDebug)
                    {
                        Log.Write(LogLevel.Error, $"DEBUG EMIS Interface Data Return GetOrgv2:" + Crypto.EncryptGlobal(OrgV2.ToString()));
                    }
                    return OrgV2;
                }
            }
            else
            {
                Result = $"EMIS Interface Error - GetOrganisationV2 " + EmisInit.ErrorMessage;
            }

        // Failures here are audited with CC_SetOrgIDFailed, not CC_Results_Failed.
        Handle:
            manager.Audit.Add(Code.CC_SetOrgIDFailed, Result);
            Log.Write(LogLevel.Error, Result);
            return ErrorMessageXML(Result);
        }
        /// <summary>
        /// Fetches a patient's coded medical record XML by numeric PID, using the same parse,
        /// switch and Handle pattern as GetCurrentDemographics.
        /// </summary>
        public XElement GetMR(string PID)
        {
            XElement Mr;
            string Result;
            Result<bool> EmisInit = GetSettings();
            if (EmisInit.Success)
            {
                if (!int.TryParse(PID, out int pID))
                {
                    Result = "PID not an Interger?";
                }
                else
                {
                    object codedRecordXML;
                    object displayText;
                    object responseCode;

                    emis.GetMedicalRecord((string)SessionID, pID, out codedRecordXML, out displayText, out responseCode);

                    switch (responseCode.ToString())
                    {
                        case "-1":
                            Result = $"GetMedicalRecord Failed for PID:{PID} - Outcome -1 - Error: " + ComValue(displayText);
                            goto Handle;

                        case "1":
                            break;

                        case "2":
                            Result = $"GetMedicalRecord Failed - Outcome 2 - Error: Access Denied " + ComValue(displayText);
                            goto Handle;

                        case "3":
                            Result = $"GetMedicalRecord Failed - Outcome 3 - Error: No patient currently selected. " + ComValue(displayText);
                            goto Handle;

                        default:
                            Result = $"GetMedicalRecord Failed - Outcome: " + ComValue(responseCode) + " Error: Access Denied " + ComValue(displayText);
                            goto Handle;
                    }

                    if (codedRecordXML == null || string.IsNullOrEmpty((string)codedRecordXML))
                    {
                        Result = $"GetMedicalRecord Failed - codedRecord XML Null or Empty - Outcome: " + ComValue(responseCode) + " Error: " + ComValue(displayText);
                    }
                    else
                    {
                        manager.Audit.Add(Code.CC_EBCS_MR_Success, "GetMedicalRecord - Success - PID:" + PID);
                        string resultString = ComValue(codedRecordXML);
                        if (string.IsNullOrWhiteSpace(resultString))
                        {
                            Result = $"GetMedicalRecord returned an empty XML response for PID:{PID}";
                            goto Handle;
                        }

                        Mr = XElement.Parse(resultString);
                        // Debug logging encrypts the parsed record before writing it.
                        if (XMLFactory.ClinDebug)
                        {
                            Log.Write(LogLevel.Error, $"DEBUG EMIS Interface Data Return GetMR:" + Crypto.EncryptGlobal(Mr.ToString()));
                        }
                        return Mr;
                    }
                }
            }
            else
            {
                Result = "EMIS Interface Error - GetMedicalRecord " + EmisInit.ErrorMessage;
            }

        // Medical record failures are audited under CC_EBCS_CreateFileRecord_Failed, the same code
        // that FileRecord uses.
        Handle:
            manager.Audit.Add(Code.CC_EBCS_CreateFileRecord_Failed, Result);
            Log.Write(LogLevel.Error, Result);
            return ErrorMessageXML(Result);
        }
        /// <summary>
        /// Builds a filing request with XMLFactory.UpdateRecord, first argument 1, from the
        /// clinical data and files it through FileRecord. When CallType is omitted it is 0, because
        /// [Optional] on an int supplies default(int). NHS is not read.
        /// </summary>
        public Result<bool> CreateFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, [Optional] int CallType)
        {
            // GetSettings runs before UpdateRecord, so the XMLFactory fields are filled from the
            // manager's settings by the time the record is built. Its result is checked later,
            // inside FileRecord.
            Result<bool> EmisInit = GetSettings();
            XElement FileRec = XMLFactory.UpdateRecord(1, PID, PelsaRoClinData, CallType);
            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, $"DEBUG EMIS Interface Data Input - CreateFileSummary:" + Crypto.EncryptGlobal(FileRec.ToString()));
            }
            return FileRecord(PID, FileRec.ToString());
        }
        /// <summary>
        /// Files a new-patient request through UpdateRecord with first argument 0 and call type 0;
        /// the clinical data carries only the blood pressure targets.
        /// </summary>
        public Result<bool> CreateNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0)
        {
            Result<bool> EmisInit = GetSettings();
            // Targets at or below zero become empty strings; for example, 140 and 0 give TargetSBP
            // "140" and TargetDBP "".
            var PelsaRoClinData = new PelsaRoClinData
            {
                TargetSBP = targetSystolic > 0 ? targetSystolic.ToString() : string.Empty,
                TargetDBP = targetDiastolic > 0 ? targetDiastolic.ToString() : string.Empty
            };
            XElement FileRec = XMLFactory.UpdateRecord(0, PID, PelsaRoClinData, 0);
            if (XMLFactory.ClinDebug)
            {
                Log.Write(LogLevel.Error, $"DEBUG EMIS Interface Data Input - CreateNewPt:" + Crypto.EncryptGlobal(FileRec.ToString()));
            }
            return FileRecord(PID, FileRec.ToString());
        }
        /// <summary>
        /// Sends a ClientIntegrationRequest XML string for PID under the application name "PASS"
        /// and maps the outcome to Result&lt;bool&gt;. Success needs outcome "1".
        /// </summary>
        public Result<bool> FileRecord(string PID, string ClientIntegrationRequest)
        {
            string Result;
            string appName = "PASS";
            Result<bool> EmisInit = GetSettings();
            object emisDataResult = null;
            object responseCode = null;

            if (EmisInit.Success)
            {
                // PID is only checked for null or empty and is passed to the component as text,
                // without parsing.
                if (string.IsNullOrEmpty(PID))
                {
                    Result = "PID is blank?";
                }
                else
                {
                    // Only this COM call is guarded. An exception is logged with the encrypted
                    // request payload, audited, and returned at once without reaching Handle.
                    try
                    {
                        emis.FileRecord((string)SessionID, appName, PID, ClientIntegrationRequest, "", out emisDataResult, out responseCode);
                    }
                    catch (Exception e)
                    {
                        Result = $"FileRecord Exception for PID:{PID} - " + e.Message;
                        LogEmisError("FileRecord", Result, ClientIntegrationRequest, responseCode, emisDataResult, e);
                        manager.Audit.Add(Code.CC_EBCS_CreateFileRecord_Failed, Result);
                        return new Result<bool> { Success = false, Data = false, ErrorMessage = Result, ResultCode = Code.CC_EBCS_CreateFileRecord_FailedExcp };
                    }
                    // The outcome code is in responseCode and the error text in emisDataResult.
                    // Success is audited as CC_EBCS_MR_Success, and anything other than "1" goes
                    // to Handle.
                    switch (responseCode.ToString())
                    {
                        case "-1":
                            Result = $"FileRecord Failed for PID:" + PID + $" - Outcome -1 - Error: " + ComValue(emisDataResult);
                            goto Handle;

                        case "1":
                            manager.Audit.Add(Code.CC_EBCS_MR_Success, "FileRecord - Success - PID:" + PID);
                            return new Result<bool> { Success = true, Data = true, ResultCode = Code.CC_EBCS_CreateFileRecordSuccess };

                        case "2":
                            Result = $"FileRecord Failed - Outcome 2 - Error: Access Denied " + ComValue(emisDataResult);
                            goto Handle;

                        default:
                            Result = $"FileRecord Failed - Outcome: " + ComValue(responseCode) + " Error: Access Denied " + ComValue(emisDataResult);
                            goto Handle;
                    }
                }
            }
            else
            {
                Result = $"EMIS Interface Error - FileRecord " + EmisInit.ErrorMessage;
            }

        // The settings failure and the blank PID reach this point by falling through without a
        // goto, along with every outcome other than success.
        Handle:
            manager.Audit.Add(Code.CC_EBCS_CreateFileRecord_Failed, Result);
            LogEmisError("FileRecord", Result, ClientIntegrationRequest, responseCode, emisDataResult);
            return new Result<bool> { Success = false, Data = false, ErrorMessage = Result, ResultCode = Code.CC_EBCS_CreateFileRecord_FailedExcp };
        }
        /// <summary>
        /// Writes one Error line and appends each optional part only when it is present. For
        /// example, ("FileRecord", "x", null, "2", "Denied") gives "EMIS FileRecord error: x |
        /// Outcome: 2 | Error Detail: Denied". The stack trace and the encrypted payload follow as
        /// separate lines.
        /// </summary>
        private void LogEmisError(string operation, string message, string payload = null, object outcome = null, object errorDetail = null, Exception exception = null)
        {
            string detail = $"EMIS {operation} error: {message}";
            if (outcome != null)
            {
                detail += $" | Outcome: {ComValue(outcome)}";
            }
            if (errorDetail != null)
            {
                detail += $" | Error Detail: {ComValue(errorDetail)}";
            }
            if (exception != null)
            {
                detail += $" | Exception: {exception.Message}";
            }
            Log.Write(LogLevel.Error, detail);
            if (exception != null && exception.StackTrace != null)
            {
                Log.Write(LogLevel.Error, exception.StackTrace);
            }
            // The payload goes to the log only in encrypted form.
            if (!string.IsNullOrWhiteSpace(payload))
            {
                Log.Write(LogLevel.Error, $"EMIS {operation} payload (encrypted): " + Crypto.EncryptGlobal(payload));
            }
        }
        /// <summary>
        /// Produces
        /// &lt;ClientIntegrationResponse&gt;&lt;Response&gt;&lt;ErrorMessage&gt;text&lt;/ErrorMessage&gt;&lt;/Response&gt;&lt;/ClientIntegrationResponse&gt;.
        /// XElement escapes the text, so messages containing &lt; or &amp; still give valid XML.
        /// </summary>
        private XElement ErrorMessageXML(string ErrorMessageText)
        {
            return new XElement("ClientIntegrationResponse", new XElement("Response",
                         new XElement("ErrorMessage",
                             ErrorMessageText)));
        }
        /// <summary>
        /// Turns a COM out value into text, with null becoming the empty string, so comparisons and
        /// concatenations on the result never see null.
        /// </summary>
        private static string ComValue(object value)
        {
            return value?.ToString() ?? string.Empty;
        }
    }
}
