/*
 * Defines the audit vocabulary for the program. Audit exposes three overridable hooks that take a
 * Code, optionally with a detail string or an exception. Code gives each event a fixed integer,
 * grouped into numeric bands by area: system, site and user, each clinical-system interface, file
 * summary, self-signup and shared manager results. AuditConstCodes gives the TPP request-handler
 * outcomes their own names, each an alias for a TPP-band Code. Many Code members are also aliases
 * that share a value with another member, so a logged value cannot tell them apart, and
 * Enum.ToString on such a value may return either name.
 */
namespace PelsaRo.Utilities
{
	/// <summary>
	/// Base implementation records nothing: every method is an empty virtual, so events are only
	/// kept when a subclass overrides them.
	/// </summary>
	public class Audit
	{
		/// <summary>
		/// The overloads do not call each other, so a subclass that wants every event must override
		/// both Add methods and Error separately.
		/// </summary>
		public virtual void Add(Code code) { }
		/// <summary>
		/// The base version never reads details, so null or empty details cost nothing here.
		/// </summary>
		public virtual void Add(Code code, string details) { }
		/// <summary>
		/// The base version never dereferences e, so a null exception is accepted here; whether
		/// null is allowed is up to each override.
		/// </summary>
		public virtual void Error(Code code, string error, Exception e) { }
		/// <summary>
		/// The names the TPP client-request handler reports its outcomes under, each one of the TPP
		/// interface codes.
		/// </summary>
		public static class AuditConstCodes
		{
			/// <summary>
			/// These are const, so the mapped Code value is copied into every compiled caller, and
			/// a changed mapping only takes effect once those callers are rebuilt.
			/// </summary>
			public const Code Interface = Code.InterfaceReturnNominal;
			public const Code ClinReqHandlerIsCliniclAliveNoKey = Code.TPPNoAPIKey;
			/// <summary>
			/// The two search failures map to distinct codes, PtSearchError to 3035 and
			/// PtSearchClientFailure to 3001, so logs can tell them apart.
			/// </summary>
			public const Code ClinReqHandlerPtSearchError = Code.TPPSearchPatientError;
			public const Code ClinReqHandlerPtSearchClientFailure = Code.TPPSearchError;
			public const Code ClinReqHandlerPtSearchNothingReturned = Code.TPPPatientNotFound;
			public const Code ClinReqHandlerSearchPatientSuccess = Code.TPPSearchPatientSuccess;
			public const Code ClinReqHandlerPracticeDetailsNothingReturned = Code.TPPPracticeDataError;
			/// <summary>
			/// The two current-patient failures are also distinct: GetCurrentPtErrorCode is 3015
			/// and GetCurrentPtError is 3023.
			/// </summary>
			public const Code ClinReqHandlerGetCurrentPtErrorCode = Code.TPPCurrentSelectionError;
			public const Code ClinReqHandlerGetCurrentPtError = Code.TPPGetCurrentPatientError;
			public const Code ClinReqHandlerGetCurrentPtSuccess = Code.TPPGetCurrentPatientSuccess;
			public const Code ClinReqHandlerGetCurrentReminderError = Code.TPPRemindersError;
			public const Code ClinReqHandlerGetPtinfoError = Code.TPPGetDemographicsError;
			public const Code ClinReqHandlerGetPtinfoSuccess = Code.TPPGetDemographicsSuccess;
			/// <summary>
			/// The two no-data outcomes of GetPtinfo map to 3024 and 3025, so they are recorded
			/// apart from GetPtinfoError (3012).
			/// </summary>
			public const Code ClinReqHandlerGetPtinfoNoPelsaRoClinData = Code.TPPGetMRNoPreviousPelsaRoData;
			public const Code ClinReqHandlerGetPtinfoNoPelsaRoUser = Code.TPPGetMRNotPelsaRoUser;
			public const Code ClinReqHandlerWriteRecordError = Code.TPPUpdateRecordError;
			public const Code ClinReqHandlerWriteRecordSuccess = Code.TPPUpdateRecordSuccess;
			public const Code ClinReqHandlerWriteRecordWarning = Code.TPPUpdateRecordWarning;
		}
		/// <summary>
		/// Each member has an explicit value, so adding or reordering members never shifts existing
		/// codes. Keep new codes inside their area's numeric band.
		/// </summary>
		public enum Code
		{
			/// <summary>
			/// Zero is default(Code), so an unassigned Code reads as ErrorException.
			/// </summary>
			ErrorException = 0,
			/***** SYSTEM - 100 - 599 *****/
			SystemStartup = 100,
			SystemDBInitialised = 101,
			SystemBatchWait = 102,
			/// <summary>
			/// Site codes use the 1000s and user codes the 2000s, apart from the 100-599 system
			/// band.
			/// </summary>
			SiteConnected = 1000,
			SiteLicenceError = 1001,
			UserReqestedSite = 2000,
			UserRequestedCheckIn = 2001,
			UserCheckInSuccess = 2002,
			UserCallIn = 2003,
			UserAcknowledgeCallIn = 2004,
			UserPositionInQueueSent = 2005,
			/***** TPP INTERFACE - 3000 - 3999 *****/
			InterfaceReturnNominal = 3000,
			/// <summary>
			/// Values 3001 to 3017 run without gaps, and the Mgr codes and later TPP codes continue
			/// from 3018.
			/// </summary>
			TPPSearchError = 3001,
			TPPPatientNotFound = 3002,
			TPPGetDiaryError = 3003,
			TPPMultipleDiaryMatch = 3004,
			TPPNoDiaryMatch = 3005,
			TPPUnexpectedStatus = 3006,
			TPPTooLate = 3007,
			TPPTooEarly = 3008,
			TPPArriveError = 3009,
			TPPCallinFailed = 3010,
			TPPPracticeDataError = 3011,
			TPPGetDemographicsError = 3012,
			TPPUpdateRecordError = 3013,
			TPPRemindersError = 3014,
			TPPCurrentSelectionError = 3015,
			TPPInterfaceFailure = 3016,
			TPPAlreadyArrived = 3017,
			/// <summary>
			/// Mgr codes share the 3000 band with the TPP codes.
			/// </summary>
			MgrAlreadySentIn = 3018,
			MgrAlreadyConsulting = 3019,
			/// <summary>
			/// 3026 to 3029 and 3032 to 3034 are unassigned, so Enum.IsDefined returns false for
			/// them.
			/// </summary>
			TPPNoAPIKey = 3020,
			TPPGetMRError = 3021,
			TPPGetCurrentPatientSuccess = 3022,
			TPPGetCurrentPatientError = 3023,
			TPPGetMRNoPreviousPelsaRoData = 3024,
			TPPGetMRNotPelsaRoUser = 3025,
			TPPUpdateRecordSuccess = 3030,
			TPPUpdateRecordWarning = 3031,
			TPPSearchPatientError = 3035,
			TPPSearchPatientSuccess = 3036,
			TPPGetDemographicsSuccess = 3037,

