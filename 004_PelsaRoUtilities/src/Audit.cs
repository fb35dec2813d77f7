namespace PelsaRo.Utilities
{
	/// <summary>
	/// Base implementation records nothing: every method is an empty virtual, so events are only
	/// kept when a subclass overrides them.
	/// </summary>
	public class Audit
	{
		public virtual void Add(Code code) { }
		public virtual void Add(Code code, string details) { }
		public virtual void Error(Code code, string error, Exception e) { }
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
			TPPNoAPIKey = 3020,
			TPPGetMRError = 3021,
			TPPGetCurrentPatientSuccess = 3022,
			TPPGetCurrentPatientError = 3023,
			TPPUpdateRecordSuccess = 3030,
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

			/***** PELSARO INTERFACE - 5000 - 5999 *****/
			PelsaRoInterfaceReturnNominal = 5000,
			PelsaRoInterfaceError = 5001,
			PelsaRoInterfaceNoPtsFound = 5002,
			PelsaRoGetAPIAuthError = 5003,

			/***** FILE SUMMARY - 6000 - 6999 *****/
			FileSummaryReturnNominal = 6000,
			FileSummaryGetClinDemoSuccess = 6001,
			FileSummaryGetClinDemoError = 6002,
			FileSummaryGetCoreDemoSuccess = 6003,
			FileSummaryGetCoreDemoError = 6004,

			/***** FORM SELF-SIGNUP PROCESS - 7000 - 7999 *****/
			FormSelfSignupProcessReturnNominal = 7000,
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
			ClinikoGetMRSuccess = 9031,
			ClinikoGetMRNoPreviousPelsaRoData = 9022,
			ClinikoGetCurrentPatientSuccess = 9023,
			ClinikoGetCurrentPatientError = 9024,
			ClinikoUpdateRecordSuccess = 9030,
			ClinikoSearchPatientError = 9035,
			ClinikoSearchPatientSuccess = 9036,
			ClinikoGetDemographicsSuccess = 9037

		}
	}
}