			/***** EMIS INTERFACE - 4000 - 4999 *****/
			EMISInterfaceReturnNominal = 4000,
			EMISInterfaceErrorNominal = 4001,
			EMISGetDemographicsError = 4012,
			EMISUpdateRecordError = 4013,
			EMISGetSelectionError = 4015,
			EMISGetMRError = 4020,
			EMISGetMRNotPelsaRoUser = 4021,
			EMISGetMRNoPreviousPelsaRoData = 4022,
			EMISGetCurrentPatientSuccess = 4023,
			EMISGetCurrentPatientError = 4024,
			EMISUpdateRecordAddPtSuccess = 4025,
			EMISUpdateRecordAddPtError = 4026,
			EMISGetMRSuccess = 4027,
			EMISGetActiveUsersSuccess = 4028,
			EMISGetActiveUsersError = 4029,
			EMISUpdateRecordSuccess = 4030,
			EMISLoginSuccess = 4031,
			EMISLoginError = 4032,
			EMISGetOrganisationSuccess = 4033,
			EMISGetOrganisationError = 4034,
			EMISGetMatchedPatientError = 4035,
			EMISGetMatchedPatientSuccess = 4036,
			EMISGetDemographicsSuccess = 4037,
			/// <summary>
			/// CC_ codes start at 4100 inside the EMIS band, so a range test of 4000 to 4999 also
			/// catches them and the three codes after them, up to 4113.
			/// </summary>
			CC_GetSettingsDone_Success = 4100,
			CC_GetSettingsDone_Failed = 4101,
			CC_Results_Success = 4102,
			CC_Results_Failed = 4103,
			CC_GetMatchedPatientFailedExcp = 4104,
			CC_SetOrgIDSucceeded = 4105,
			CC_SetOrgIDFailed = 4106,
			CC_EBCS_MR_Success = 4107,
			CC_EBCS_CreateFileRecordSuccess = 4108,
			CC_EBCS_CreateFileRecord_Failed = 4109,
			CC_EBCS_CreateFileRecord_FailedExcp = 4110,
			Calibration_Updated = 4111,
			EMIS_Noone_selected = 4112,
			NHS_Record_Requested = 4113,
			/// <summary>
			/// Every name from here to the end of the band is an alias. For example,
			/// EMIS_SSO_Success equals EMISLoginSuccess (4031), so == treats the two as one, and a
			/// switch cannot list both names as case labels because their constants collide.
			/// </summary>
			EMIS_GetCurrentDemographics_Result_Invalid = EMISGetDemographicsError,
			EMIS_Unable_to_update_record = EMISUpdateRecordError,
			EMIS_NotanPelsaRoUser = EMISGetMRNotPelsaRoUser,
			EMIS_NoPreviousPelsaRoDataStored = EMISGetMRNoPreviousPelsaRoData,
			EMIS_Current_Patient_found = EMISGetCurrentPatientSuccess,
			EMIS_Unable_to_get_current_Patient = EMISGetCurrentPatientError,
			EMIS_SSO_Success = EMISLoginSuccess,
			EMIS_SSO_Failure = EMISLoginError,
			EMIS_GetOrganisationV2_Result_Valid = EMISGetOrganisationSuccess,
			EMIS_GetOrganisationV2_Result_Invalid = EMISGetOrganisationError,
			EMIS_GetMatchedPatient_Result_Invalid = EMISGetMatchedPatientError,
			EMIS_GetMatchedPatient_Found_Patient = EMISGetMatchedPatientSuccess,

			/***** PELSARO INTERFACE - 5000 - 5999 *****/
			PelsaRoInterfaceReturnNominal = 5000,
			PelsaRoInterfaceError = 5001,
			PelsaRoInterfaceNoPtsFound = 5002,
			PelsaRoGetAPIAuthError = 5003,
			/// <summary>
			/// API_Success, ExceptionEnd and Unauthorized are aliases of 5000, 5001 and 5003; 5002
			/// has only the NoPtsFound name.
			/// </summary>
			API_Success = PelsaRoInterfaceReturnNominal,
			ExceptionEnd = PelsaRoInterfaceError,
			Unauthorized = PelsaRoGetAPIAuthError,
			/// <summary>
			/// Ad hoc group search outcomes use 5100 to 5104, and the clinical outcomes below use
			/// 5110 to 5111.
			/// </summary>
			ADhocGroupSearchPatient = 5100,
			ADhocGroupSearchPatientSuccess = 5101,
			ADhocGroupSearchPatientIDNotFound = 5102,
			ADhocGroupSearchPatientIDNotFoundInR360 = 5103,
			ADhocGroupSearchPatientAPIError = 5104,
			ClinicalPtNotFound = 5110,
			ClinicalFilingUnknown = 5111,

			/***** FILE SUMMARY - 6000 - 6999 *****/
			FileSummaryReturnNominal = 6000,
			/// <summary>
			/// In this band odd values are successes and even values are errors; for example, 6003
			/// is core demographics success and 6004 is its error.
			/// </summary>
			FileSummaryGetClinDemoSuccess = 6001,
			FileSummaryGetClinDemoError = 6002,
			FileSummaryGetCoreDemoSuccess = 6003,
			FileSummaryGetCoreDemoError = 6004,

			/***** FORM SELF-SIGNUP PROCESS - 7000 - 7999 *****/
			FormSelfSignupProcessReturnNominal = 7000,
			/// <summary>
			/// The self-signup band follows the same pattern, odd for success and even for error,
			/// from 7001 to 7004.
			/// </summary>
			FormSelfSignupProcessGetClinSysMatchPtSuccess = 7001,
			FormSelfSignupProcessGetClinSysMatchPtError = 7002,
			FormSelfSignupProcessGetCoreDemoSuccess = 7003,
			FormSelfSignupProcessGetCoreDemoError = 7004,

			/***** SEMBLE INTERFACE - 8000 - 8999 *****/
			sembleInterfaceReturnNominal = 8000,
			sembleSearchError = 8001,
			semblePatientNotFound = 8002,
			semblePracticeDataError = 8011,
			sembleGetDemographicsError = 8012,
			sembleUpdateRecordError = 8013,
			sembleRemindersError = 8014,
			sembleCurrentSelectionError = 8015,
			sembleInterfaceFailure = 8016,
			sembleNoAPIKey = 8020,
			sembleGetMRError = 8021,
			/// <summary>
			/// Members are not in numeric order here (8031 sits between 8021 and 8022), so find
			/// codes by value, not by position.
			/// </summary>
			sembleGetMRSuccess = 8031,
			sembleGetMRNoPreviousPelsaRoData = 8022,
			sembleGetCurrentPatientSuccess = 8023,
			sembleGetCurrentPatientError = 8024,
			sembleUpdateRecordSuccess = 8030,
			sembleSearchPatientError = 8035,
			sembleSearchPatientSuccess = 8036,
			sembleGetDemographicsSuccess = 8037,
			/// <summary>
			/// 8100 to 8104 form a separate range within the semble band, above the interface
			/// outcomes.
			/// </summary>
			GetSembleSettings = 8100,
			JobRunnerApiSuccess = 8101,
			JobRunnerApiStatusError = 8102,
			JobRunnerApiConnectionError = 8103,
			ABService4000 = 8104,
			/// <summary>
			/// The names below alias the semble codes; for example, SearchSemblePatientApiFailed is
			/// 8001 and SearchSemblePatientApiSuccess is 8036. Enum.Parse on either name of a pair
			/// gives the same value.
			/// </summary>
			SearchSemblePatientApiFailed = sembleSearchError,
			GetSembleSiteDetailsError = semblePracticeDataError,
			GetSembleDemographicsError = sembleGetDemographicsError,
			UpdateRecordFileSummaryError = sembleUpdateRecordError,
			GetSembleCurrentSelectionError = sembleCurrentSelectionError,
			GetSembleMedicationError = sembleGetMRError,
			UpdateRecordFileSummarySuccess = sembleUpdateRecordSuccess,
			GetSembleMATCHError = sembleSearchPatientError,
			SearchSemblePatientApiSuccess = sembleSearchPatientSuccess,
			GetSembleDemographicsSuccess = sembleGetDemographicsSuccess,
			
			
			/// <summary>
			/// Cliniko codes use the 9000 band and mirror the semble layout value for value, e.g.
			/// 9001 and 8001 are both search errors.
			/// </summary>
			ClinikoInterfaceReturnNominal = 9000,
			ClinikoSearchError = 9001,
			ClinikoPatientNotFound = 9002,
			ClinikoPracticeDataError = 9011,
			ClinikoGetDemographicsError = 9012,
			ClinikoUpdateRecordError = 9013,
			ClinikoRemindersError = 9014,
			ClinikoCurrentSelectionError = 9015,
			ClinikoInterfaceFailure = 9016,
			ClinikoNoAPIKey = 9020,
			ClinikoGetMRError = 9021,
			/// <summary>
			/// As in the semble band, 9031 is declared before 9022.
			/// </summary>
			ClinikoGetMRSuccess = 9031,
			ClinikoGetMRNoPreviousPelsaRoData = 9022,
			ClinikoGetCurrentPatientSuccess = 9023,
			ClinikoGetCurrentPatientError = 9024,
			ClinikoUpdateRecordSuccess = 9030,
			ClinikoSearchPatientError = 9035,
			ClinikoSearchPatientSuccess = 9036,
			ClinikoGetDemographicsSuccess = 9037,
			/// <summary>
			/// Each PELSARO_ERROR_ name contains the value of the member it aliases: 9000, 9016 and
			/// 9020.
			/// </summary>
			PELSARO_ERROR_9000_GENERAL_SUCCESS = ClinikoInterfaceReturnNominal,
			PELSARO_ERROR_9016_API_CALL_ERROR = ClinikoInterfaceFailure,
			PELSARO_ERROR_9020_SERVER_CONFIG_ERROR = ClinikoNoAPIKey,
			/// <summary>
			/// 9100 to 9111 form a general-outcome range after the Cliniko interface codes, and
			/// 9038 to 9099 are unassigned.
			/// </summary>
			DEFAULT_ERROR = 9100,
			ITEM_PROCESSED_SUCCESSFULLY = 9101,
			UNSUPPORTED_FUNCTION = 9102,
			FAILURE_RETRIEVING_PATIENT = 9103,
			PATIENT_MATCH_ZERO_RESULTS = 9104,
			PATIENT_MATCH_1_FOUND = 9105,
			PATIENT_DEMOGRAPHICS_RETRIEVED = 9106,
			FAILURE_LOADING_USER_SETTINGS = 9107,
			UPDATE_OPTBPLIB_SETTINGS = 9108,
			UPDATE_CLINICALSYSTEM_FILESUMMARY = 9109,
			FAILURE_LOADING_GP_PREVIOUS_OPTDATA = 9110,
			GETLATESTOPTDATA_NOT_AVAILABLE = 9111,

			/***** MANAGER RESULTS SHARED BY SEVERAL SYSTEMS - 10000 - 10999 *****/
			Success = 10000,
			/// <summary>
			/// Success (10000) and NoError (10001) are separate values, so a check for one does not
			/// match the other.
			/// </summary>
			NoError = 10001,
			NoPreviousPelsaRoData = 10002,
			/// <summary>
			/// As the last member this has no trailing comma, so adding a member after it needs
			/// one.
			/// </summary>
			PatientUpdateSuccess = 10003

		}
	}
}
